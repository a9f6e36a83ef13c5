/*
 * Moves the parent of a Player-tagged collider that enters this trigger to refPoint's position and
 * rotation.
 */
using UnityEngine;

public class Teleport : MonoBehaviour {
	public Transform refPoint;

	void OnTriggerEnter(Collider other) {
		if (other.tag == "Player") {
			var target = other.transform.parent;
			target.position = refPoint.position;
			target.rotation = refPoint.rotation;
		}
	}
}
