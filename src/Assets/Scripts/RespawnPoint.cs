/*
 * Tracks the furthest respawn point the player has driven past. Each enabled point checks once per
 * frame whether the player's z has reached its own. The first time it has, it becomes the static
 * last point, but only if it lies further along z than the stored one. GetLastPosition and
 * GetLastRotation need a stored point; ResetRespawn clears it.
 */
using UnityEngine;

public class RespawnPoint : MonoBehaviour {

    private static Transform lastTransform;

	private bool wasPast = true;

    public static Vector3 GetLastPosition() {
        return lastTransform.position;
    }

    public static Quaternion GetLastRotation() {
        return lastTransform.rotation;
    }



    public static void ResetRespawn() {
        lastTransform = null;
    }

	void OnEnable()
	{
		wasPast = false;
	}

	void Update () {

		if (!wasPast && GameManager.instance != null && GameManager.instance.playerVehicle != null) {


            float currentPosZ = GameManager.instance.playerVehicle.rBody.transform.position.z;
            float transformPosZ = transform.position.z;
			bool isPast =  currentPosZ >= transformPosZ;

            if (!wasPast && isPast)
            {
                // A point behind the stored one is not taken and stays armed, since wasPast
                // remains false.
                if (lastTransform == null || transformPosZ > lastTransform.position.z)
                {
					lastTransform = transform;
                    wasPast = true;
                }
            }
        }
	}
}
