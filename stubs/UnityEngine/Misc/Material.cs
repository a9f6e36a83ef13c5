// Stand-in for Unity's Material and Shader, written from the project's callers: a named placeholder that
// records the colours, numbers, vectors and textures set on it and answers them back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>A shader: only a name; property names map to ids.</summary>
	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		static Dictionary<string, int> ids = new Dictionary<string, int>();
		static List<string> names = new List<string>();

		public Shader() { }

		/// <summary>The shader of that name (one placeholder per name).</summary>
		public static Shader Find(string name)
		{
			// Any non-empty name gives a placeholder shader, made on first use and reused after;
			// Unity's Shader.Find returns null for a shader it cannot find.
			if (string.IsNullOrEmpty(name))
				return null;
			Shader shader;
			if (!found.TryGetValue(name, out shader) || shader == null)
				found[name] = shader = new Shader { name = name };
			return shader;
		}

		public static int PropertyToID(string name)
		{
			int id;
			if (!ids.TryGetValue(name, out id))
			{
				id = names.Count + 1;
				ids[name] = id;
				names.Add(name);
			}
			return id;
		}

		internal static string IDToProperty(int id)
		{
			return id >= 1 && id <= names.Count ? names[id - 1] : "#" + id;
		}
	}

	/// <summary>A material: a shader and the properties set on it.</summary>
	public class Material : Object
	{
		[Serializable]
		internal struct Property
		{
			public string name;
			public Color color;
			public Vector4 vector;
			public float number;
			public Texture texture;
			public Vector2 offset;
			public Vector2 scale;
			public bool hasColor, hasVector, hasNumber, hasTexture;
		}

		Shader m_Shader;
		List<Property> m_Properties = new List<Property>();
		List<string> m_Keywords = new List<string>();
		int m_RenderQueue = -1;
		// The renderer that made this material as its own copy (Renderer.material).
		[NonSerialized] internal Renderer m_Owner;

		protected Material() { }

		public Material(Shader shader) { m_Shader = shader; }

		public Material(Material source)
		{
			if (source == null)
				return;
			name = source.name;
			CopyPropertiesFromMaterial(source);
		}

		public Shader shader
		{
			get { return m_Shader; }
			set { m_Shader = value; }
		}

		public int renderQueue
		{
			get { return m_RenderQueue; }
			set { m_RenderQueue = value; }
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Vector2 mainTextureOffset
		{
			get { return GetTextureOffset("_MainTex"); }
			set { SetTextureOffset("_MainTex", value); }
		}

		public Vector2 mainTextureScale
		{
			get { return GetTextureScale("_MainTex"); }
			set { SetTextureScale("_MainTex", value); }
		}

		public string[] shaderKeywords
		{
			get { return m_Keywords.ToArray(); }
			set { m_Keywords = new List<string>(value ?? new string[0]); }
		}

		public void CopyPropertiesFromMaterial(Material mat)
		{
			if (mat == null)
				return;
			m_Shader = mat.m_Shader;
			m_Properties = new List<Property>(mat.m_Properties);
			m_Keywords = new List<string>(mat.m_Keywords);
			m_RenderQueue = mat.m_RenderQueue;
		}

		// ---- Properties ------------------------------------------------------------------------------

		int Index(string name)
		{
			for (int i = 0; i < m_Properties.Count; i++)
				if (m_Properties[i].name == name)
					return i;
			return -1;
		}

		Property Get(string name)
		{
			int i = Index(name);
			return i >= 0 ? m_Properties[i] : new Property { name = name, scale = Vector2.one };
		}

		void Put(Property p)
		{
			int i = Index(p.name);
			if (i >= 0)
				m_Properties[i] = p;
			else
				m_Properties.Add(p);
		}

		/// <summary>
		/// True only when something has been set under that name on this material; Unity answers
		/// whether the material's shader declares the property, set or not.
		/// </summary>
		public bool HasProperty(string name) { return Index(name) >= 0; }
		public bool HasProperty(int nameID) { return HasProperty(Shader.IDToProperty(nameID)); }

		public void SetColor(string name, Color value)
		{
			var p = Get(name);
			p.color = value;
			p.hasColor = true;
			Put(p);
		}

		public void SetColor(int nameID, Color value) { SetColor(Shader.IDToProperty(nameID), value); }

		public Color GetColor(string name)
		{
			var p = Get(name);
			// An unset property reads white for _Color and clear otherwise, where Unity gives the
			// shader's default value.
			return p.hasColor ? p.color : p.hasVector ? (Color)p.vector : (name == "_Color" ? Color.white : Color.clear);
		}

		public Color GetColor(int nameID) { return GetColor(Shader.IDToProperty(nameID)); }

		public void SetVector(string name, Vector4 value)
		{
			var p = Get(name);
			p.vector = value;
			p.hasVector = true;
			Put(p);
		}

		public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IDToProperty(nameID), value); }

		public Vector4 GetVector(string name)
		{
			var p = Get(name);
			return p.hasVector ? p.vector : p.hasColor ? (Vector4)p.color : new Vector4(0f, 0f, 0f, 0f);
		}

		public Vector4 GetVector(int nameID) { return GetVector(Shader.IDToProperty(nameID)); }

		public void SetFloat(string name, float value)
		{
			var p = Get(name);
			p.number = value;
			p.hasNumber = true;
			Put(p);
		}

		public void SetFloat(int nameID, float value) { SetFloat(Shader.IDToProperty(nameID), value); }

		/// <summary>
		/// An unset property reads 0 here, not the shader's default as in Unity.
		/// </summary>
		public float GetFloat(string name) { return Get(name).number; }

		public float GetFloat(int nameID) { return GetFloat(Shader.IDToProperty(nameID)); }

		public void SetInt(string name, int value) { SetFloat(name, value); }

		public void SetInt(int nameID, int value) { SetFloat(nameID, value); }

		public int GetInt(string name) { return (int)GetFloat(name); }

		public int GetInt(int nameID) { return (int)GetFloat(nameID); }

		public void SetTexture(string name, Texture value)
		{
			var p = Get(name);
			p.texture = value;
			p.hasTexture = true;
			Put(p);
		}

		public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IDToProperty(nameID), value); }

		public Texture GetTexture(string name) { return Get(name).texture; }

		public Texture GetTexture(int nameID) { return GetTexture(Shader.IDToProperty(nameID)); }

		public void SetTextureOffset(string name, Vector2 value)
		{
			var p = Get(name);
			p.offset = value;
			Put(p);
		}

		public void SetTextureOffset(int nameID, Vector2 value) { SetTextureOffset(Shader.IDToProperty(nameID), value); }

		public Vector2 GetTextureOffset(string name) { return Get(name).offset; }

		public Vector2 GetTextureOffset(int nameID) { return GetTextureOffset(Shader.IDToProperty(nameID)); }

		public void SetTextureScale(string name, Vector2 value)
		{
			var p = Get(name);
			p.scale = value;
			Put(p);
		}

		public void SetTextureScale(int nameID, Vector2 value) { SetTextureScale(Shader.IDToProperty(nameID), value); }

		public Vector2 GetTextureScale(string name) { return Get(name).scale; }

		public Vector2 GetTextureScale(int nameID) { return GetTextureScale(Shader.IDToProperty(nameID)); }

		public void EnableKeyword(string keyword)
		{
			if (!m_Keywords.Contains(keyword))
				m_Keywords.Add(keyword);
		}

		public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }

		public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
	}
}
