/*
 * Passes every object entering this trigger to mySpawner, which code must assign first.
 */
using UnityEngine;

public class TrafficEndTrigger : MonoBehaviour
{
	[System.NonSerialized]
	public TrafficSpawner mySpawner;
	
	void OnTriggerEnter(Collider other)
	{
		mySpawner.EndTriggerReached(other.gameObject);
	}
}
