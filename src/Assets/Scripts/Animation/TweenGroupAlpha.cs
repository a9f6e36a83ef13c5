/*
 * Fades a CanvasGroup's alpha, which affects every child graphic at once, between two values as
 * the tween runs.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class TweenGroupAlpha : BaseTween
{
	CanvasGroup group;
	[Range(0, 1)]
	public float from = 1;
	[Range(0, 1)]
	public float to = 1;

	protected override void OnInit()
	{
		group = GetComponent<CanvasGroup>();
	}

	protected override void Apply(float value)
	{
		group.alpha = Mathf.LerpUnclamped(from, to, value);
	}
}
