using UnityEngine;

// A 3D preview of a shop or garage item, made by ItemPreviewSystem and shown on an ItemPreviewRack.
// While it is interactible, the behaviours that let the player turn it (its interactionControls) run.
public class ItemPreviewObject : MonoBehaviour
{
	public Behaviour[] interactionControls = new Behaviour[0];

	public bool interactible { get; private set; }

	public void SetInteractible(bool on)
	{
		interactible = on;
		foreach (Behaviour control in interactionControls)
		{
			if (control != null)
				control.enabled = on;
		}
	}

	// The rack is done with this preview.
	public void Release()
	{
		Destroy(gameObject);
	}
}
