/*
 * Scene-wide pool of pickup objects, published through instance in Awake. The prefab list is
 * passed to ObjectPool, and slot 0 (the coin) can be swapped for a theme's replacement loaded from
 * Resources. Spawning writes the table index onto the Pickup component, and release clears the
 * manager's onField flag before the object goes back to the pool.
 */
using UnityEngine;

public class PickupPool : MonoBehaviour
{
	public GameObject[] objects;
	public static PickupPool instance;
	public const float pickupDespawnDistance = 25f;

	private ObjectPool pickupPool;
	const string PATH_TO_PICKUP_REPLACEMENTS = "Common/Pickups/";

	private void Awake()
	{
		instance = this;
		pickupPool = GetComponent<ObjectPool>();

		BrakesThemeInfo ti = ThemeInfo.current as BrakesThemeInfo;
		if(!string.IsNullOrEmpty(ti.overrideCoinFilename))
		{
			objects[0] = Resources.Load<GameObject>(PATH_TO_PICKUP_REPLACEMENTS + ti.overrideCoinFilename);
		}
		pickupPool.objects = objects;
		pickupPool.Init(objects, false);
	}

	public int FindPickupIndex(string name)
	{
		return pickupPool.GetObjectIndex(name);
	}

	// Return pickup to pool
	public void ReleasePickup(GameObject pickup)
	{
		// The index is read before the object goes back, while the component still holds it.
		PickupManager.ReleasePickup(pickup.GetComponent<Pickup>().index);
		pickupPool.ReleaseObject(pickup);
	}

	public void SpawnPickup(Transform xForm, int index, bool parent = false)
	{
		GameObject pickup = pickupPool.GetObject(index);
		pickup.transform.position = xForm.position;
		if (parent == true)
		{
			pickup.transform.parent = xForm;
			pickup.transform.rotation = xForm.rotation;
		}
		// The index is written on every spawn, because pooled objects are reused for different
		// slots.
		pickup.GetComponent<Pickup>().index = index;
		pickup.SetActive(true);
	}
}
