using UnityEngine;

// Screenshot mode's screen (HUDManager's "ScreenshotScreen" child). The crash screen's "Screenshot" button
// enters the mode and hides the crash screen; this screen's "Back" button leaves it (HUDManager then shows
// the screen it came from).
public class ScreenshotScreen : MonoBehaviour
{
	public void Leave()
	{
		GameManager.instance.ScreenshotMode();
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
	}
}
