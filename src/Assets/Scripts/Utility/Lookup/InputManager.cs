using UnityEngine;

// The player's steering: a finger on the left half of the screen steers left, on the right half
// right (both cancel out); a controller's stick or d-pad steers too. The value eases towards the
// input at steerRate per second, and back to none while the vehicle is carried through a roll.
public class InputManager : MonoBehaviour
{
	public static InputManager instance;

	// -1 (full left) .. 1 (full right), read by the player's vehicle each frame.
	public static float steeringInputValue;

	public float steerRate = 8f;

	// True while the vehicle is in a roll: steering is held off until it is out.
	[System.NonSerialized]
	public bool inFlip;

	void Awake()
	{
		instance = this;
		steeringInputValue = 0f;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
			steeringInputValue = 0f;
		}
	}

	void Update()
	{
		inFlip = FlipCarTrigger.inRoll;

		float target = inFlip ? 0f : ReadSteering();
		steeringInputValue = Mathf.MoveTowards(steeringInputValue, target, steerRate * Time.unscaledDeltaTime);
	}

	static float ReadSteering()
	{
		float value = 0f;
		float half = Screen.width * 0.5f;
		for (int i = 0; i < Input.touchCount; i++)
		{
			Touch touch = Input.GetTouch(i);
			if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
			{
				continue;
			}
			value += touch.position.x < half ? -1f : 1f;
		}

		if (value == 0f)
		{
			value = Gamepad.GetAxis(Gamepad.Axis.L_JOYSTICK_X);
		}
		if (value == 0f)
		{
			value = Gamepad.GetAxis(Gamepad.Axis.D_PAD_X);
		}
		return Mathf.Clamp(value, -1f, 1f);
	}
}
