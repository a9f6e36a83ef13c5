// Stand-in for Unity's Input, Touch, TouchPhase and KeyCode, written from the project's callers: a
// settable stand-in. A test sets the touches, presses keys and buttons, moves the mouse and sets axes;
// a key or button's "down" and "up" last until the end of the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

	public enum KeyCode
	{
		None = 0,
		Escape = 27,
		JoystickButton0 = 330,
		JoystickButton1 = 331,
		JoystickButton2 = 332,
		JoystickButton3 = 333,
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 rawPosition { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
		public float pressure { get; set; }
	}

	public static class Input
	{
		static readonly List<Touch> touchList = new List<Touch>();
		static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
		static readonly Dictionary<KeyCode, int> keysDown = new Dictionary<KeyCode, int>();
		static readonly Dictionary<KeyCode, int> keysUp = new Dictionary<KeyCode, int>();
		static readonly HashSet<int> buttonsHeld = new HashSet<int>();
		static readonly Dictionary<int, int> buttonsDown = new Dictionary<int, int>();
		static readonly Dictionary<int, int> buttonsUp = new Dictionary<int, int>();
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

		// A down or up set between frames (or during one) is seen until the end of the next frame.
		static bool Fresh(int frame) { return Time.frameCount <= frame + 1; }

		// ---- Touches ---------------------------------------------------------------------------------

		public static int touchCount { get { return touchList.Count; } }

		public static Touch[] touches { get { return touchList.ToArray(); } }

		public static Touch GetTouch(int index) { return touchList[index]; }

		public static bool touchSupported { get; set; } = true;

		public static bool multiTouchEnabled { get; set; } = true;

		/// <summary>The touches on the screen from now on (none to lift every finger).</summary>
		public static void SetTouches(params Touch[] current)
		{
			touchList.Clear();
			if (current != null)
				touchList.AddRange(current);
		}

		// ---- Keys ------------------------------------------------------------------------------------

		public static bool GetKey(KeyCode key) { return keysHeld.Contains(key); }

		public static bool GetKeyDown(KeyCode key)
		{
			int frame;
			return keysDown.TryGetValue(key, out frame) && Fresh(frame);
		}

		public static bool GetKeyUp(KeyCode key)
		{
			int frame;
			return keysUp.TryGetValue(key, out frame) && Fresh(frame);
		}

		public static void PressKey(KeyCode key)
		{
			if (keysHeld.Add(key))
				keysDown[key] = Time.frameCount;
		}

		public static void ReleaseKey(KeyCode key)
		{
			if (keysHeld.Remove(key))
				keysUp[key] = Time.frameCount;
		}

		/// <summary>Presses and releases the key: down and up are both seen in the next frame.</summary>
		public static void TapKey(KeyCode key)
		{
			PressKey(key);
			ReleaseKey(key);
		}

		// ---- Mouse -----------------------------------------------------------------------------------

		public static Vector3 mousePosition { get; set; }

		public static bool mousePresent { get; set; } = false;

		public static bool GetMouseButton(int button) { return buttonsHeld.Contains(button); }

		public static bool GetMouseButtonDown(int button)
		{
			int frame;
			return buttonsDown.TryGetValue(button, out frame) && Fresh(frame);
		}

		public static bool GetMouseButtonUp(int button)
		{
			int frame;
			return buttonsUp.TryGetValue(button, out frame) && Fresh(frame);
		}

		public static void PressMouseButton(int button)
		{
			if (buttonsHeld.Add(button))
				buttonsDown[button] = Time.frameCount;
		}

		public static void ReleaseMouseButton(int button)
		{
			if (buttonsHeld.Remove(button))
				buttonsUp[button] = Time.frameCount;
		}

		// ---- Axes and sensors ------------------------------------------------------------------------

		public static float GetAxis(string axisName)
		{
			float value;
			return axes.TryGetValue(axisName, out value) ? value : 0f;
		}

		public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }

		public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

		public static Vector3 acceleration { get; set; } = new Vector3(0f, -1f, 0f);

		/// <summary>Lets go of everything: touches, keys, buttons and axes.</summary>
		public static void ResetInputAxes()
		{
			touchList.Clear();
			keysHeld.Clear();
			keysDown.Clear();
			keysUp.Clear();
			buttonsHeld.Clear();
			buttonsDown.Clear();
			buttonsUp.Clear();
			axes.Clear();
		}
	}
}
