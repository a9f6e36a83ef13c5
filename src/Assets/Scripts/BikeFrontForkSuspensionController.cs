/*
 * Each LateUpdate moves the wheel mesh between the fork's lower limit (0) and upper limit (1) by
 * the wheel's suspension position.
 */
using UnityEngine;

public class BikeFrontForkSuspensionController : MonoBehaviour {
	public Wheel wheel;
	public Transform upperLimit;
	public Transform lowerLimit;
	public Transform wheelMesh;
	
	void LateUpdate () {
		wheelMesh.position = Vector3.Lerp(lowerLimit.position, upperLimit.position, wheel.suspensionPosition);
	}
}
