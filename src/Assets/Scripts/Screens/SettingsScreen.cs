using UnityEngine;
using UnityEngine.UI;

// The HUD's settings screen ("SettingsScreen"): its "Sound" and "Music" toggles show and switch the
// AudioManager's settings, which AudioManager keeps in PlayerPrefs.
public class SettingsScreen : MonoBehaviour
{
	Toggle sound;
	Toggle music;

	void Awake()
	{
		sound = transform.Find("Sound").GetComponent<Toggle>();
		music = transform.Find("Music").GetComponent<Toggle>();
		sound.onValueChanged.AddListener(on => AudioManager.instance.EnableSound(on));
		music.onValueChanged.AddListener(on =>
		{
			if (on != AudioManager.instance.IsMusicEnabled())
				AudioManager.instance.ToggleMusic();
		});
	}

	void OnEnable()
	{
		sound.isOn = AudioManager.instance.IsSoundEnabled();
		music.isOn = AudioManager.instance.IsMusicEnabled();
	}
}
