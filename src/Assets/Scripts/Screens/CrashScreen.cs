/*
 * Wires the crash screen's end and screenshot buttons and mirrors them on gamepad input each
 * frame. Ending disables both buttons and goes to the end screen. With a gamepad, holding the
 * action button on a selected time-control arrow presses that arrow's TimeScaleController slow or
 * fast control. Letting go, or moving the selection elsewhere, releases it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CrashScreen : MonoBehaviour
{
    private Button endButton;
    private Button screenshotButton;

    private void Awake()
    {
        Transform transform = base.transform;

        endButton = transform.Find("EndButton").GetComponent<Button>();
        endButton.onClick.AddListener(OnEndClicked);

        screenshotButton = base.transform.Find("Screenshot").GetComponent<Button>();
        screenshotButton.onClick.AddListener(delegate ()
        {
            GameManager.instance.ScreenshotMode();
            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        });
    }

    private void OnEnable()
    {
        // Buttons disabled by an earlier end click become usable again on each enable.
        EnableInteraction(true);
        Gamepad.SetFirstButtonForNavigation(endButton);
    }

    private void EnableInteraction(bool enable)
    {
        endButton.interactable = enable;
        screenshotButton.interactable = enable;
    }

    private void OnEndClicked()
    {
        EnableInteraction(false);
        HUDManager.instance.GoToEndScreen();
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
    }

    private void Update()
    {
        // Back ends the run only while no popup dialog is active.
        if (!PopupDialog.anInstanceIsActive)
        {
            if (Gamepad.GetButtonDown(Gamepad.Button.BACK))
            {
                OnEndClicked();
            }
        }

        // Screenshot mode is reached only when a CameraManager instance exists.
        if (Gamepad.GetButtonDown(Gamepad.Button.SCREENSHOT) && CameraManager.instance != null)
        {
            GameManager.instance.ScreenshotMode();
            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        }

        if (Gamepad.UsingGamepad() && EventSystem.current.currentSelectedGameObject != null)
        {
            TimeControlButton arrow = EventSystem.current.currentSelectedGameObject.GetComponent<TimeControlButton>();
            if (arrow != null)
            {
                if (Gamepad.GetButtonDown(Gamepad.Button.ACTION))
                {
                    if (arrow.direction == TimeControlButton.Direction.Slow)
                    {
                        TimeScaleController.instance.SlowButtonDown();
                    }
                    if (arrow.direction == TimeControlButton.Direction.Fast)
                    {
                        TimeScaleController.instance.FastButtonDown();
                    }
                }
                if (Gamepad.GetButtonUp(Gamepad.Button.ACTION))
                {
                    if (arrow.direction == TimeControlButton.Direction.Slow)
                    {
                        TimeScaleController.instance.SlowButtonUp();
                    }
                    if (arrow.direction == TimeControlButton.Direction.Fast)
                    {
                        TimeScaleController.instance.FastButtonUp();
                    }
                }
                // Every frame, the arrow that is not selected is released, so moving between
                // arrows mid-press cannot leave both held.
                if (arrow.direction == TimeControlButton.Direction.Slow)
                {
                    TimeScaleController.instance.FastButtonUp();
                }
                if (arrow.direction == TimeControlButton.Direction.Fast)
                {
                    TimeScaleController.instance.SlowButtonUp();
                }
            }
            else
            {
                // Selection is on something other than an arrow, so both speed controls are
                // released.
                TimeScaleController.instance.SlowButtonUp();
                TimeScaleController.instance.FastButtonUp();
            }
        }
    }
}
