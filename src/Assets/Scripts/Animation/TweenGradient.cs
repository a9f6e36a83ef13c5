/*
 * Colors a UI Graphic and/or a SpriteRenderer on the same object by sampling a Gradient at the
 * tween's curve value.
 */
using UnityEngine;
using UnityEngine.UI;

public class TweenGradient : BaseTween
{
	private Graphic graphic = null;
	private SpriteRenderer sprite = null;

	public Gradient gradient;

	protected override void OnInit()
	{
		graphic = GetComponent<Graphic>();
		sprite = GetComponent<SpriteRenderer>();
	}

	protected override void Apply(float value)
	{
		// The color is sampled once and given to both renderers.
		Color newColor = gradient.Evaluate(value);
		if (graphic != null)
		{
			graphic.color = newColor;
		}
		if (sprite != null)
		{
			sprite.color = newColor;
		}
	}
}
