/*
 * Keeps a swing arm on its wheel anchor and turned to face its linkage target, using the parent's
 * up as its up axis.
 */
using UnityEngine;

public class BikeSwingArm : MonoBehaviour {
	public Transform wheelAnchor;
	public Transform linkageTarget;
	
	Transform xForm;
	
	void Awake () {
		xForm = transform;
	}
	
	void LateUpdate () {
		if (wheelAnchor != null)
		{
			xForm.position = wheelAnchor.position;
		}
		// This is skipped when the positions are equal, since LookRotation has no direction to use
		// for a zero vector.
		if (linkageTarget.position != xForm.position)
		{
			xForm.rotation = Quaternion.LookRotation(linkageTarget.position - xForm.position, xForm.parent.up);
		}
	}
}
