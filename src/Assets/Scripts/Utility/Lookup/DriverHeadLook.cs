using UnityEngine;

// Turns the driver's head towards the camera (within maxAngle of where the body faces) while the
// driver sits; shops switch it off to pose the driver.
public class DriverHeadLook : MonoBehaviour
{
	public Transform target;
	public float maxAngle = 60f;
	public float turnRate = 180f;

	Transform xForm;
	Quaternion restLocalRotation;

	void Awake()
	{
		xForm = transform;
		restLocalRotation = xForm.localRotation;
	}

	void OnDisable()
	{
		xForm.localRotation = restLocalRotation;
	}

	void LateUpdate()
	{
		Transform lookAt = target;
		if (lookAt == null && Camera.main != null)
		{
			lookAt = Camera.main.transform;
		}

		Quaternion rest = xForm.parent != null ? xForm.parent.rotation * restLocalRotation : restLocalRotation;
		Quaternion goal = rest;

		if (lookAt != null)
		{
			Vector3 direction = lookAt.position - xForm.position;
			if (direction.sqrMagnitude > 0.0001f)
			{
				Quaternion look = Quaternion.LookRotation(direction, rest * Vector3.up);
				goal = Quaternion.RotateTowards(rest, look, maxAngle);
			}
		}

		xForm.rotation = Quaternion.RotateTowards(xForm.rotation, goal, turnRate * Time.deltaTime);
	}
}
