// Stand-in for Unity's RectTransform and RectTransformUtility, written from the project's callers: anchors,
// pivot, size and anchored position kept consistent with the Transform's local position, and the rect maths.
using System.Collections.Generic;

namespace UnityEngine
{
	public class RectTransform : Transform
	{
		public enum Axis { Horizontal = 0, Vertical = 1 }

		Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_SizeDelta = new Vector2(100f, 100f);
		Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

		public RectTransform() { }

		// ---- The rect ----------------------------------------------------------------------------

		// The size of the parent's rect, or nothing when the parent is not a RectTransform.
		Vector2 parentSize
		{
			get
			{
				var p = parent as RectTransform;
				return p != null ? p.rect.size : Vector2.zero;
			}
		}

		// Where the anchored position is measured from, in the parent's local space.
		Vector2 anchorReference
		{
			get
			{
				var p = parent as RectTransform;
				if (p == null)
					return Vector2.zero;
				var pr = p.rect;
				var a = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
				return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
			}
		}

		// A root screen-space canvas takes its size from the screen.
		Canvas screenCanvas
		{
			get
			{
				if (gameObject == null)
					return null;
				var c = gameObject.GetComponent<Canvas>();
				return c != null && c.isScreenRoot ? c : null;
			}
		}

		public Rect rect
		{
			get
			{
				var size = sizeDelta + Vector2.Scale(parentSize, m_AnchorMax - m_AnchorMin);
				return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
			}
		}

		public Vector2 anchorMin
		{
			get { return m_AnchorMin; }
			set { ChangeRect(() => { var p = anchoredPosition; m_AnchorMin = value; anchoredPosition = p; }); }
		}

		public Vector2 anchorMax
		{
			get { return m_AnchorMax; }
			set { ChangeRect(() => { var p = anchoredPosition; m_AnchorMax = value; anchoredPosition = p; }); }
		}

		public Vector2 pivot
		{
			get { return m_Pivot; }
			set { ChangeRect(() => { var p = anchoredPosition; m_Pivot = value; anchoredPosition = p; }); }
		}

		public Vector2 sizeDelta
		{
			get
			{
				var c = screenCanvas;
				return c != null ? c.screenSize : m_SizeDelta;
			}
			set { ChangeRect(() => m_SizeDelta = value); }
		}

		public Vector2 anchoredPosition
		{
			get
			{
				var r = anchorReference;
				var lp = localPosition;
				return new Vector2(lp.x - r.x, lp.y - r.y);
			}
			set
			{
				var r = anchorReference;
				localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z);
			}
		}

		public Vector3 anchoredPosition3D
		{
			get
			{
				var p = anchoredPosition;
				return new Vector3(p.x, p.y, localPosition.z);
			}
			set
			{
				var r = anchorReference;
				localPosition = new Vector3(value.x + r.x, value.y + r.y, value.z);
			}
		}

		public Vector2 offsetMin
		{
			get { return anchoredPosition - Vector2.Scale(sizeDelta, m_Pivot); }
			set
			{
				var offset = value - offsetMin;
				ChangeRect(() =>
				{
					m_SizeDelta -= offset;
					anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
				});
			}
		}

		public Vector2 offsetMax
		{
			get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - m_Pivot); }
			set
			{
				var offset = value - offsetMax;
				ChangeRect(() =>
				{
					m_SizeDelta += offset;
					anchoredPosition += Vector2.Scale(offset, m_Pivot);
				});
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			var s = m_SizeDelta;
			s[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
			sizeDelta = s;
		}

		// Corners in the order bottom-left, top-left, top-right, bottom-right.
		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4)
			{
				Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
				return;
			}
			var r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
		}

		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4)
			{
				Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
				return;
			}
			GetLocalCorners(fourCornersArray);
			for (int i = 0; i < 4; i++)
				fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
		}

		// ---- Keeping children in place -----------------------------------------------------------

		// Changes this rect; the RectTransforms below keep their anchored positions (as in Unity), and
		// the UI behaviours whose rect changed size hear OnRectTransformDimensionsChange.
		internal void ChangeRect(System.Action change)
		{
			var below = new List<RectTransform>();
			Collect(this, below);
			var anchored = new Vector2[below.Count];
			var sizes = new Vector2[below.Count + 1];
			for (int i = 0; i < below.Count; i++)
			{
				anchored[i] = below[i].anchoredPosition;
				sizes[i] = below[i].rect.size;
			}
			sizes[below.Count] = rect.size;
			change();
			for (int i = 0; i < below.Count; i++)
				below[i].anchoredPosition = anchored[i];
			if (rect.size != sizes[below.Count])
				NotifyDimensions(this);
			for (int i = 0; i < below.Count; i++)
				if (below[i].rect.size != sizes[i])
					NotifyDimensions(below[i]);
		}

		static void Collect(Transform t, List<RectTransform> list)
		{
			foreach (var child in t.children)
			{
				var rt = child as RectTransform;
				if (rt == null || child.destroyed)
					continue;
				list.Add(rt);
				Collect(rt, list);
			}
		}

		static void NotifyDimensions(RectTransform rt)
		{
			var go = rt.gameObject;
			if (go == null || !go.alive)
				return;
			foreach (var c in go.GetComponents<MonoBehaviour>())
				if (c.isActiveAndEnabled && c.awoken)
					c.CallMessage("OnRectTransformDimensionsChange", null);
		}
	}

	// Plain maths between world points and the screen. A screen-space overlay canvas puts the world on
	// the screen's pixels, so without a camera the two are the same.
	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
		{
			if (cam == null)
				return new Vector2(worldPoint.x, worldPoint.y);
			return cam.WorldToScreenPoint(worldPoint);
		}
	}
}
