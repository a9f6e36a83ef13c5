using System;
using UnityEngine;

// One vehicle of the catalogue (an entry of VehicleInfoSet): its product id, theme set, shop and
// prize-pool flags, coin price and the prefabs of the vehicle and of its ghost.
[Serializable]
public class VehicleInfo
{
	[NonSerialized]
	public int index;

	[Tooltip("The product_id, as used by the App Store and Google Play.")]
	public string id;

	[Tooltip("The name of the prefab under Resources/<ResourceRoot>/Vehicles/.")]
	public string prefabName;

	[Tooltip("The theme map location this vehicle belongs to.")]
	public int set = -1;

	public bool premium;
	public bool special;

	[Tooltip("The power the vehicle starts with, if any.")]
	public Vehicle.Ability specialAbility = Vehicle.Ability.None;

	[Tooltip("The bonus coins the player gets when purchasing this vehicle")]
	public int bonusCoins;

	[Tooltip("Should this be available in the store?")]
	public bool available_store = true;

	[Tooltip("Should this be available in the prize pool?")]
	public bool available_prizepool = true;

	[Tooltip("Is this a secret of its theme, shown as a silhouette until won?")]
	public bool available_secret;

	[Tooltip("The coin cost, when it can be bought with coins")]
	public int coinCost;

	public bool canPurchaseWithCoins;

	[NonSerialized]
	CostumeItemInfo _bundledCostume;
	[NonSerialized]
	bool bundledCostumeFound;

	public string label { get { return Translation.Get(id); } }

	public bool active { get { return available_store || available_prizepool; } }

	// The costume that comes with this vehicle: the one that names it as its bundled vehicle.
	public CostumeItemInfo bundledCostume
	{
		get
		{
			if (!bundledCostumeFound)
			{
				_bundledCostume = Array.Find(CostumeInfoSet.instance.data, costume => costume.GetBundledVehicleID() == id);
				bundledCostumeFound = true;
			}
			return _bundledCostume;
		}
	}

	public int GetCoinsCost()
	{
		return coinCost;
	}

	public bool GetCanPurchaseWithCoins()
	{
		return canPurchaseWithCoins;
	}

	public GameObject LoadPrefab()
	{
		return Resources.Load<GameObject>(Global.ResourceRoot + "/Vehicles/" + prefabName);
	}

	public GameObject LoadGhostPrefab()
	{
		return Resources.Load<GameObject>(Global.ResourceRoot + "/Vehicles/Ghosts/" + prefabName);
	}
}
