// Stand-in for Unity's Canvas, CanvasGroup and CanvasScaler, written from the project's
// callers: plain state, and a root screen-space canvas that covers the screen (world units = screen pixels).
using System.Collections.Generic;

namespace UnityEngine
{
	public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		static readonly List<Canvas> s_Live = new List<Canvas>();

		RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
		Camera m_Camera;
		float m_PlaneDistance = 100f;
		int m_SortingOrder;
		bool m_OverrideSorting;
		bool m_PixelPerfect;
		float m_ScaleFactor = 1f;
		// What the canvas last took from the screen: its size in canvas units, and the scale applied.
		Vector2 m_ScreenSize;
		float m_AppliedScale;

		public RenderMode renderMode
		{
			get { return m_RenderMode; }
			set { m_RenderMode = value; SyncToScreen(); }
		}

		public Camera worldCamera
		{
			get { return m_Camera; }
			set { m_Camera = value; }
		}

		public float planeDistance
		{
			get { return m_PlaneDistance; }
			set { m_PlaneDistance = value; }
		}

		public int sortingOrder
		{
			get { return m_SortingOrder; }
			set { m_SortingOrder = value; }
		}

		public bool overrideSorting
		{
			get { return m_OverrideSorting; }
			set { m_OverrideSorting = value; }
		}

		public bool pixelPerfect
		{
			get { return m_PixelPerfect; }
			set { m_PixelPerfect = value; }
		}

		// For a root canvas with a CanvasScaler, the scaler decides.
		public float scaleFactor
		{
			get
			{
				var scaler = isRootCanvas && gameObject != null ? gameObject.GetComponent<UI.CanvasScaler>() : null;
				if (scaler != null && scaler.enabled)
					return scaler.ComputeScaleFactor(new Vector2(Screen.width, Screen.height), m_ScaleFactor);
				return m_ScaleFactor;
			}
			set
			{
				m_ScaleFactor = value > 0f ? value : 1f;
				SyncToScreen();
			}
		}

		public bool isRootCanvas
		{
			get
			{
				for (var t = transform.parent; t != null; t = t.parent)
				{
					var c = t.gameObject.GetComponent<Canvas>();
					if (c != null && c.enabled)
						return false;
				}
				return true;
			}
		}

		public Canvas rootCanvas
		{
			get
			{
				var root = this;
				for (var t = transform.parent; t != null; t = t.parent)
				{
					var c = t.gameObject.GetComponent<Canvas>();
					if (c != null && c.enabled)
						root = c;
				}
				return root;
			}
		}

		/// <summary>
		/// Unity rebuilds layouts and graphics here. This only fits the live root canvases to the
		/// screen.
		/// </summary>
		public static void ForceUpdateCanvases() { SyncAll(); }

		/// <summary>
		/// A ScreenSpaceCamera canvas is laid over the screen like an overlay here. Unity places it
		/// in front of worldCamera at planeDistance.
		/// </summary>
		internal bool isScreenRoot { get { return m_Enabled && m_RenderMode != RenderMode.WorldSpace && isRootCanvas; } }

		// The root canvas's size in canvas units: the screen divided by the scale factor.
		internal Vector2 screenSize
		{
			get
			{
				if (m_AppliedScale <= 0f)
				{
					float s = scaleFactor;
					return new Vector2(Screen.width, Screen.height) / s;
				}
				return m_ScreenSize;
			}
		}

		// Puts a root screen-space canvas over the screen: centred on it, scaled by the scale factor, sized
		// to it; the UI under it keeps its anchored positions and hears of any change of size.
		internal void SyncToScreen()
		{
			if (destroyed || gameObject == null || !gameObject.alive || !isScreenRoot)
				return;
			var rt = transform as RectTransform;
			float s = scaleFactor;
			var screen = new Vector2(Screen.width, Screen.height);
			var size = screen / s;
			if (rt != null && (s != m_AppliedScale || size != m_ScreenSize))
				rt.ChangeRect(() => { m_ScreenSize = size; m_AppliedScale = s; });
			m_ScreenSize = size;
			m_AppliedScale = s;
			var centre = new Vector3(screen.x / 2f, screen.y / 2f, 0f);
			if (transform.localPosition != centre)
				transform.localPosition = centre;
			if (transform.localRotation != Quaternion.identity)
				transform.localRotation = Quaternion.identity;
			if (transform.localScale != new Vector3(s, s, s))
				transform.localScale = new Vector3(s, s, s);
			if (rt != null && rt.pivot != new Vector2(0.5f, 0.5f))
				rt.pivot = new Vector2(0.5f, 0.5f);
		}

		// Brings every live root canvas in line with the screen (the event system does this each frame).
		internal static void SyncAll()
		{
			s_Live.RemoveAll(c => c.destroyed);
			foreach (var c in s_Live.ToArray())
				c.SyncToScreen();
		}

		internal override void OnBecameEnabled()
		{
			if (!s_Live.Contains(this))
				s_Live.Add(this);
			SyncToScreen();
		}

		internal override void OnBecameDisabled() { s_Live.Remove(this); }

		internal override void OnDestroyed() { s_Live.Remove(this); }
	}

	public sealed class CanvasGroup : Behaviour
	{
		float m_Alpha = 1f;
		bool m_Interactable = true;
		bool m_BlocksRaycasts = true;
		bool m_IgnoreParentGroups;

		public float alpha
		{
			get { return m_Alpha; }
			set { m_Alpha = Mathf.Clamp01(value); }
		}

		public bool interactable
		{
			get { return m_Interactable; }
			set { m_Interactable = value; }
		}

		public bool blocksRaycasts
		{
			get { return m_BlocksRaycasts; }
			set { m_BlocksRaycasts = value; }
		}

		public bool ignoreParentGroups
		{
			get { return m_IgnoreParentGroups; }
			set { m_IgnoreParentGroups = value; }
		}

		// Whether the enabled groups on the object and above it let the UI there take input.
		internal static bool AllowInteraction(GameObject go) { return Walk(go, g => g.m_Interactable); }

		// Whether the enabled groups on the object and above it let pointers reach it.
		internal static bool AllowRaycasts(GameObject go) { return Walk(go, g => g.m_BlocksRaycasts); }

		static bool Walk(GameObject go, System.Func<CanvasGroup, bool> allows)
		{
			if (go == null)
				return true;
			for (var t = go.transform; t != null; t = t.parent)
			{
				bool stop = false;
				foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
				{
					if (!g.enabled)
						continue;
					if (!allows(g))
						return false;
					stop |= g.m_IgnoreParentGroups;
				}
				if (stop)
					break;
			}
			return true;
		}
	}
}

namespace UnityEngine.UI
{
	[RequireComponent(typeof(Canvas))]
	public class CanvasScaler : EventSystems.UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

		[SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
		[SerializeField] float m_ScaleFactor = 1f;
		[SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
		[SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
		[SerializeField] float m_MatchWidthOrHeight;
		[SerializeField] float m_ReferencePixelsPerUnit = 100f;

		public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; } }
		public float scaleFactor { get { return m_ScaleFactor; } set { m_ScaleFactor = Mathf.Max(0.01f, value); } }
		public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }
		public ScreenMatchMode screenMatchMode { get { return m_ScreenMatchMode; } set { m_ScreenMatchMode = value; } }
		public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; } }
		public float referencePixelsPerUnit { get { return m_ReferencePixelsPerUnit; } set { m_ReferencePixelsPerUnit = value; } }

		internal float ComputeScaleFactor(Vector2 screen, float fallback)
		{
			if (m_UiScaleMode == ScaleMode.ConstantPixelSize)
				return m_ScaleFactor;
			// ConstantPhysicalSize, which Unity works out from the screen's dpi, falls back here
			// to the canvas's own scale factor.
			if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize || m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f || screen.x <= 0f || screen.y <= 0f)
				return fallback;
			float w = screen.x / m_ReferenceResolution.x;
			float h = screen.y / m_ReferenceResolution.y;
			switch (m_ScreenMatchMode)
			{
				case ScreenMatchMode.Expand:
					return Mathf.Min(w, h);
				case ScreenMatchMode.Shrink:
					return Mathf.Max(w, h);
				default:
					// Blend the two in log space, so that matching half-way between is a geometric mean.
					float log = Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), m_MatchWidthOrHeight);
					return Mathf.Pow(2f, log);
			}
		}
	}
}
