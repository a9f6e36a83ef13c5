using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class TweenPosition : BaseTween
{
	private Transform xForm = null;
	private RectTransform rectForm = null;
	private Rigidbody rBody = null;

	public Vector3 from;
	public Vector3 to;
	public bool toIsOffset = false;

	protected override void OnInit()
	{
		xForm = transform;
		rectForm = xForm as RectTransform;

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

	protected override void Apply(float value)
	{
		Vector3 newValue = Vector3.LerpUnclamped(from, toIsOffset ? from + to : to, value);

		if (rectForm != null)
		{
			// Maintain Z position
			rectForm.anchoredPosition = newValue;
			if (rectForm.localPosition.z != newValue.z)
				rectForm.localPosition = new Vector3(rectForm.localPosition.x, rectForm.localPosition.y, newValue.z);
		}
		else if (rBody != null)
		{
			if (xForm.parent == null)
			{
				rBody.MovePosition(newValue);
			}
			else
			{
				rBody.MovePosition(xForm.parent.TransformPoint(newValue));
			}
		}
		else
		{
			xForm.localPosition = newValue;
		}
	}
}
