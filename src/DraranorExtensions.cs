using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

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

	// Whether two identifiers are the same, ignoring case (product IDs from the store).
	public static bool Compare(this string a, string b)
	{
		return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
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

	// The objects of the direct children of an object, in order, the inactive ones too.
	public static GameObject[] GetChildren(this GameObject parent)
	{
		return System.Array.ConvertAll(parent.transform.GetChildren(true), child => child.gameObject);
	}

	// The component T on the object at a path under a transform ("Item/Text"); null, with an error
	// in the log, when the path or the component is missing.
	public static T Get<T>(this Transform root, string path) where T : Component
	{
		var target = root.Find(path);
		if (target == null)
		{
			Debug.LogError(root.name + " has no child at '" + path + "'");
			return null;
		}
		var component = target.GetComponent<T>();
		if (component == null)
			Debug.LogError(root.name + "/" + path + " has no " + typeof(T).Name);
		return component;
	}

	// The component T on the transform's own object.
	public static T Get<T>(this Transform root) where T : Component
	{
		return root.GetComponent<T>();
	}

	// Shows a text.
	public static void Set(this Text label, string text)
	{
		label.text = text;
	}

	// Makes an action the button's only click listener.
	public static void Set(this Button button, UnityAction onClick)
	{
		button.onClick.RemoveAllListeners();
		if (onClick != null)
			button.onClick.AddListener(onClick);
	}

	// Fills a graphic with its content: a string for a Text, a Sprite (or null) for an Image, a Texture
	// for a RawImage.
	public static void Set(this Graphic graphic, object content)
	{
		var text = graphic as Text;
		if (text != null)
		{
			text.text = content == null ? string.Empty : content.ToString();
			return;
		}
		var image = graphic as Image;
		if (image != null)
		{
			image.sprite = content as Sprite;
			return;
		}
		var raw = graphic as RawImage;
		if (raw != null)
		{
			raw.texture = content as Texture;
			return;
		}
		Debug.LogError("Can't fill " + graphic.GetType().Name + " with " + content);
	}

	// Shows a sprite, or hides the image's object when there is none.
	public static void SetActiveContent(this Image image, Sprite sprite)
	{
		image.sprite = sprite;
		image.gameObject.SetActive(sprite != null);
	}

	// Shows a text, or hides the label's object when it is empty.
	public static void SetActiveContent(this Text label, string text)
	{
		label.text = text;
		label.gameObject.SetActive(!string.IsNullOrEmpty(text));
	}

	// Activates the object at an index and deactivates the others.
	public static void EnableOnly(this GameObject[] objects, int index)
	{
		for (int i = 0; i < objects.Length; i++)
		{
			if (objects[i] != null)
				objects[i].SetActive(i == index);
		}
	}

	// Puts the items in a random order, in place (UnityEngine.Random, so a seed repeats it).
	public static void Shuffle<T>(this IList<T> items)
	{
		for (int i = items.Count - 1; i > 0; i--)
		{
			int j = UnityEngine.Random.Range(0, i + 1);
			T item = items[i];
			items[i] = items[j];
			items[j] = item;
		}
	}

	// One item picked at random; the default value when there is none.
	public static T RandomElement<T>(this IList<T> items)
	{
		if (items.Count == 0)
			return default(T);
		return items[UnityEngine.Random.Range(0, items.Count)];
	}

	// Scrolls so that a world position comes to the middle of the view, as far as the content allows.
	public static void CenterOn(this ScrollRect scroll, Vector3 worldPosition)
	{
		var view = scroll.viewRect;
		var content = scroll.content;
		if (view == null || content == null)
			return;
		Vector2 local = view.InverseTransformPoint(worldPosition);
		Vector2 delta = view.rect.center - local;
		if (!scroll.horizontal)
			delta.x = 0f;
		if (!scroll.vertical)
			delta.y = 0f;
		var world = view.TransformVector(delta);
		Vector2 move = content.parent != null ? (Vector2)content.parent.InverseTransformVector(world) : (Vector2)world;
		content.anchoredPosition += move;
		// Back inside the content's range.
		var position = scroll.normalizedPosition;
		scroll.normalizedPosition = new Vector2(Mathf.Clamp01(position.x), Mathf.Clamp01(position.y));
		scroll.StopMovement();
	}
}
