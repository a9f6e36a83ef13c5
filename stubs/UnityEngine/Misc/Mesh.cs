// Stand-in for Unity's Mesh, CombineInstance and MeshFilter, written from the project's callers: a named
// placeholder that holds the vertex arrays it is given (and combines them), and the filter that holds it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		Vector3[] m_Normals = new Vector3[0];
		Vector4[] m_Tangents = new Vector4[0];
		Vector2[] m_UV = new Vector2[0];
		Vector2[] m_UV2 = new Vector2[0];
		Color[] m_Colors = new Color[0];
		List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
		Bounds m_Bounds;
		// The filter that made this mesh as its own copy (MeshFilter.mesh).
		[NonSerialized] internal MeshFilter m_Owner;

		public Mesh() { }

		public int vertexCount { get { return m_Vertices.Length; } }

		public Vector3[] vertices
		{
			get { return (Vector3[])m_Vertices.Clone(); }
			set
			{
				m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
				RecalculateBounds();
			}
		}

		public Vector3[] normals
		{
			get { return (Vector3[])m_Normals.Clone(); }
			set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector4[] tangents
		{
			get { return (Vector4[])m_Tangents.Clone(); }
			set { m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])m_UV.Clone(); }
			set { m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}

		public Vector2[] uv2
		{
			get { return (Vector2[])m_UV2.Clone(); }
			set { m_UV2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}

		public Color[] colors
		{
			get { return (Color[])m_Colors.Clone(); }
			set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
		}

		public Color32[] colors32
		{
			get { return Array.ConvertAll(m_Colors, c => (Color32)c); }
			set { m_Colors = value != null ? Array.ConvertAll(value, c => (Color)c) : new Color[0]; }
		}

		/// <summary>The triangles of every sub-mesh, one after the other; setting it makes a single sub-mesh.</summary>
		public int[] triangles
		{
			get
			{
				var all = new List<int>();
				foreach (var s in m_SubMeshes)
					all.AddRange(s);
				return all.ToArray();
			}
			set
			{
				m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
				RecalculateBounds();
			}
		}

		public int subMeshCount
		{
			get { return m_SubMeshes.Count; }
			set
			{
				value = Math.Max(0, value);
				while (m_SubMeshes.Count > value)
					m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
				while (m_SubMeshes.Count < value)
					m_SubMeshes.Add(new int[0]);
			}
		}

		public int[] GetTriangles(int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }

		public int[] GetIndices(int submesh) { return GetTriangles(submesh); }

		public void SetTriangles(int[] triangles, int submesh)
		{
			// Growing subMeshCount to fit an index past the end differs from Unity, which reports
			// an error for an out-of-range sub-mesh and leaves the mesh unchanged.
			if (submesh >= m_SubMeshes.Count)
				subMeshCount = submesh + 1;
			m_SubMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
		}

		public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles?.ToArray(), submesh); }

		public Bounds bounds
		{
			get { return m_Bounds; }
			set { m_Bounds = value; }
		}

		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0)
			{
				m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
				return;
			}
			var b = new Bounds(m_Vertices[0], Vector3.zero);
			foreach (var v in m_Vertices)
				b.Encapsulate(v);
			m_Bounds = b;
		}

		/// <summary>Face normals averaged over the triangles that share each vertex.</summary>
		public void RecalculateNormals()
		{
			var n = new Vector3[m_Vertices.Length];
			foreach (var sub in m_SubMeshes)
				for (int i = 0; i + 2 < sub.Length; i += 3)
				{
					int a = sub[i], b = sub[i + 1], c = sub[i + 2];
					if (a >= n.Length || b >= n.Length || c >= n.Length)
						continue;
					var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
					n[a] += face;
					n[b] += face;
					n[c] += face;
				}
			for (int i = 0; i < n.Length; i++)
				n[i] = n[i].normalized;
			m_Normals = n;
		}

		public void Clear() { Clear(true); }

		public void Clear(bool keepVertexLayout)
		{
			m_Vertices = new Vector3[0];
			m_Normals = new Vector3[0];
			m_Tangents = new Vector4[0];
			m_UV = new Vector2[0];
			m_UV2 = new Vector2[0];
			m_Colors = new Color[0];
			m_SubMeshes = new List<int[]> { new int[0] };
			m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
		}

		public void MarkDynamic() { }

		/// <summary>
		/// The empty body leaves the mesh readable; in Unity, passing true frees the CPU-side copy,
		/// so reading vertices or triangles afterwards fails.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable) { }

		internal Mesh Copy()
		{
			var m = new Mesh();
			m.m_Vertices = (Vector3[])m_Vertices.Clone();
			m.m_Normals = (Vector3[])m_Normals.Clone();
			m.m_Tangents = (Vector4[])m_Tangents.Clone();
			m.m_UV = (Vector2[])m_UV.Clone();
			m.m_UV2 = (Vector2[])m_UV2.Clone();
			m.m_Colors = (Color[])m_Colors.Clone();
			m.m_SubMeshes = m_SubMeshes.ConvertAll(s => (int[])s.Clone());
			m.m_Bounds = m_Bounds;
			return m;
		}

		public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }

		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true); }

		/// <summary>Appends the vertices of every instance (moved by its matrix if useMatrices) into this mesh.</summary>
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			var verts = new List<Vector3>();
			var norms = new List<Vector3>();
			var uvs = new List<Vector2>();
			var cols = new List<Color>();
			var subs = new List<int[]>();
			var merged = new List<int>();
			foreach (var ci in combine)
			{
				var m = ci.mesh;
				if (m == null)
					continue;
				int offset = verts.Count;
				for (int i = 0; i < m.m_Vertices.Length; i++)
				{
					verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(m.m_Vertices[i]) : m.m_Vertices[i]);
					norms.Add(i < m.m_Normals.Length ? (useMatrices ? ci.transform.MultiplyVector(m.m_Normals[i]).normalized : m.m_Normals[i]) : Vector3.zero);
					uvs.Add(i < m.m_UV.Length ? m.m_UV[i] : Vector2.zero);
					cols.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
				}
				var tris = ci.subMeshIndex >= 0 && ci.subMeshIndex < m.m_SubMeshes.Count ? m.m_SubMeshes[ci.subMeshIndex] : new int[0];
				var moved = Array.ConvertAll(tris, t => t + offset);
				if (mergeSubMeshes)
					merged.AddRange(moved);
				else
					subs.Add(moved);
			}
			m_Vertices = verts.ToArray();
			m_Normals = norms.ToArray();
			m_UV = uvs.ToArray();
			m_Colors = cols.ToArray();
			// Tangents and the second UV set are emptied here, whereas Unity carries them over
			// from the combined meshes.
			m_Tangents = new Vector4[0];
			m_UV2 = new Vector2[0];
			m_SubMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs;
			if (m_SubMeshes.Count == 0)
				m_SubMeshes.Add(new int[0]);
			RecalculateBounds();
		}
	}

	public struct CombineInstance
	{
		public Mesh mesh { get; set; }
		public int subMeshIndex { get; set; }
		public Matrix4x4 transform { get; set; }
		public Vector4 lightmapScaleOffset { get; set; }
		public Vector4 realtimeLightmapScaleOffset { get; set; }
	}

	/// <summary>Holds a mesh for the object's renderer.</summary>
	public class MeshFilter : Component
	{
		Mesh m_Mesh;

		public Mesh sharedMesh
		{
			get { return m_Mesh; }
			set { m_Mesh = value; }
		}

		/// <summary>This filter's own copy of the mesh, made on first use (a new empty mesh if there is none), as in Unity.</summary>
		public Mesh mesh
		{
			get
			{
				if (m_Mesh == null)
				{
					m_Mesh = new Mesh { m_Owner = this };
					return m_Mesh;
				}
				if (!ReferenceEquals(m_Mesh.m_Owner, this))
				{
					var copy = m_Mesh.Copy();
					copy.name = m_Mesh.name + " Instance";
					copy.m_Owner = this;
					m_Mesh = copy;
				}
				return m_Mesh;
			}
			set
			{
				// A mesh nobody has claimed yet (one just made by the caller) becomes this filter's own.
				if (value != null && value.m_Owner == null)
					value.m_Owner = this;
				m_Mesh = value;
			}
		}
	}
}
