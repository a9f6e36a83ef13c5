// Stand-in for the player's finger on Unity's UI (not a Unity type): presses, clicks and drags an object
// found by its path, sending the events in the order Unity's input module sends them.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public static class PointerInput
	{
		/// <summary>The active object at a path ("Canvas/Menu/Play"), as GameObject.Find finds it; null when none.</summary>
		public static GameObject Find(string path) { return GameObject.Find(path); }

		/// <summary>The screen point at the centre of an object's rect (or its position when it has no rect).</summary>
		public static Vector2 ScreenPoint(GameObject go)
		{
			Canvas.SyncAll();
			var rt = go.transform as RectTransform;
			Vector3 world = rt != null ? rt.TransformPoint(rt.rect.center) : go.transform.position;
			Camera cam = null;
			var canvas = go.GetComponentInParent<Canvas>();
			if (canvas != null)
			{
				var root = canvas.rootCanvas;
				if (root.renderMode != RenderMode.ScreenSpaceOverlay)
					cam = root.worldCamera;
			}
			return RectTransformUtility.WorldToScreenPoint(cam, world);
		}

		// Whether a pointer can reach the object: active, and no CanvasGroup above it lets pointers through.
		static bool Reachable(GameObject go)
		{
			if (go == null || !go.activeInHierarchy)
			{
				Debug.LogWarning("PointerInput: " + (go == null ? "no object" : go.name + " is not active"));
				return false;
			}
			if (!CanvasGroup.AllowRaycasts(go))
			{
				Debug.LogWarning("PointerInput: a CanvasGroup above " + go.name + " does not block raycasts, so it cannot be touched");
				return false;
			}
			return true;
		}

		static List<GameObject> Chain(GameObject go)
		{
			var list = new List<GameObject>();
			for (var t = go.transform; t != null; t = t.parent)
				list.Add(t.gameObject);
			return list;
		}

		/// <summary>Puts the finger down on the object; returns the event data to hand to Release (null if it cannot be touched).</summary>
		public static PointerEventData Press(string path) { return Press(Find(path)); }

		public static PointerEventData Press(GameObject go)
		{
			if (!Reachable(go))
				return null;
			var es = EventSystem.current;
			var data = new PointerEventData(es)
			{
				pointerId = 0,
				button = PointerEventData.InputButton.Left,
				position = ScreenPoint(go),
				delta = Vector2.zero,
				eligibleForClick = true,
				clickCount = 1,
				clickTime = Time.unscaledTime,
			};
			data.pressPosition = data.position;
			data.pointerEnter = go;
			foreach (var g in Chain(go))
			{
				ExecuteEvents.Execute(g, data, ExecuteEvents.pointerEnterHandler);
				data.hovered.Add(g);
			}
			if (es != null)
			{
				es.m_PointerOver = go;
				if (ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject)
					es.SetSelectedGameObject(null, data);
			}
			var pressed = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
			if (pressed == null)
				pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
			data.pointerPress = pressed;
			data.rawPointerPress = go;
			data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
			if (data.pointerDrag != null)
				ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
			return data;
		}

		/// <summary>Lifts the finger: pointer up on the pressed object, a click when it was not dragged, end of any drag.</summary>
		public static bool Release(PointerEventData data)
		{
			if (data == null)
				return false;
			bool handled = false;
			var go = data.rawPointerPress;
			var touched = data.pointerEnter;
			if (data.pointerPress != null)
				handled |= ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
			var clickHandler = go != null ? ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) : null;
			if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
				handled |= ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
			if (data.pointerDrag != null && data.dragging)
				handled |= ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
			data.eligibleForClick = false;
			data.pointerPress = null;
			data.rawPointerPress = null;
			data.dragging = false;
			data.pointerDrag = null;
			foreach (var g in data.hovered)
				ExecuteEvents.Execute(g, data, ExecuteEvents.pointerExitHandler);
			data.hovered.Clear();
			data.pointerEnter = null;
			var es = EventSystem.current;
			if (es != null && es.m_PointerOver == touched)
				es.m_PointerOver = null;
			return handled;
		}

		/// <summary>Taps the object at a path; true when something took the press, the release or the click.</summary>
		public static bool Click(string path)
		{
			var go = Find(path);
			if (go == null)
			{
				Debug.LogWarning("PointerInput: nothing active at " + path);
				return false;
			}
			return Click(go);
		}

		public static bool Click(GameObject go)
		{
			var data = Press(go);
			if (data == null)
				return false;
			bool pressed = data.pointerPress != null;
			return Release(data) || pressed;
		}

		/// <summary>Moves a pressed finger by a screen distance: starts the drag on the first move, then drags.</summary>
		public static void Move(PointerEventData data, Vector2 screenDelta)
		{
			if (data == null)
				return;
			data.delta = screenDelta;
			data.position += screenDelta;
			if (data.pointerDrag == null)
				return;
			if (!data.dragging)
			{
				ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
				data.dragging = true;
				// When the drag goes to another object than the press (a list under a button), it is no click.
				if (data.pointerPress != data.pointerDrag)
				{
					if (data.pointerPress != null)
						ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
					data.eligibleForClick = false;
					data.pointerPress = null;
					data.rawPointerPress = null;
				}
			}
			ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
		}

		/// <summary>Presses the object at a path, drags it by a screen distance in the given number of moves
		/// (one frame of the engine between moves when stepFrames), and lets go.</summary>
		public static bool Drag(string path, Vector2 screenDelta, int moves = 5, bool stepFrames = true)
		{
			var go = Find(path);
			if (go == null)
			{
				Debug.LogWarning("PointerInput: nothing active at " + path);
				return false;
			}
			return Drag(go, screenDelta, moves, stepFrames);
		}

		public static bool Drag(GameObject go, Vector2 screenDelta, int moves = 5, bool stepFrames = true)
		{
			var data = Press(go);
			if (data == null)
				return false;
			bool draggable = data.pointerDrag != null;
			moves = Mathf.Max(1, moves);
			for (int i = 0; i < moves; i++)
			{
				if (stepFrames)
					Engine.Step();
				Move(data, screenDelta / moves);
			}
			Release(data);
			return draggable;
		}
	}
}
