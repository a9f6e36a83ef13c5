// Stand-in for Unity's Sprite, written from the project's callers: a named placeholder that remembers
// its texture, rectangle and pivot.
namespace UnityEngine
{
	public class Sprite : Object
	{
		Texture2D m_Texture;
		Rect m_Rect = new Rect(0f, 0f, 100f, 100f);
		Vector2 m_Pivot = new Vector2(50f, 50f);
		float m_PixelsPerUnit = 100f;

		/// <summary>
		/// Unity makes sprites only through Create. This makes a 100-pixel square with no texture
		/// and a centred pivot.
		/// </summary>
		public Sprite() { }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }

		/// <summary>pivot is normalised (0..1) over rect, as in Unity.</summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
		{
			return new Sprite
			{
				m_Texture = texture,
				m_Rect = rect,
				m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
				m_PixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
				name = texture != null ? texture.name : "",
			};
		}

		public Texture2D texture { get { return m_Texture; } }

		public Rect rect { get { return m_Rect; } }

		public Rect textureRect { get { return m_Rect; } }

		/// <summary>In pixels from the bottom left of rect.</summary>
		public Vector2 pivot { get { return m_Pivot; } }

		public float pixelsPerUnit { get { return m_PixelsPerUnit; } }

		/// <summary>In local units: the rectangle scaled by pixelsPerUnit, offset so the pivot is at the origin.</summary>
		public Bounds bounds
		{
			get
			{
				var size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0f);
				var center = new Vector3((m_Rect.width * 0.5f - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height * 0.5f - m_Pivot.y) / m_PixelsPerUnit, 0f);
				return new Bounds(center, size);
			}
		}
	}
}
