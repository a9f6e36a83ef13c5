using UnityEngine;

// The pause screen (HUDManager's "PauseScreen" child), shown while GameManager is paused: its "Resume"
// button goes on with the run, as the back key does.
public class PauseScreen : MonoBehaviour
{
	public void Resume()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		GameManager.instance.SetPaused(false);
	}
}
