using System;
using UnityEngine;

// A wheel of a vehicle (on the object with its WheelCollider): passes the vehicle's drive, brake and
// steering to the collider, spins and steers the wheel's mesh, and tells how far the suspension is
// pushed in (0 hanging free .. 1 fully in) for the forks and swing arms that follow it.
[RequireComponent(typeof(WheelCollider))]
public class Wheel : MonoBehaviour
{
	public bool steering;
	public bool powered = true;
	public Transform wheelMesh;
	[Range(0, 1)]
	public float restCompression = 0.5f;
	public float suspensionRate = 4f;

	[NonSerialized]
	public Rigidbody parentRigidbody;
	[NonSerialized]
	public Vehicle myVehicle;
	[NonSerialized]
	public float suspensionPosition;

	WheelCollider wheelCollider;
	float spinAngle;

	void Awake()
	{
		wheelCollider = GetComponent<WheelCollider>();
		if (wheelMesh == null && transform.childCount > 0)
		{
			wheelMesh = transform.GetChild(0);
		}
	}

	void FixedUpdate()
	{
		if (myVehicle == null)
		{
			return;
		}

		wheelCollider.motorTorque = powered ? myVehicle.currentTorque : 0f;
		wheelCollider.brakeTorque = myVehicle.currentBreakTorque;
		wheelCollider.steerAngle = steering ? myVehicle.steeringAngle : 0f;
	}

	void Update()
	{
		float target = wheelCollider.isGrounded ? restCompression : 0f;
		suspensionPosition = Mathf.MoveTowards(suspensionPosition, target, suspensionRate * Time.deltaTime);

		if (wheelMesh == null || parentRigidbody == null)
		{
			return;
		}

		// Rolling: the wheel turns by the distance travelled over its radius.
		float speed = Vector3.Dot(parentRigidbody.velocity, parentRigidbody.transform.forward);
		if (wheelCollider.radius > 0f)
		{
			spinAngle = Mathf.Repeat(spinAngle + speed / wheelCollider.radius * Mathf.Rad2Deg * Time.deltaTime, 360f);
		}
		wheelMesh.localRotation = Quaternion.Euler(spinAngle, wheelCollider.steerAngle, 0f);
	}
}
