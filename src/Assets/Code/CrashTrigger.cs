/*
 * Reacts when this trigger touches the Ground layer: the parent vehicle takes a hit if it could
 * survive one, and otherwise crashes at this trigger's position and rotation.
 */
using UnityEngine;


public class CrashTrigger : MonoBehaviour
{
	Vehicle myVehicle;
	int groundLayer;

	void Awake()
	{
		groundLayer = LayerMask.NameToLayer("Ground");
		myVehicle = GetComponentInParent<Vehicle>();
	}

	void OnTriggerEnter(Collider other)
	{
		if (other.gameObject.layer == groundLayer)
		{
			if (myVehicle.CouldSurviveHit())
				myVehicle.TakeHit();
			else
				myVehicle.Crash(transform.position, transform.rotation, false, false);
		}
	}
}
