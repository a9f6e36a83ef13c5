using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class TweenScale : BaseTween
{
	private Transform xForm = null;

	public Vector3 from = Vector3.one;
	public Vector3 to = Vector3.one;

	protected override void OnInit()
	{
		xForm = transform;
	}

	protected override void Apply(float value)
	{
		xForm.localScale = Vector3.LerpUnclamped(from, to, value);
	}
}
