// Stand-in for Unity's ScrollRect, written from the project's callers: dragging moves the content by the
// drag, the normalized positions are read from where the content lies in the view, and a fling slows down.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
	{
		public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

		[Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2> { }

		[SerializeField] RectTransform m_Content;
		[SerializeField] bool m_Horizontal = true;
		[SerializeField] bool m_Vertical = true;
		[SerializeField] MovementType m_MovementType = MovementType.Elastic;
		[SerializeField] float m_Elasticity = 0.1f;
		[SerializeField] bool m_Inertia = true;
		[SerializeField] float m_DecelerationRate = 0.135f;
		[SerializeField] float m_ScrollSensitivity = 1f;
		[SerializeField] RectTransform m_Viewport;
		[SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

		Vector2 m_Velocity;
		bool m_Dragging;
		Vector2 m_LastDragMove;

		public RectTransform content { get { return m_Content; } set { m_Content = value; } }
		public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
		public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }
		public MovementType movementType { get { return m_MovementType; } set { m_MovementType = value; } }
		public float elasticity { get { return m_Elasticity; } set { m_Elasticity = value; } }
		public bool inertia { get { return m_Inertia; } set { m_Inertia = value; } }
		public float decelerationRate { get { return m_DecelerationRate; } set { m_DecelerationRate = value; } }
		public float scrollSensitivity { get { return m_ScrollSensitivity; } set { m_ScrollSensitivity = value; } }
		public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
		public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

		public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

		public RectTransform viewRect { get { return m_Viewport != null ? m_Viewport : transform as RectTransform; } }

		public void StopMovement() { m_Velocity = Vector2.zero; }

		// ---- Where the content lies in the view ------------------------------------------------------

		// The view's rect, and the content's rect, both in the view's local space.
		bool Bounds(out Rect view, out Rect contentRect)
		{
			view = default(Rect);
			contentRect = default(Rect);
			var vr = viewRect;
			if (m_Content == null || vr == null)
				return false;
			view = vr.rect;
			var corners = new Vector3[4];
			m_Content.GetWorldCorners(corners);
			var min = new Vector2(float.MaxValue, float.MaxValue);
			var max = new Vector2(float.MinValue, float.MinValue);
			foreach (var c in corners)
			{
				Vector2 p = vr.InverseTransformPoint(c);
				min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
				max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
			}
			contentRect = new Rect(min, max - min);
			return true;
		}

		public Vector2 normalizedPosition
		{
			get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
			set
			{
				SetNormalizedPosition(value.x, 0);
				SetNormalizedPosition(value.y, 1);
			}
		}

		public float horizontalNormalizedPosition
		{
			get { return GetNormalizedPosition(0); }
			set { SetNormalizedPosition(value, 0); }
		}

		public float verticalNormalizedPosition
		{
			get { return GetNormalizedPosition(1); }
			set { SetNormalizedPosition(value, 1); }
		}

		// 0 when the content's start (left, bottom) is at the view's start, 1 when its end is at the view's end.
		float GetNormalizedPosition(int axis)
		{
			Rect view, c;
			if (!Bounds(out view, out c))
				return 0f;
			float hidden = c.size[axis] - view.size[axis];
			if (hidden <= 0f)
				return view.min[axis] > c.min[axis] ? 1f : 0f;
			return (view.min[axis] - c.min[axis]) / hidden;
		}

		void SetNormalizedPosition(float value, int axis)
		{
			Rect view, c;
			if (!Bounds(out view, out c))
				return;
			float hidden = c.size[axis] - view.size[axis];
			float wantedMin = view.min[axis] - value * hidden;
			float move = wantedMin - c.min[axis];
			if (Mathf.Abs(move) <= 0.001f)
				return;
			var d = Vector2.zero;
			d[axis] = move;
			MoveContent(d, false);
		}

		// Moves the content by a distance in the view's space; with clamping, keeps the view covered.
		void MoveContent(Vector2 viewDelta, bool clamp)
		{
			var vr = viewRect;
			if (m_Content == null || vr == null)
				return;
			if (clamp && m_MovementType != MovementType.Unrestricted)
				viewDelta += ClampOffset(viewDelta);
			if (viewDelta.sqrMagnitude <= 0f)
				return;
			// From the view's space to the content parent's space.
			var world = vr.TransformVector(viewDelta);
			var parent = m_Content.parent;
			Vector2 local = parent != null ? (Vector2)parent.InverseTransformVector(world) : (Vector2)world;
			m_Content.anchoredPosition += local;
			m_OnValueChanged.Invoke(normalizedPosition);
		}

		// What must be added to a move so that the content still covers the view (or, when smaller, stays in it).
		Vector2 ClampOffset(Vector2 delta)
		{
			var offset = Vector2.zero;
			Rect view, c;
			if (!Bounds(out view, out c))
				return offset;
			for (int axis = 0; axis < 2; axis++)
			{
				float min = c.min[axis] + delta[axis];
				float max = c.max[axis] + delta[axis];
				if (c.size[axis] >= view.size[axis])
				{
					if (min > view.min[axis])
						offset[axis] = view.min[axis] - min;
					else if (max < view.max[axis])
						offset[axis] = view.max[axis] - max;
				}
				else
				{
					if (min < view.min[axis])
						offset[axis] = view.min[axis] - min;
					else if (max > view.max[axis])
						offset[axis] = view.max[axis] - max;
				}
			}
			return offset;
		}

		// A screen distance as a distance in the view's space, on the axes that scroll.
		Vector2 ScreenToView(Vector2 screenDelta)
		{
			var vr = viewRect;
			Vector2 d = vr != null ? (Vector2)vr.InverseTransformVector(screenDelta) : screenDelta;
			if (!m_Horizontal)
				d.x = 0f;
			if (!m_Vertical)
				d.y = 0f;
			return d;
		}

		// ---- Pointer events ----------------------------------------------------------------------------

		public virtual void OnInitializePotentialDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			m_Velocity = Vector2.zero;
		}

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive())
				return;
			m_Dragging = true;
			m_LastDragMove = Vector2.zero;
		}

		public virtual void OnDrag(PointerEventData eventData)
		{
			if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive())
				return;
			var d = ScreenToView(eventData.delta);
			// With Elastic, the content follows the drag freely past the edges and snaps back only
			// after the drag ends. Unity's Elastic drag meets growing resistance beyond the edges,
			// a rubber band, so it moves less than the pointer.
			MoveContent(d, m_MovementType == MovementType.Clamped);
			m_LastDragMove = d;
			// The velocity is only the last drag step divided by that frame's time, so a 12 px
			// step in a 0.02 s frame gives 600 px/s. Unity smooths the velocity from frame to
			// frame while dragging.
			if (m_Inertia && Time.unscaledDeltaTime > 0f)
				m_Velocity = d / Time.unscaledDeltaTime;
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			m_Dragging = false;
			if (!m_Inertia)
				m_Velocity = Vector2.zero;
		}

		public virtual void OnScroll(PointerEventData data)
		{
			if (!IsActive())
				return;
			var d = data.scrollDelta;
			d.y *= -1f;
			if (m_Vertical && !m_Horizontal && Mathf.Abs(d.x) > Mathf.Abs(d.y))
				d.y = d.x;
			if (m_Horizontal && !m_Vertical && Mathf.Abs(d.y) > Mathf.Abs(d.x))
				d.x = d.y;
			if (!m_Horizontal)
				d.x = 0f;
			if (!m_Vertical)
				d.y = 0f;
			// Any movement type but Unrestricted clamps the wheel here. Unity's OnScroll clamps
			// only under Clamped and lets Elastic content overshoot, then spring back.
			MoveContent(d * m_ScrollSensitivity, m_MovementType != MovementType.Unrestricted);
		}

		// ---- The fling ---------------------------------------------------------------------------------

		// After a drag the content keeps moving and slows down; Elastic and Clamped bring it back in bounds.
		protected virtual void LateUpdate()
		{
			if (m_Content == null || m_Dragging)
				return;
			float dt = Time.unscaledDeltaTime;
			if (m_Velocity.sqrMagnitude > 0f && dt > 0f)
			{
				m_Velocity *= Mathf.Pow(m_DecelerationRate, dt);
				if (Mathf.Abs(m_Velocity.x) < 1f)
					m_Velocity.x = 0f;
				if (Mathf.Abs(m_Velocity.y) < 1f)
					m_Velocity.y = 0f;
				var d = m_Velocity * dt;
				if (!m_Horizontal)
					d.x = 0f;
				if (!m_Vertical)
					d.y = 0f;
				MoveContent(d, m_MovementType == MovementType.Clamped);
			}
			if (m_MovementType == MovementType.Elastic)
			{
				// Elastic pulls the content back in a single frame, and elasticity is never read.
				// Unity eases it back over roughly elasticity seconds with a smooth damp.
				var back = ClampOffset(Vector2.zero);
				if (back.sqrMagnitude > 0f)
				{
					m_Velocity = Vector2.zero;
					MoveContent(back, false);
				}
			}
		}
	}
}
