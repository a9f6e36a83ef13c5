// Stand-in for Unity's Renderer, MeshRenderer, SpriteRenderer, TrailRenderer, LineRenderer and
// ParticleSystemRenderer, and the UnityEngine.Rendering enums, written from the project's callers: plain
// recorded state (enabled, materials, colours, points); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

	public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

	public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
	public class Renderer : Component
	{
		bool m_Enabled = true;
		Material[] m_Materials = new Material[0];
		ShadowCastingMode m_ShadowCastingMode = ShadowCastingMode.On;
		bool m_ReceiveShadows = true;
		LightProbeUsage m_LightProbeUsage = LightProbeUsage.BlendProbes;
		ReflectionProbeUsage m_ReflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
		int m_SortingOrder;
		string m_SortingLayerName = "Default";

		public bool enabled
		{
			get { return m_Enabled; }
			set { m_Enabled = value; }
		}

		/// <summary>Whether a camera would see it: here, when it is enabled on an active object.</summary>
		public bool isVisible { get { return m_Enabled && gameObject != null && gameObject.activeInHierarchy; } }

		public ShadowCastingMode shadowCastingMode
		{
			get { return m_ShadowCastingMode; }
			set { m_ShadowCastingMode = value; }
		}

		public bool receiveShadows
		{
			get { return m_ReceiveShadows; }
			set { m_ReceiveShadows = value; }
		}

		public LightProbeUsage lightProbeUsage
		{
			get { return m_LightProbeUsage; }
			set { m_LightProbeUsage = value; }
		}

		public ReflectionProbeUsage reflectionProbeUsage
		{
			get { return m_ReflectionProbeUsage; }
			set { m_ReflectionProbeUsage = value; }
		}

		public int sortingOrder
		{
			get { return m_SortingOrder; }
			set { m_SortingOrder = value; }
		}

		public string sortingLayerName
		{
			get { return m_SortingLayerName; }
			set { m_SortingLayerName = value; }
		}

		// ---- Materials -------------------------------------------------------------------------------

		public Material sharedMaterial
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set
			{
				if (m_Materials.Length == 0)
					m_Materials = new Material[1];
				m_Materials[0] = value;
			}
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])m_Materials.Clone(); }
			set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
		}

		/// <summary>This renderer's own copy of its first material, made on first use, as in Unity.</summary>
		public Material material
		{
			get
			{
				if (m_Materials.Length == 0 || m_Materials[0] == null)
					return null;
				return Own(0);
			}
			set { sharedMaterial = value; }
		}

		/// <summary>A new array of this renderer's own copies of its materials.</summary>
		public Material[] materials
		{
			get
			{
				for (int i = 0; i < m_Materials.Length; i++)
					if (m_Materials[i] != null)
						Own(i);
				return (Material[])m_Materials.Clone();
			}
			set { sharedMaterials = value; }
		}

		Material Own(int i)
		{
			var m = m_Materials[i];
			if (!ReferenceEquals(m.m_Owner, this))
			{
				var copy = new Material(m) { name = m.name + " (Instance)" };
				copy.m_Owner = this;
				m_Materials[i] = m = copy;
			}
			return m;
		}

		// ---- Bounds ----------------------------------------------------------------------------------

		/// <summary>The local box of what is drawn (zero size at the origin when nothing is known).</summary>
		internal virtual Bounds localBounds
		{
			get
			{
				var filter = GetComponent<MeshFilter>();
				if (filter != null && filter.sharedMesh != null)
					return filter.sharedMesh.bounds;
				return new Bounds(Vector3.zero, Vector3.zero);
			}
		}

		/// <summary>The world-space box around what is drawn.</summary>
		public Bounds bounds { get { return TransformBounds(localBounds, transform); } }

		internal static Bounds TransformBounds(Bounds local, Transform t)
		{
			var m = t.localToWorldMatrix;
			var min = local.min;
			var max = local.max;
			var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
			for (int i = 0; i < 8; i++)
			{
				var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
				result.Encapsulate(m.MultiplyPoint3x4(corner));
			}
			return result;
		}
	}

	public class MeshRenderer : Renderer { }

	public class SpriteRenderer : Renderer
	{
		Sprite m_Sprite;
		Color m_Color = Color.white;
		bool m_FlipX;
		bool m_FlipY;

		public Sprite sprite
		{
			get { return m_Sprite; }
			set { m_Sprite = value; }
		}

		public Color color
		{
			get { return m_Color; }
			set { m_Color = value; }
		}

		public bool flipX
		{
			get { return m_FlipX; }
			set { m_FlipX = value; }
		}

		public bool flipY
		{
			get { return m_FlipY; }
			set { m_FlipY = value; }
		}

		internal override Bounds localBounds
		{
			get { return m_Sprite != null ? m_Sprite.bounds : base.localBounds; }
		}
	}

	/// <summary>
	/// Keeps no trail points, unlike Unity's TrailRenderer, which records positions as the object
	/// moves; here emitting and time are only stored, and Clear just counts its calls in
	/// clearCount.
	/// </summary>
	public class TrailRenderer : Renderer
	{
		float m_Time = 5f;
		bool m_Emitting = true;
		[NonSerialized] public int clearCount;

		/// <summary>How long, in seconds, a point of the trail lasts.</summary>
		public float time
		{
			get { return m_Time; }
			set { m_Time = value; }
		}

		public bool emitting
		{
			get { return m_Emitting; }
			set { m_Emitting = value; }
		}

		/// <summary>Removes the trail's points; counted in clearCount.</summary>
		public void Clear() { clearCount++; }
	}

	public class LineRenderer : Renderer
	{
		Vector3[] m_Positions = new Vector3[0];
		bool m_UseWorldSpace = true;

		public bool useWorldSpace
		{
			get { return m_UseWorldSpace; }
			set { m_UseWorldSpace = value; }
		}

		public int positionCount
		{
			get { return m_Positions.Length; }
			set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
		}

		public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }

		public Vector3 GetPosition(int index) { return m_Positions[index]; }

		public void SetPositions(Vector3[] positions)
		{
			for (int i = 0; i < positions.Length && i < m_Positions.Length; i++)
				m_Positions[i] = positions[i];
		}

		public int GetPositions(Vector3[] positions)
		{
			int n = Math.Min(positions.Length, m_Positions.Length);
			Array.Copy(m_Positions, positions, n);
			return n;
		}
	}

	/// <summary>
	/// Has none of the particle drawing settings of Unity's ParticleSystemRenderer (such as
	/// renderMode or mesh), only the state shared by every Renderer here.
	/// </summary>
	public class ParticleSystemRenderer : Renderer { }
}
