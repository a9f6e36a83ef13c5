using UnityEngine;
using UnityEngine.UI;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class TweenUIPivot : BaseTween
{

	RectTransform rectTransform = null;

	public Vector2 fromPivot;
	public Vector2 toPivot;

	protected override void OnInit()
	{
		rectTransform = transform as RectTransform;
	}

	protected override void Apply(float value)
	{
		rectTransform.pivot = Vector2.Lerp(fromPivot, toPivot, value);
	}
}
