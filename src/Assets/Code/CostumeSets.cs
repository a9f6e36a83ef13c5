/*
 * Groups costume items into named sets, each with an icon, stored as an editable asset.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenu(fileName = "Costume Sets")]
public class CostumeSets : ScriptableObject
{

	public Set[] sets;

	[Serializable]
	public class Set
	{
		public string ID;
		public Sprite icon;
		public CostumeItemInfo[] items;
	}

}
