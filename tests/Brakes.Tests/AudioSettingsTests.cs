using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// J5: the sound and music settings of the game scene's AudioManager, switched on the settings screen and kept
	// in PlayerPrefs across starts.
	public class AudioSettingsTests : EngineTest
	{
		// From the start to the start screen's Settings button.
		static AudioManager OpenSettings()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => PointerInput.Find("HUD/StartScreen/Settings") != null && AudioManager.instance != null));
			Assert.True(PointerInput.Click("HUD/StartScreen/Settings"));
			Engine.Step();
			return AudioManager.instance;
		}

		static bool IsOn(string toggle)
		{
			return PointerInput.Find("HUD/SettingsScreen/" + toggle).GetComponent<Toggle>().isOn;
		}

		[Fact]
		public void SoundAndMusicSettingsSurviveARestart()
		{
			var audio = OpenSettings();
			Assert.True(IsOn("Sound") && IsOn("Music"));
			Assert.Equal(1f, AudioListener.volume);

			Assert.True(PointerInput.Click("HUD/SettingsScreen/Music"));
			Assert.True(PointerInput.Click("HUD/SettingsScreen/Sound"));
			Assert.False(audio.IsMusicEnabled());
			Assert.False(audio.IsSoundEnabled());
			Assert.Equal(0f, AudioListener.volume);

			// The next start of the app reads the settings back.
			Engine.Reset();
			Engine.dataPath = dataFolder;
			audio = OpenSettings();
			Assert.False(IsOn("Sound") || IsOn("Music"));
			Assert.False(audio.IsMusicEnabled());
			Assert.Equal(0f, AudioListener.volume);

			Assert.True(PointerInput.Click("HUD/SettingsScreen/Music"));
			Assert.True(PointerInput.Click("HUD/SettingsScreen/Sound"));
			Assert.False(PlayerPrefs.HasKey("Music"));
			Assert.False(PlayerPrefs.HasKey("sound_off"));
			Assert.Equal(1f, AudioListener.volume);
			NoExceptionsLogged();
		}
	}
}
