/*
 * Turns a static crow mesh into flying crows the first time a Player-tagged collider enters, once
 * per enable.
 */
using UnityEngine;


public class CrowTrigger : MonoBehaviour
{
	public Transform[] spawnPoints;

	public GameObject crowMesh;
	bool spawned;

	void Awake()
	{
		Transform meshRoot = transform.Find("Mesh");
		if (meshRoot != null)
		{
			crowMesh = meshRoot.gameObject;
		}
	}

	void OnEnable()
	{
		if (crowMesh != null)
		{
			crowMesh.SetActive(true);
		}
		
		spawned = false;
	}

	void OnTriggerEnter(Collider other)
	{
		if (other.tag == "Player" && !spawned)
		{
			if (crowMesh != null)
			{
				crowMesh.SetActive(false);
			}
			// With a single spawn point, the spawner's delay applies, so it may spawn no crow.
			// With several points, each one spawns immediately.
			if (spawnPoints.Length <= 1)
			{
				CrowSpawner.instance.SpawnCrow(spawnPoints[0].position);
			}
			else
			{
				for (int i = 0; i < spawnPoints.Length; i++)
				{
					CrowSpawner.instance.SpawnCrowImmediate(spawnPoints[i].position);
				}
			}
			spawned = true;
		}
	}
}
