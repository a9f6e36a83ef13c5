/*
 * Singleton that pulls crows from an ObjectPool, places and activates them, and takes them back
 * when they finish flying.
 */
using UnityEngine;

public class CrowSpawner : MonoBehaviour
{
	public static CrowSpawner instance;
	public float minSpawnDelayRate = 1f;
	public float maxSpawnDelayRate = 5f;

	ObjectPool crowPool;
	float nextCrowTime;
	int crowIndex = -1;

	void Awake()
	{
		instance = this;
	}

	void Start()
	{
		crowPool = GetComponent<ObjectPool>();
		crowIndex = crowPool.GetObjectIndex("Crow");
	}

	public void ReleaseCrow(GameObject crow)
	{
		crowPool.ReleaseObject(crow);
	}

	public void SpawnCrowImmediate(Vector3 position)
	{
		GameObject crow = crowPool.GetObject(crowIndex);
		crow.transform.position = position;
		crow.SetActive(true);
		nextCrowTime = Time.time + UnityEngine.Random.Range(minSpawnDelayRate, maxSpawnDelayRate);
	}

	/// <summary>
	/// Requests made before nextCrowTime are dropped. SpawnCrowImmediate skips this check but still
	/// pushes the next allowed time forward by 1 to 5 seconds with the default rates.
	/// </summary>
	public void SpawnCrow(Vector3 position)
	{
		if (Time.time >= nextCrowTime)
		{
			GameObject crow = crowPool.GetObject(crowIndex);
			crow.transform.position = position;
			crow.SetActive(true);
			nextCrowTime = Time.time + UnityEngine.Random.Range(minSpawnDelayRate, maxSpawnDelayRate);
		}
	}
}
