using UnityEngine;

// A trigger along a roll (a loop of road): while the player's vehicle is inside it, the vehicle is in
// the roll, its steering is held off and it may turn over without crashing.
public class FlipCarTrigger : MonoBehaviour
{
	public static bool inRoll;

	void OnTriggerEnter(Collider other)
	{
		if (other.tag == "Player")
		{
			inRoll = true;
		}
	}

	void OnTriggerExit(Collider other)
	{
		if (other.tag == "Player")
		{
			inRoll = false;
		}
	}

	void OnDisable()
	{
		inRoll = false;
	}
}
