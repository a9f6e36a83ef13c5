/*
 * Rotates this object between two sets of Euler angles. With a Rigidbody, it forces the
 * FixedUpdate phase and rotates through MoveRotation, so the physics engine sees the motion.
 */
using UnityEngine;

public class TweenRotation : BaseTween
{
	public Vector3 from = new Vector3();
	public Vector3 to = new Vector3();

	private Transform xForm = null;
	private Rigidbody rBody = null;

	protected override void OnInit()
	{
		xForm = transform;

		if (Application.isPlaying)
		{
			rBody = GetComponent<Rigidbody>();
			if (rBody != null)
			{
				if (updateType != UpdateType.FixedUpdate)
				{
					updateType = UpdateType.FixedUpdate;
				}
			}
		}
	}

	/// <summary>
	/// The angles are interpolated before conversion, so from (0,0,0) to (0,360,0) makes a full
	/// turn rather than none.
	/// </summary>
	protected override void Apply(float value)
	{
		Quaternion newValue = Quaternion.Euler(Vector3.LerpUnclamped(from, to, value));

		if (rBody == null)
		{
			xForm.localRotation = Quaternion.Euler(Vector3.LerpUnclamped(from, to, value));
		}
		else
		{
			if (xForm.parent == null)
			{
				rBody.MoveRotation(newValue);
			}
			else
			{
				// Multiplying by the parent's rotation turns the local rotation into the world
				// rotation that MoveRotation expects.
				rBody.MoveRotation(xForm.parent.rotation * newValue);
			}
		}
	}
}
