using UnityEngine;

/// <summary>
/// Class that brings an object up and down over time
/// </summary>
public class OscillatingMover : MonoBehaviour 
{

    /// <summary>
    /// Controls how fast it oscillates
    /// </summary>
	public float speed = 1.0f;

    /// <summary>
    /// How high the oscillation is
    /// </summary>
	public float height = 1.0f;

	public float phase = 0f;
	public Vector3 posOffset;

    /// <summary>
    /// Scale instead of translating the y value
    /// </summary>
	public bool applyToScale = false;

    // Use local position as opposed to world position
	public bool useLocalSpace = false;

    // Use unscaled time to calculate time delta
    public bool useUnscaledTime = true;

	public bool randomPhase = false;

	private Transform xForm;

	private void Start () 
	{
		xForm = transform;

		// The phase is in half turns, so one cycle takes 2 / speed seconds; e.g. speed 1 gives a 2
		// s cycle. The swing runs from -height/2 to +height/2.
		float amount = 0f;
        // Typically used for time in main menu so it always animate correctly when game is paused
        
        // Use unscaled time to calculate time delta
        if(useUnscaledTime)
		    amount = (Time.unscaledTime * speed + phase) * Mathf.PI;
        // Otherwise, scaled time
        else
            amount = (Time.time * speed + phase) * Mathf.PI;

        // Scale instead of move
		if(applyToScale)
		{
			// Scale dips below zero for half the cycle unless posOffset lifts it; e.g. height 1
			// gives -0.5 to 0.5.
			float s = (Mathf.Sin (amount) * height)/2;
			xForm.localScale = new Vector3 (s, s, s) + posOffset;
		}
        // Position, use local/world position to determine how it's assigned their transform
		else
		{
			float y = (Mathf.Sin (amount) * height)/2;

			if(useLocalSpace)
				xForm.localPosition = new Vector3(xForm.localPosition.x, y, xForm.localPosition.z) + posOffset;
			else
				xForm.position = new Vector3(xForm.position.x, y, xForm.position.z) + posOffset;
		}

		// Chosen after the first placement, so the first frame uses the serialized phase. 0 to 1
		// covers up to half a cycle.
		if(randomPhase)
			phase = Random.Range (0f, 1f);
	}

	/// <summary>
	/// LateUpdate overrides movement done in Update during the same frame.
	/// </summary>
	private void LateUpdate () 
	{
		float amount = 0f;
        // Use unscaled time to calculate time delta
        if (useUnscaledTime)
            amount = (Time.unscaledTime * speed + phase) * Mathf.PI;
        // Otherwise, scaled time
        else
            amount = (Time.time * speed + phase) * Mathf.PI;

		if(applyToScale)
		{
			float s = (Mathf.Sin (amount) * height)/2;
			xForm.localScale = new Vector3 (s, s, s) + posOffset;
		}
		else
		{
			float y = (Mathf.Sin (amount) * height)/2;

			if(useLocalSpace)
                xForm.localPosition = new Vector3(xForm.localPosition.x, y, xForm.localPosition.z) + posOffset;
            else
				xForm.position = new Vector3(xForm.position.x, y, xForm.position.z) + posOffset;
		}
	}
}
