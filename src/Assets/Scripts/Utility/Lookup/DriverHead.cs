using UnityEngine;

// The driver's head: its face shows one expression at a time (a material per expression on the
// face renderer), and it can be scaled up for big-head mode.
public class DriverHead : MonoBehaviour
{
	public enum Expression
	{
		Neutral,
		Happy,
		Determined,
		Shock,
		Pain,
		Dizzy
	}

	// One face per expression, in the order of Expression; a missing one keeps the current face.
	public Material[] expressionMaterials;
	public Renderer face;

	[System.NonSerialized]
	public Expression currentExpression = Expression.Neutral;

	void Awake()
	{
		if (face == null)
		{
			Transform faceXForm = transform.Find("Face");
			face = faceXForm != null ? faceXForm.GetComponent<Renderer>() : GetComponent<Renderer>();
		}
	}

	public void ChangeExpression(Expression expression)
	{
		currentExpression = expression;

		int index = (int)expression;
		if (face != null && expressionMaterials != null && index < expressionMaterials.Length && expressionMaterials[index] != null)
		{
			face.sharedMaterial = expressionMaterials[index];
		}
	}
}
