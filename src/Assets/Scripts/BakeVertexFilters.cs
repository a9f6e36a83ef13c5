/*
 * At Start, merges child meshes into one baked mesh per bake group in bakeConfig. Each child
 * renderer whose shared material maps to a group through GetBakeSource is hidden, and its mesh and
 * submesh go into that group with a transform relative to this object. VertexFilter.BakeMesh then
 * bakes each non-empty group with the configured flags. SetupBakedMeshRenderer places each result
 * on a new child with the group's target material, and renderers with no group are left as they
 * are.
 */
using UnityEngine;
using System.Collections.Generic;

public class BakeVertexFilters : MonoBehaviour
{
	[SerializeField]
	private VertexBakeConfig bakeConfig;
	
	public Light bakeLight;
	public string[] filterFlags;

	void Start ()
	{
		BakeLighting();
	}

	void BakeLighting()
	{
		string go_name = this.gameObject.name;
		if (go_name.EndsWith("(Clone)"))
		{
			// Strips the 7-character "(Clone)" suffix from instantiated objects, so "Tree(Clone)"
			// becomes "Tree" in baked mesh names.
			go_name = go_name.Substring(0, go_name.Length - 7);
		}
		
		Matrix4x4 translation = Matrix4x4.identity;
		var grouped_combine_instances = null as List<CombineInstance>[];

		// Get the mesh filters to be combined later.
		translation = transform.worldToLocalMatrix;
		grouped_combine_instances = new List<CombineInstance>[bakeConfig.bakeGroups.Length];
		for (int i = 0; i < grouped_combine_instances.Length; ++i)
		{
			grouped_combine_instances[i] = new List<CombineInstance>();
		}

		foreach (MeshRenderer renderer in transform.GetComponentsInChildren<MeshRenderer>())
		{
			if (renderer == null)
			{
				continue;
			}

			int i, j;
			bakeConfig.GetBakeSource(renderer.sharedMaterial, out i, out j);
			// A negative group index means the material is not baked, so the renderer stays
			// enabled.
			if (i < 0)
			{
				continue;
			}

			renderer.enabled = false;
			
			MeshFilter mesh_filter = renderer.GetComponent<MeshFilter>();

			CombineInstance ci;
			ci = new CombineInstance();
			ci.mesh = mesh_filter.sharedMesh;
			// worldToLocal times localToWorld gives each child mesh's placement in this object's
			// space, matching the baked child placed at local zero.
			ci.transform = translation * mesh_filter.transform.localToWorldMatrix;
			ci.subMeshIndex = j;
			grouped_combine_instances[i].Add(ci);
		}

		// Now perform the bake
		int flags = VertexFilter.GetFlags(filterFlags);
		for (int i = 0; i < bakeConfig.bakeGroups.Length; ++i)
		{
			// A group with no matching renderers produces no mesh.
			if (grouped_combine_instances[i].Count <= 0)
			{
				continue;
			}

			Mesh oMesh = null;
			VertexBakeConfig.BakeGroup bake = bakeConfig.bakeGroups[i];
			VertexChannels channels = bake.GetOutputChannels();
			oMesh = VertexFilter.BakeMesh(grouped_combine_instances[i].ToArray(), bake.sources, channels, flags, null).ToMesh(true);
			if (oMesh == null)
			{
				continue;
			}

			// Assign name (for debugging) and create mesh renderer.
			oMesh.name = string.Format("{0}_{1}", go_name, bake.target.material.name);

			SetupBakedMeshRenderer(oMesh, bake.target.material);
		}
	}

	MeshRenderer SetupBakedMeshRenderer(Mesh uberMesh, Material bakeMaterial)
	{
		GameObject go = new GameObject("Bake_" + bakeMaterial.name);
		// The new child keeps its local transform and sits at local zero, so vertices baked in
		// this object's space line up.
		go.transform.SetParent(transform, false);
		go.transform.localPosition = Vector3.zero;
		
		MeshFilter mesh_filter = go.AddComponent<MeshFilter>();
		mesh_filter.mesh = uberMesh;
		
		MeshRenderer mesh_renderer = go.AddComponent<MeshRenderer>();
		mesh_renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mesh_renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
		mesh_renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		mesh_renderer.sharedMaterial = bakeMaterial;

		return mesh_renderer;
	}
}
