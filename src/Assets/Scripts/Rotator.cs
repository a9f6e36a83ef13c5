/*
 * Spins the object each frame by per-axis speeds in degrees per second. Unscaled time keeps it
 * turning when the time scale changes; otherwise it uses the smoothed frame delta.
 */
using UnityEngine;

public class Rotator : MonoBehaviour {
	 public bool useUnscaledTime = false;

	 public int xRotationSpeed;
	 public int yRotationSpeed;
	 public int zRotationSpeed;

	private Transform xForm;

	void Start ()
    {
		 xForm = transform;
	}
	
	void Update ()
	{
		if (useUnscaledTime) {
			xForm.Rotate(Time.unscaledDeltaTime * xRotationSpeed, Time.unscaledDeltaTime * yRotationSpeed, Time.unscaledDeltaTime * zRotationSpeed);
		} else {
			xForm.Rotate(Time.smoothDeltaTime * xRotationSpeed, Time.smoothDeltaTime * yRotationSpeed, Time.smoothDeltaTime * zRotationSpeed);
		}
	}
}
