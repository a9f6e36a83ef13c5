using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Game controller input for the screens: named buttons and axes read from Input, whether the player is
// playing with a controller, and which button a screen selects first for controller navigation.
public static class Gamepad
{
	public enum Button
	{
		ACTION,     // A: press the selected button
		BACK,       // B, or the phone's back key
		SCREENSHOT, // Y
	}

	public enum Axis
	{
		D_PAD_X,
		L_JOYSTICK_X,
	}

	// The Input axis names of the controller's axes.
	public static readonly string[] axisNames = { "DPadX", "LeftStickX" };

	static readonly KeyCode[][] buttonKeys =
	{
		new[] { KeyCode.JoystickButton0 },
		new[] { KeyCode.JoystickButton1, KeyCode.Escape },
		new[] { KeyCode.JoystickButton3 },
	};

	static readonly KeyCode[] controllerKeys =
	{
		KeyCode.JoystickButton0, KeyCode.JoystickButton1, KeyCode.JoystickButton2, KeyCode.JoystickButton3,
	};

	static bool usingGamepad;

	static Selectable firstButton;
	static readonly Stack<Selectable> firstButtons = new Stack<Selectable>();

	public static bool GetButton(Button button)
	{
		foreach (var key in buttonKeys[(int)button])
			if (Input.GetKey(key))
				return true;
		return false;
	}

	public static bool GetButtonDown(Button button)
	{
		foreach (var key in buttonKeys[(int)button])
			if (Input.GetKeyDown(key))
				return true;
		return false;
	}

	public static bool GetButtonUp(Button button)
	{
		foreach (var key in buttonKeys[(int)button])
			if (Input.GetKeyUp(key))
				return true;
		return false;
	}

	public static float GetAxis(Axis axis)
	{
		return Input.GetAxis(axisNames[(int)axis]);
	}

	// True from the moment a controller button or axis is used until the screen is touched again.
	public static bool UsingGamepad()
	{
		if (Input.touchCount > 0 || Input.GetMouseButton(0))
		{
			usingGamepad = false;
			return false;
		}
		foreach (var key in controllerKeys)
			if (Input.GetKey(key) || Input.GetKeyDown(key))
				usingGamepad = true;
		foreach (var name in axisNames)
			if (Input.GetAxis(name) != 0f)
				usingGamepad = true;
		return usingGamepad;
	}

	// The button a screen's controller navigation starts on; selected now when a controller is in use.
	public static void SetFirstButtonForNavigation(Selectable button)
	{
		firstButton = button;
		SelectFirstButton();
	}

	// A popup's first button, over the screen's; PopFirstButtonForNavigation goes back to the screen's.
	public static void PushFirstButtonForNavigation(Selectable button)
	{
		firstButtons.Push(firstButton);
		SetFirstButtonForNavigation(button);
	}

	public static void PopFirstButtonForNavigation()
	{
		SetFirstButtonForNavigation(firstButtons.Count > 0 ? firstButtons.Pop() : null);
	}

	static void SelectFirstButton()
	{
		if (firstButton == null || !UsingGamepad())
			return;
		var events = EventSystem.current;
		if (events != null && firstButton.gameObject.activeInHierarchy)
			events.SetSelectedGameObject(firstButton.gameObject);
	}
}
