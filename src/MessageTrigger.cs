using UnityEngine;

/// <summary>
/// Message trigger.  Causes a message to be sent when it is collided with.
/// </summary>
public class MessageTrigger : MonoBehaviour 
{
	public GameObject[] targets;
	public GameObject defaultReceiver;

    /// <summary>
    /// When set, the object is looked up by name once in Start and replaces defaultReceiver.
    /// </summary>
    public string defaultRecieverName = string.Empty;

	/// <summary>
	/// GameObject must be tagged according to this name for trigger to work.
	/// </summary>
	public string triggeredByTag = "Player";
	/// <summary>
	/// Name of the message to send.
	/// </summary>
	public string message;
	public bool messageOther = false;

	private void Start()
	{
		if(!string.IsNullOrEmpty(defaultRecieverName))
			defaultReceiver = GameObject.Find(defaultRecieverName);
	}

	/// <summary>
	/// Raises the collider enter event.  Sends message when activated.
	/// </summary>
	/// <param name="other">Collider.</param>
	private void OnTriggerEnter(Collider other)
	{
		// Only the collider's own tag is compared.
		if(other.tag != triggeredByTag)
			return;

		if(messageOther)
			other.gameObject.SendMessage(message);

		// Look through our regular targets, send message to any that are active.
		foreach(GameObject target in targets)
		{
			// Inactive targets are skipped. SendMessage uses its default options, which log an
			// error when no component handles message.
			if(target.activeInHierarchy)
			{
				target.SendMessage(message);
			}
		}

		// If we get a default receiver, send the message to that as well
		if(defaultReceiver && defaultReceiver.activeInHierarchy)
		{
			defaultReceiver.SendMessage(message);
		}
	}
}
