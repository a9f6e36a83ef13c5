using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The sound and music settings of the game scene's AudioManager, switched on the settings screen and kept
	// in PlayerPrefs across starts.
	public class AudioSettingsTests : EngineTest
	{
		// From the start to the start screen's Settings button.
		static AudioManager OpenSettings()
		{
			// Loads without resetting the engine, so PlayerPrefs saved in the data folder are
			// read.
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

		// A button press and a coin picked up play their sounds through the AudioManager's pool of sources.
		[Fact]
		public void AButtonPressAndACoinPickedUpPlayTheirSounds()
		{
			var vehicle = ShowRun();
			Assert.True(PointerInput.Click("HUD/StartScreen/Missions"));
			Engine.Step();
			Assert.True(PointerInput.Click("HUD/Missions/Back"));
			GameManager.instance.StartGameIntro();
			var coin = Object.FindObjectsOfType<CoinPickup>().First(c => c.gameObject.activeInHierarchy);
			// Sends the trigger message by hand with the vehicle's body collider, as a pickup
			// would receive it.
			coin.SendMessage("OnTriggerEnter", vehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>());
			var played = AudioSourcePool.instance.sources.SelectMany(s => s.source.calls).ToList();
			Assert.Contains("Play UI_Button_Back", played);
			Assert.Contains("Play CoinPickup", played);

			// A crash sound attached to a wreck that is then destroyed: the pool keeps a source in each slot.
			var wreck = new GameObject("Wreck");
			AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.Crash, true, true, wreck.transform);
			Assert.NotNull(wreck.GetComponentInChildren<AudioSource>());
			Object.Destroy(wreck);
			Engine.Step();
			// The source died with the wreck; the pool must have put a new one in its slot.
			Assert.All(AudioSourcePool.instance.sources, s => Assert.True(s.source != null));
			NoExceptionsLogged();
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
			// Reset clears the data path, so it is set back to the same folder before starting, or
			// the saved settings would not be found.
			Engine.dataPath = dataFolder;
			audio = OpenSettings();
			Assert.False(IsOn("Sound") || IsOn("Music"));
			Assert.False(audio.IsMusicEnabled());
			Assert.Equal(0f, AudioListener.volume);

			Assert.True(PointerInput.Click("HUD/SettingsScreen/Music"));
			Assert.True(PointerInput.Click("HUD/SettingsScreen/Sound"));
			// On is the absence of these keys; switching back deletes them rather than storing a
			// value.
			Assert.False(PlayerPrefs.HasKey("Music"));
			Assert.False(PlayerPrefs.HasKey("sound_off"));
			Assert.Equal(1f, AudioListener.volume);
			NoExceptionsLogged();
		}
	}
}
