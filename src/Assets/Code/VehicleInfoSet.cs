using System;
using System.Collections.Generic;
using UnityEngine;

// The vehicle catalogue. An item's index is its place in data, which the save game's bitmasks use.
[CreateAssetMenu(fileName = "VehicleSet")]
public class VehicleInfoSet : ScriptableObject
{
	public VehicleInfo[] data;

	static VehicleInfoSet _instance;

	public static VehicleInfoSet instance
	{
		get
		{
			if (_instance == null)
				_instance = Resources.Load<VehicleInfoSet>(Global.ResourceRoot + "/VehicleSet");
			return _instance;
		}
	}

	void OnEnable()
	{
		if (data == null)
			return;
		for (int i = 0; i < data.Length; i++)
			data[i].index = i;
	}

	public int GetIndex(string id)
	{
		if (string.IsNullOrEmpty(id))
			return -1;
		return Array.FindIndex(data, vehicle => vehicle.id == id);
	}

	public VehicleInfo GetData(string id)
	{
		int index = GetIndex(id);
		return index > -1 ? data[index] : null;
	}

	public VehicleInfo GetData(int index)
	{
		return index >= 0 && index < data.Length ? data[index] : null;
	}

	// The vehicles of a theme map location: its free vehicle first, then the others of its set.
	public VehicleInfo[] GetThemeLocationVehicles(int mapIndex)
	{
		VehicleInfo free = GetData(ThemeMapDatabase.instance.content[mapIndex].freeVehicleID);
		List<VehicleInfo> vehicles = new List<VehicleInfo>();
		if (free != null)
			vehicles.Add(free);
		vehicles.AddRange(Array.FindAll(data, vehicle => vehicle.set == mapIndex && vehicle != free));
		return vehicles.ToArray();
	}
}
