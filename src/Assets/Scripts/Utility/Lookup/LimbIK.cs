using UnityEngine;

// Two-bone IK for an arm of the seated driver: bends the upper and lower bone so the end (the hand)
// reaches target (a hand anchor on the steering wheel). Off once the driver is thrown.
public class LimbIK : MonoBehaviour
{
	public Transform target;
	// The bone this component sits on is the upper bone; lower and end are found by name if not set.
	public Transform lower;
	public Transform end;

	Transform upper;

	void Awake()
	{
		upper = transform;
		if (lower == null && upper.childCount > 0)
		{
			lower = upper.GetChild(0);
		}
		if (end == null && lower != null && lower.childCount > 0)
		{
			end = lower.GetChild(0);
		}
	}

	void LateUpdate()
	{
		if (target == null || lower == null || end == null)
		{
			return;
		}

		float upperLength = Vector3.Distance(upper.position, lower.position);
		float lowerLength = Vector3.Distance(lower.position, end.position);
		Vector3 toTarget = target.position - upper.position;
		float reach = Mathf.Clamp(toTarget.magnitude, 0.001f, upperLength + lowerLength - 0.001f);
		if (upperLength <= 0f || lowerLength <= 0f)
		{
			return;
		}

		// The bend at the elbow from the law of cosines, in the plane of the arm and the target.
		float cosUpper = (upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2f * upperLength * reach);
		float upperAngle = Mathf.Acos(Mathf.Clamp(cosUpper, -1f, 1f)) * Mathf.Rad2Deg;

		Vector3 direction = toTarget.normalized;
		Vector3 bendNormal = Vector3.Cross(direction, upper.up);
		if (bendNormal.sqrMagnitude < 0.0001f)
		{
			bendNormal = Vector3.Cross(direction, Vector3.forward);
		}
		Vector3 elbow = upper.position + Quaternion.AngleAxis(upperAngle, bendNormal.normalized) * direction * upperLength;

		upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation;
		lower.rotation = Quaternion.FromToRotation(end.position - lower.position, target.position - lower.position) * lower.rotation;
	}
}
