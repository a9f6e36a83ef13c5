using UnityEngine;
using UnityEngine.EventSystems;

// A turntable under a shown vehicle or driver: while interactable the player turns it by dragging
// (yaw, and pitch within limits); RotateTo turns it to a pose over time. restAngle is its pose at rest
// (x pitch, y yaw), which the shops give their previews.
public class Pivot : MonoBehaviour, IDragHandler
{
	public Vector2 restAngle;
	public bool interactable = true;
	public float degreesPerPixel = 0.3f;
	public Vector2 pitchLimits = new Vector2(-20f, 40f);

	Vector2 fromAngle;
	Vector2 toAngle;
	float rotateTime;
	float rotateDuration;
	bool rotating;

	public void OnDrag(PointerEventData e)
	{
		if (!interactable || !enabled)
			return;

		rotating = false;

		Vector2 angle = CurrentAngle();
		angle.y -= e.delta.x * degreesPerPixel;
		angle.x = Mathf.Clamp(angle.x + e.delta.y * degreesPerPixel, pitchLimits.x, pitchLimits.y);
		SetAngle(angle);
	}

	public void RotateTo(Vector2 angle, float duration)
	{
		if (duration <= 0f)
		{
			rotating = false;
			SetAngle(angle);
			return;
		}

		fromAngle = CurrentAngle();
		toAngle = angle;
		rotateTime = 0f;
		rotateDuration = duration;
		rotating = true;
	}

	void Update()
	{
		if (!rotating)
			return;

		rotateTime += Time.deltaTime;
		float t = Mathf.Clamp01(rotateTime / rotateDuration);
		t = t * t * (3f - 2f * t);

		SetAngle(new Vector2(Mathf.LerpAngle(fromAngle.x, toAngle.x, t), Mathf.LerpAngle(fromAngle.y, toAngle.y, t)));

		if (rotateTime >= rotateDuration)
			rotating = false;
	}

	Vector2 CurrentAngle()
	{
		Vector3 euler = transform.eulerAngles;
		return new Vector2(Mathf.DeltaAngle(0f, euler.x), euler.y);
	}

	void SetAngle(Vector2 angle)
	{
		transform.eulerAngles = new Vector3(angle.x, angle.y, transform.eulerAngles.z);
	}
}
