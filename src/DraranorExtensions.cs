using System.Collections.Generic;
using UnityEngine;

// Extension methods shared by the game's scripts.
public static class DraranorExtensions
{
	// The first item of a sequence, or the default value when it is empty.
	public static T First<T>(this IEnumerable<T> items)
	{
		foreach (var item in items)
			return item;
		return default(T);
	}

	// The horizontal part of a vector: (x, z).
	public static Vector2 xz(this Vector3 v)
	{
		return new Vector2(v.x, v.z);
	}

	// The direct children of a transform, in order; the inactive ones only when asked.
	public static Transform[] GetChildren(this Transform parent, bool includeInactive)
	{
		var children = new List<Transform>();
		foreach (Transform child in parent)
		{
			if (includeInactive || child.gameObject.activeSelf)
				children.Add(child);
		}
		return children.ToArray();
	}
}
