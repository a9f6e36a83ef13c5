using System;
using System.Collections.Generic;
using UnityEngine;

// Bakes the lighting of combined meshes into their vertex colours: each vertex gets its colour times its
// source material's colour, lit by the filters asked for.
public static class VertexFilter
{
	// The scene's ambient light.
	public const int Ambient = 1 << 0;
	// The scene's directional lights, by the angle of each vertex normal to them.
	public const int Lights = 1 << 1;

	static readonly string[] filterNames = { "Ambient", "Lights" };

	// The flags of the named filters; none named bakes all of them.
	public static int GetFlags(string[] names)
	{
		if (names == null || names.Length == 0)
		{
			return Ambient | Lights;
		}

		int flags = 0;
		foreach (string name in names)
		{
			// Names match without regard to case, so "lights" selects Lights.
			int i = Array.FindIndex(filterNames, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
			{
				Debug.LogWarning("VertexFilter: no filter named " + name);
				continue;
			}
			// Bit i belongs to filterNames[i], so that array must follow the constants: "Lights"
			// is index 1, giving 1 << 1 == Lights.
			flags |= 1 << i;
		}
		return flags;
	}

	// The vertices of a bake, ready to become a mesh.
	public class BakedVertices
	{
		public Vector3[] vertices;
		public Vector3[] normals;
		public Vector2[] uv;
		public Color[] colors;
		public int[] triangles;

		// The mesh of these vertices, or null when there are none.
		public Mesh ToMesh(bool markNoLongerReadable)
		{
			if (vertices.Length == 0)
			{
				return null;
			}

			Mesh mesh = new Mesh();
			mesh.vertices = vertices;
			mesh.normals = normals;
			mesh.uv = uv;
			mesh.colors = colors;
			mesh.triangles = triangles;
			mesh.RecalculateBounds();
			// With markNoLongerReadable true, the mesh's arrays can no longer be read back from
			// script.
			mesh.UploadMeshData(markNoLongerReadable);
			return mesh;
		}
	}

	// Combines the instances into one set of vertices and bakes their colours; the light given, or when
	// there is none every active directional light of the scene, lights them. An instance takes the colour
	// of the source that bakes its sub-mesh.
	public static BakedVertices BakeMesh(CombineInstance[] instances, VertexBakeConfig.BakeSource[] sources, VertexChannels channels, int flags, Light light)
	{
		Mesh combined = new Mesh();
		// The vertices are laid out instance by instance in array order; the colour walk below
		// depends on that order.
		combined.CombineMeshes(instances, true, true);

		Vector3[] normals = combined.normals;
		// A zero normal would catch no directional light, so in that case all normals are
		// recalculated from the triangles.
		if (Array.Exists(normals, n => n.sqrMagnitude == 0f))
		{
			combined.RecalculateNormals();
			normals = combined.normals;
		}

		var lights = new List<Light>();
		if ((flags & Lights) != 0)
		{
			if (light != null)
			{
				lights.Add(light);
			}
			else
			{
				foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
				{
					if (l.isActiveAndEnabled && l.type == LightType.Directional)
					{
						lights.Add(l);
					}
				}
			}
		}
		// Without Ambient the light starts at black, so only the lights add to it.
		Color ambient = (flags & Ambient) != 0 ? RenderSettings.ambientLight : Color.black;

		Color[] colors = combined.colors;
		if (colors.Length == 0)
		{
			// No instance has vertex colours: each vertex starts white.
			colors = new Color[combined.vertexCount];
			Array.Fill(colors, Color.white);
		}
		int v = 0;
		foreach (CombineInstance ci in instances)
		{
			if (ci.mesh == null)
			{
				continue;
			}

			// The first source for this sub-mesh index supplies the tint; with no source, or no
			// material, the tint is white.
			VertexBakeConfig.BakeSource source = Array.Find(sources, s => s.subMesh == ci.subMeshIndex);
			Color tint = source != null && source.material != null ? source.material.color : Color.white;
			for (int end = v + ci.mesh.vertexCount; v < end; ++v)
			{
				Color lit = ambient;
				foreach (Light l in lights)
				{
					// Lambert lighting: a normal facing the light (dot 1) at intensity 0.5 adds
					// half the light's colour; a normal facing away adds nothing.
					lit += l.color * (l.intensity * Mathf.Max(0f, Vector3.Dot(normals[v], -l.transform.forward)));
				}
				Color c = colors[v] * tint;
				// Each channel is clamped to 0..1, e.g. 0.8 × 1.5 = 1.2 becomes 1. Alpha is tinted
				// but not lit.
				colors[v] = new Color(Mathf.Clamp01(c.r * lit.r), Mathf.Clamp01(c.g * lit.g), Mathf.Clamp01(c.b * lit.b), c.a);
			}
		}

		BakedVertices baked = new BakedVertices();
		baked.vertices = combined.vertices;
		// Channels that were not asked for stay null.
		baked.normals = (channels & VertexChannels.Normal) != 0 ? normals : null;
		baked.uv = (channels & VertexChannels.UV) != 0 ? combined.uv : null;
		baked.colors = (channels & VertexChannels.Color) != 0 ? colors : null;
		baked.triangles = combined.triangles;
		// The combined mesh is only scratch; its arrays have already been copied out by the
		// getters.
		UnityEngine.Object.Destroy(combined);
		return baked;
	}
}
