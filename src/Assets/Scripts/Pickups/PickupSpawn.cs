/*
 * Hidden marker that asks PickupManager for one pickup, limited to allowedSpawns, when its parent
 * WorldSection generates.
 */
using UnityEngine;

public class PickupSpawn : MonoBehaviour
{
	public bool parentToObject = false;
	[SerializeField, EnumFlag("Constraints")]
	public PickupManager.PickupType allowedSpawns = (PickupManager.PickupType)(-1);

	WorldSection section;

	void Awake()
	{
		this.GetComponent<MeshRenderer>().enabled = false;
	}

	private void OnEnable()
	{
		// A non-null section means a registration is still pending. Spawn clears it, so the next
		// enable registers again.
		if (section != null)
		{
			return;
		}

		// Listens to WorldSection's OnGenerate to spawn Pickups
		section = GetComponentInParent<WorldSection>();
		section.OnGenerate(Spawn);
	}

	void Spawn(System.Random rng)
	{
		section = null;
		// An empty mask means no types are allowed, so no spawn is requested.
		if (allowedSpawns == 0)
		{
			return;
		}
		PickupManager.RequestSpawn(transform, parentToObject, allowedSpawns);
	}
}
