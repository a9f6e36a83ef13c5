using System;
using System.Collections.Generic;
using UnityEngine;

// The costume catalogue. An item's index is its place in data, which the save game's bitmasks use;
// sets are the theme sets the costumes are grouped in (a costume's set past them is an extra set).
[CreateAssetMenu(fileName = "CostumeSet")]
public class CostumeInfoSet : ScriptableObject
{
	public CostumeItemInfo[] data;
	public CostumeSets.Set[] sets;

	static CostumeInfoSet _instance;

	public static CostumeInfoSet instance
	{
		get
		{
			if (_instance == null)
				_instance = Resources.Load<CostumeInfoSet>(Global.ResourceRoot + "/CostumeSet");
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
		return Array.FindIndex(data, costume => costume.GetId() == id);
	}

	public CostumeItemInfo GetCostume(int index)
	{
		return index >= 0 && index < data.Length ? data[index] : null;
	}

	public CostumeItemInfo GetData(int index)
	{
		return GetCostume(index);
	}

	// The costumes of a theme map location: its free costume first, then the others of its set.
	public CostumeItemInfo[] GetThemeLocationCostumes(int mapIndex)
	{
		CostumeItemInfo free = GetCostume(GetIndex(ThemeMapDatabase.instance.content[mapIndex].freeCostumeID));
		List<CostumeItemInfo> costumes = new List<CostumeItemInfo>();
		if (free != null)
			costumes.Add(free);
		costumes.AddRange(Array.FindAll(data, costume => costume.set == mapIndex && costume != free));
		return costumes.ToArray();
	}
}
