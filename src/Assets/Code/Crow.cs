/*
 * Flies a pooled crow forward from its spawn point toward a randomly offset target ahead, then
 * hands it back to the spawner once flightTime has passed. Each enable resets its local start
 * position, heading, timer and caw pitch.
 */
using System;

using UnityEngine;

public class Crow : MonoBehaviour
{
	public float flightSpeed = 3;
	public float flightHeight = 5;
	public float zOffset = 15;
	public float flightTime = 5;
	float[] cawPitches = { 0.7f, 1.3f, 1, 1.3f };
	/// <summary>
	/// Static, so all crows share it and successive enables cycle through the four pitches in
	/// order, wrapping back to the first.
	/// </summary>
	static int cawIndex = 0;
	Transform xForm;
	Vector3 targetVector;
	Vector3 localStartPosition;
	float disableTime;
	Transform parent;
	AudioSource voice;

	void Awake()
	{
		xForm = transform;
		parent = xForm.parent;
		if (parent != null)
			localStartPosition = xForm.localPosition;
		voice = GetComponentInChildren<AudioSource>();
	}

	void OnEnable()
	{
		if (parent != null)
			xForm.localPosition = localStartPosition;

		targetVector.x = UnityEngine.Random.Range(-10, 10);
		targetVector.y = xForm.position.y + flightHeight + UnityEngine.Random.Range(-5, 5);
		targetVector.z = xForm.position.z + zOffset;
		xForm.rotation = Quaternion.LookRotation(targetVector - xForm.position);
		disableTime = Time.time + flightTime;

		voice.pitch = cawPitches[cawIndex];
		cawIndex++;
		if( cawIndex == cawPitches.Length ) cawIndex = 0;
	}

	void Update()
	{
		if (Time.time > disableTime)
			CrowSpawner.instance.ReleaseCrow(gameObject);

		xForm.Translate(Vector3.forward * flightSpeed * Time.deltaTime);
	}
}
