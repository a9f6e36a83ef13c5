/*
 * Blends the color of a UI Graphic and/or a SpriteRenderer on the same object from one color to
 * another as the base tween advances.
 */
using UnityEngine;
using UnityEngine.UI;

public class TweenColor : BaseTween
{
	Graphic graphic = null;
	SpriteRenderer sprite = null;

	protected override void OnInit()
	{
		graphic = GetComponent<Graphic>();
		sprite = GetComponent<SpriteRenderer>();
	}

	/// <summary>
	/// LerpUnclamped lets curve values outside 0..1 overshoot past from or to.
	/// </summary>
	protected override void Apply(float value)
	{
		if (graphic != null)
		{
			graphic.color = Color.LerpUnclamped(from, to, value);
		}
		if (sprite != null)
		{
			sprite.color = Color.LerpUnclamped(from, to, value);
		}
	}

	public Color from = Color.white;
	public Color to = Color.white;
}
