using UnityEngine;

/// <summary>
/// Details for how a vehicle should behave when going through this node
/// </summary>
public class PathNode : MonoBehaviour 
{
	public bool disableSpawn = false;
	/// <summary>
	/// Hidden because Awake always overwrites it.
	/// </summary>
	[HideInInspector]
	public Transform xForm;

	public float targetVelocity = 5.0f;

	public float motorTorque = 10.0f;

	/// <summary>
	/// Runtime-only and not saved with the scene, so it starts false on every load.
	/// </summary>
	[System.NonSerialized]
	public bool occupied = false;

	private void Awake () 
	{
		xForm = transform;
	}

	/// <summary>
	/// Uses transform, not xForm, because Awake does not run in edit mode.
	/// </summary>
	private void OnDrawGizmos () 
	{
        // Turn markers red if they're marked disabled
		if(disableSpawn)
			Gizmos.color = Color.red;
		else
        {
            // Yellow is occupied, green is free
            Gizmos.color = occupied ? Color.yellow : Color.green;
        }

        // Small marker as it's not terribly important when designing levels to know where the node is
        Gizmos.DrawSphere (transform.position, 2f);
	}
}
