using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Keeps the items of a scrolled row (the bookmark tabs of the shops and garages) and scrolls the row so
// that one of them is in view: at once, or smoothly over focusTime.
public class ScrollItemFocus : MonoBehaviour
{
	public ScrollRect scrollRect;
	public float focusTime = 0.2f;

	readonly List<Transform> items = new List<Transform>();

	float target;
	float velocity;
	bool moving;

	void Awake()
	{
		if (scrollRect == null)
			scrollRect = GetComponent<ScrollRect>();
	}

	// Adds an item the caller has made under the row; last puts it after the row's other children.
	public void AddItem(Transform item, bool last = false)
	{
		if (last)
			item.SetAsLastSibling();

		items.Add(item);
	}

	// Removes (and destroys) every item added.
	public void ResetItems()
	{
		foreach (Transform item in items)
		{
			if (item != null)
				Destroy(item.gameObject);
		}

		items.Clear();
		moving = false;
	}

	public void SetIndex(int index, bool animate)
	{
		if (index < 0 || index >= items.Count || scrollRect == null)
			return;

		target = items.Count > 1 ? (float)index / (items.Count - 1) : 0f;

		if (animate)
		{
			velocity = 0f;
			moving = true;
		}
		else
		{
			moving = false;
			SetPosition(target);
		}
	}

	void Update()
	{
		if (!moving)
			return;

		float position = Mathf.SmoothDamp(GetPosition(), target, ref velocity, focusTime);

		if (Mathf.Abs(position - target) < 0.001f)
		{
			position = target;
			moving = false;
		}

		SetPosition(position);
	}

	float GetPosition()
	{
		return scrollRect.vertical && !scrollRect.horizontal ? 1f - scrollRect.verticalNormalizedPosition : scrollRect.horizontalNormalizedPosition;
	}

	void SetPosition(float position)
	{
		if (scrollRect.vertical && !scrollRect.horizontal)
			scrollRect.verticalNormalizedPosition = 1f - position; // the first item is at the top
		else
			scrollRect.horizontalNormalizedPosition = position;
	}
}
