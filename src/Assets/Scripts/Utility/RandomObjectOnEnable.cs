/*
 * Each enable turns on exactly one random entry of objects and turns off the rest, using a
 * generator seeded from WorldBuilder.rngSeed.
 */
using UnityEngine;

public class RandomObjectOnEnable : MonoBehaviour
{
	public GameObject[] objects;

	private System.Random rng;

	void Awake()
	{
		rng = new System.Random(WorldBuilder.rngSeed);
	}

	private void OnEnable()
	{
		int index = rng.Next(objects.Length);
		for (int i = 0; i < objects.Length; i++)
		{
			objects[i].SetActive(i == index);
		}
	}
}
