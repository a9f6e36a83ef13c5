/*
 * Frees props held as children. Eject unparents each child's Rigidbody, activates it, makes it
 * non-kinematic and sets its velocity to the given velocity plus random sideways and upward
 * scatter and a fixed upward boost, all scaled by ejectForce.
 */
using UnityEngine;

public class PropEjector : MonoBehaviour
{
	Transform[] propRoots;
	Rigidbody[] propRBs;

	public float ejectForce = 1f;
	public float scatterForce = 5f;

	void Awake()
	{
		propRoots = new Transform[transform.childCount];
		propRBs = new Rigidbody[transform.childCount];
		for (int i = 0; i < transform.childCount; i++)
		{
			propRoots[i] = transform.GetChild(i);
			// We assume the child has only one rigidbody
			propRBs[i] = propRoots[i].GetComponentInChildren<Rigidbody>(true);
		}
	}

	public void Eject(Vector3 velocity)
	{
		for (int i = 0; i < propRBs.Length; i++)
		{
			propRBs[i].transform.parent = null;
			propRBs[i].gameObject.SetActive(true);
			propRBs[i].isKinematic = false;
			Vector3 uniqueScatter = new Vector3(
				Random.Range(-scatterForce, scatterForce),
				scatterForce * Random.value,
				0f);
			// Example: velocity (0,0,10), scatterForce 5 and ejectForce 1 give x in -5..5, y in
			// 2..7 and z 10.
			propRBs[i].velocity = (velocity + uniqueScatter + Vector3.up * 2f) * ejectForce;
		}
	}
}
