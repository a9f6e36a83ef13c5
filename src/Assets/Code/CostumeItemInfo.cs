using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

#if !NO_UNITY
using UnityEngine.Rendering;
#endif

[CreateAssetMenu(fileName = "NewCostumeItemInfo")]
public class CostumeItemInfo : ScriptableObject, ISerializationCallbackReceiver
{
	#region Enums

	#endregion

	#region Structs

	[Serializable]
	public struct Prop
	{
		public GameObject item;
		public Costume.Limb location;
		public Vector3 localPosition;
		public Vector3 localRotation;
	}

	#endregion

	#region Member Data

	[NonSerialized]
	public int index;

	[Tooltip("The product_id, as used by the App Store and Google Play.")]
	[SerializeField]
	string id;

	[Tooltip("The tier of product pricing")]
	public bool premium;

	[Tooltip("Which driver this costume is for (0=Phil, 1=Anita).")]
	public int driver;

	[Tooltip("The name of the FBX it's referring to")]
	public string fbxName;

	[Tooltip("The name of the animation controller to use")]
	public string animName;

	[SerializeField]
	string bundledVehicleID; // Don't reference directly. Use bundledVehicle below.
	VehicleInfo _bundledVehicle;

	[Tooltip("The bonus coins the player gets when purchasing this costume")]
	public int bonusCoins;

	[Tooltip("The type of special effect system to spawn in on crash, if any.")]
	public CrashEffect.Effect specialAbility;

	[Tooltip("The type of object trail to spawn in on crash, if any.")]
	public ObjectTrail.Trail objectTrail = ObjectTrail.Trail.None;

	[Tooltip("If any of the suits have irregular backs, these values need to be tuned to make the jetpack sit nicely on them.")]
	public float jetpackYOffset;
	public float jetpackXRotation;

	[SerializeField]
	bool isCockup;

	public int set = -1;

	public Prop[] props;

	[Tooltip("Should this be available in the store?")]
	public bool available_store = true;

	[Tooltip("Should this be available in the prize pool?")]
	public bool available_prizepool = true;

	[Tooltip("Set this to be greater than -1 to override the coin cost set by the category to be unique for this costume")]
	public int overrideCoinCost = -1;

	[Tooltip("Set this to be greater than -1 to override if you can purchase this costume with coins (0=false, 1=true)")]
	public int overrideCanPurchaseCoins = -1;

	public string label { get { return Translation.Get(id); } }
	public VehicleInfo bundledVehicle
	{
		get
		{
			if (string.IsNullOrEmpty(bundledVehicleID))
				return null;

			if (_bundledVehicle == null)
				_bundledVehicle = VehicleInfoSet.instance.GetData(bundledVehicleID);

			return _bundledVehicle;
		}
	}

	public bool active { get { return available_store || available_prizepool; } }

	#endregion

	#region Public Functions

	public string GetId()
	{
		return id;
	}

	#endregion

	#region Private Functions
	#endregion

	#region Callbacks

	#endregion

	public void OnBeforeSerialize()
	{
		CheckCockup();
	}

	public void OnAfterDeserialize()
	{
		CheckCockup();
	}

	public void CheckCockup()
	{
#if UNITY_EDITOR
		string targetPath = "Assets/Resources/Common/Costumes/Prefabs/" + fbxName + "." + (this.driver == 0 ? "DriverMale" : "DriverFemale") + ".prefab";

		if (System.IO.File.Exists(targetPath))
		{

			GameObject targetGameObject = (GameObject)UnityEditor.AssetDatabase.LoadAssetAtPath(targetPath, typeof(GameObject));

			isCockup = targetGameObject == null;
		}
		else
			isCockup = true;
#endif
	}

	public GameObject LoadPrefab()
	{
	  return BrakesBundleManager.LoadCostumePrefabSync(this);
	}

	/// <summary>
	/// Loads the prefab for the item and swaps the mesh of the doll with it.
	/// This saves on the drawcalls that would come from duping the skinned mesh renderers of the prefabs.
	/// As well as saving a considerable amount of memory.
	/// </summary>
	/// <returns>Prepared application of the costume.</returns>
	public GameObject ApplyCostume(GameObject doll)
	{
		MeshFilter[] currentMeshFilters = doll.GetComponentsInChildren<MeshFilter>();
		GameObject newMesh = (GameObject)Instantiate(LoadPrefab());
		MeshFilter[] newMeshFilters = newMesh.GetComponentsInChildren<MeshFilter>();

		List<MeshFilter> filterList = new List<MeshFilter>();

		for (int i = 0; i < currentMeshFilters.Length; i++)
		{
			if (currentMeshFilters[i].transform.parent.name != "Head")
			{
				filterList.Add(currentMeshFilters[i]);
			}
		}

		for (int i = 0; i < newMeshFilters.Length; i++)
		{
			filterList[i].sharedMesh = newMeshFilters[i].sharedMesh;
		}

		Destroy(newMesh);

		return doll;
	}

	public string GetAnimationPath()
	{
		return "Common/Costumes/Animations/" + animName;
	}

	public string GetDollPath()
	{
		return "Common/Costumes/Doll" + (driver == 0 ? "Male" : "Female");
	}

	public int GetCoinsCost()
	{
		//if a bundled car has been set, TEMP override
		if (bundledVehicle != null)
			return bundledVehicle.GetCoinsCost();

		//if a per costume cost has been set, override default
		if (overrideCoinCost > -1) return overrideCoinCost;

		//default costs
		if( premium ) return 400;
		return 200;
	}

	public bool GetCanPurchaseWithCoins()
	{
		//if a bundled car has been set, TEMP override
		if (bundledVehicle != null)
			return bundledVehicle.GetCanPurchaseWithCoins();

		// if a per costume cost has been set, override default
		if (overrideCanPurchaseCoins == -1)
		{
			// default costs
			if (premium) return false;
			return false;
		}
		else
			return overrideCanPurchaseCoins == 1;
	}

	public Prop GetPropForLocation(Costume.Limb location)
	{
		return Array.Find(props, (Prop prop) => prop.location == location);
	}

	#region Manifest Info
	public string GetCostumeID()
	{
		return this.id;
	}
	public string GetBundledVehicleID()
	{
		return this.bundledVehicleID;
	}
	#endregion

}
