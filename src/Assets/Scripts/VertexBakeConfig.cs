using System;
using UnityEngine;

// Which materials BakeVertexFilters bakes together: each group gathers the sub-meshes drawn with its
// source materials into one mesh, drawn with the target's material.
public class VertexBakeConfig : ScriptableObject
{
	[Serializable]
	public class BakeSource
	{
		public Material material;
		public int subMesh;
	}

	[Serializable]
	public class BakeTarget
	{
		public Material material;
		// Kept from the sources besides the positions and the baked colours.
		public VertexChannels channels;
	}

	[Serializable]
	public class BakeGroup
	{
		public BakeSource[] sources = new BakeSource[0];
		public BakeTarget target = new BakeTarget();

		public VertexChannels GetOutputChannels()
		{
			return target.channels | VertexChannels.Position | VertexChannels.Color;
		}
	}

	public BakeGroup[] bakeGroups = new BakeGroup[0];

	// The group and sub-mesh that bake a renderer drawn with this material; group is -1 when none does.
	public void GetBakeSource(Material material, out int group, out int subMesh)
	{
		for (int i = 0; i < bakeGroups.Length; ++i)
		{
			foreach (BakeSource source in bakeGroups[i].sources)
			{
				if (material != null && source.material == material)
				{
					group = i;
					subMesh = source.subMesh;
					return;
				}
			}
		}
		group = -1;
		subMesh = 0;
	}
}
