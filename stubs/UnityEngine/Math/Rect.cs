// Stand-in for Unity's Rect, written from the project's callers.
using System;

namespace UnityEngine
{
	/// <summary>
	/// There is no ToString override here, so a Rect prints its type name, unlike Unity, which
	/// prints x, y, width and height.
	/// </summary>
	[Serializable]
	public struct Rect : IEquatable<Rect>
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public Rect(Vector2 position, Vector2 size) { x = position.x; y = position.y; width = size.x; height = size.y; }

		public static Rect zero => new Rect(0f, 0f, 0f, 0f);

		public Vector2 position
		{
			get => new Vector2(x, y);
			set { x = value.x; y = value.y; }
		}

		public Vector2 size
		{
			get => new Vector2(width, height);
			set { width = value.x; height = value.y; }
		}

		public Vector2 center
		{
			get => new Vector2(x + width / 2f, y + height / 2f);
			set { x = value.x - width / 2f; y = value.y - height / 2f; }
		}

		public Vector2 min => new Vector2(xMin, yMin);
		public Vector2 max => new Vector2(xMax, yMax);

		/// <summary>Setting one edge keeps the opposite edge where it was.</summary>
		public float xMin
		{
			get => x;
			set { float oldMax = xMax; x = value; width = oldMax - x; }
		}

		public float yMin
		{
			get => y;
			set { float oldMax = yMax; y = value; height = oldMax - y; }
		}

		public float xMax
		{
			get => x + width;
			set => width = value - x;
		}

		public float yMax
		{
			get => y + height;
			set => height = value - y;
		}

		public bool Contains(Vector2 point) =>
			point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

		public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

		public bool Overlaps(Rect other) =>
			other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

		public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
		public static bool operator !=(Rect a, Rect b) => !(a == b);

		public bool Equals(Rect other) => this == other;
		public override bool Equals(object other) => other is Rect r && Equals(r);
		public override int GetHashCode() => HashCode.Combine(x, y, width, height);
	}
}
