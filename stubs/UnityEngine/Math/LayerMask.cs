// Stand-in for Unity's LayerMask, written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>A set of layers as bits. The layer table is Unity's built-in layers plus the project's own,
	/// which take the free slots from 8 in a fixed order.</summary>
	[Serializable]
	public struct LayerMask
	{
		public int value;

		static readonly string[] table = BuildTable();

		static string[] BuildTable()
		{
			string[] names = new string[32];
			names[0] = "Default";
			names[1] = "TransparentFX";
			names[2] = "Ignore Raycast";
			names[4] = "Water";
			names[5] = "UI";
			string[] projectLayers =
			{
				"DestructibleSmall", "DestructibleTrigger", "Driver", "Ground", "HamsterBall",
				"ItemPreviewSystem", "Vehicle", "Vehicle_Traffic",
			};
			for (int i = 0; i < projectLayers.Length; i++) names[8 + i] = projectLayers[i];
			return names;
		}

		public static implicit operator int(LayerMask mask) => mask.value;
		public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

		/// <summary>The layer's number, or -1 for a name with no layer.</summary>
		public static int NameToLayer(string layerName)
		{
			if (layerName == null) return -1;
			return Array.IndexOf(table, layerName);
		}

		/// <summary>The layer's name, or "" for an unnamed slot.</summary>
		public static string LayerToName(int layer) =>
			layer >= 0 && layer < 32 ? table[layer] ?? "" : "";

		public static int GetMask(params string[] layerNames)
		{
			int mask = 0;
			foreach (string name in layerNames)
			{
				int layer = NameToLayer(name);
				if (layer != -1) mask |= 1 << layer;
			}
			return mask;
		}
	}
}
