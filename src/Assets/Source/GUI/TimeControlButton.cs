using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// The events are static, so every instance raises the same events to all listeners.
/// </summary>
public class TimeControlButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
	public Direction direction;

    bool buttonDown; // just to make sure we never fire off that 'up' handler if it doesn't have to

    public delegate void SlowButtonDown();
    public delegate void SlowButtonUp();
    public static event SlowButtonDown onSlowButtonDown;
    public static event SlowButtonUp onSlowButtonUp;

    public delegate void FastButtonDown();
    public delegate void FastButtonUp();
    public static event FastButtonDown onFastButtonDown;
    public static event FastButtonUp onFastButtonUp;

    public void OnPointerDown(PointerEventData eventData)
    {
        if(direction == Direction.Slow)
        {
            if (onSlowButtonDown != null)
                onSlowButtonDown();
        } else if ( direction == Direction.Fast)
        {
            if (onFastButtonDown != null)
                onFastButtonDown();
        }

        buttonDown = true;
    }
    
    /// <summary>
    /// Raises the up event even when no down was recorded.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        if (direction == Direction.Slow)
        {
            if (onSlowButtonUp != null)
                onSlowButtonUp();
        }
        else if (direction == Direction.Fast)
        {
            if (onFastButtonUp != null)
                onFastButtonUp();
        }

        buttonDown = false;
    }

    /// <summary>
    /// A held button releases on disable, so listeners never stay in the held state.
    /// </summary>
    void OnDisable()
    {
        // have to do this here
        // you can't re-enable a button and call OnButtonClick in the same frame, ONLY in the situation where a button is re-enabled in the same frame that it was clicked.
        // so if we click go to the pit while paused, the screen is deactivated the time button seems to be the first to be re-enabled in the scene, and since it calls OnButtonClick, runtimeMod is set to 1 while Game.Pause()
        // is called later in the frame and makes a mess of things
        if (buttonDown)
        {
            if (direction == Direction.Slow)
            {
                if (onSlowButtonUp != null)
                    onSlowButtonUp();
            }
            else if (direction == Direction.Fast)
            {
                if (onFastButtonUp != null)
                    onFastButtonUp();
            }

            buttonDown = false;
        }
    }

	public enum Direction {
		Slow,
		Fast
	}
}
