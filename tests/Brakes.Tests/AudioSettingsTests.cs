using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// J5: the sound and music settings of the game scene's AudioManager, kept in PlayerPrefs across starts.
	public class AudioSettingsTests : EngineTest
	{
		static AudioManager StartGame()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1 && AudioManager.instance != null));
			Engine.Step();
			return AudioManager.instance;
		}

		[Fact]
		public void SoundAndMusicSettingsSurviveARestart()
		{
			var audio = StartGame();
			Assert.True(audio.IsSoundEnabled());
			Assert.True(audio.IsMusicEnabled());
			Assert.Equal(1f, AudioListener.volume);

			Assert.False(audio.ToggleMusic());
			audio.EnableSound(false);
			Assert.Equal(0f, AudioListener.volume);

			// The next start of the app reads the settings back.
			Engine.Reset();
			Engine.dataPath = dataFolder;
			audio = StartGame();
			Assert.False(audio.IsMusicEnabled());
			Assert.False(audio.IsSoundEnabled());
			Assert.Equal(0f, AudioListener.volume);

			Assert.True(audio.ToggleMusic());
			audio.EnableSound(true);
			Assert.False(PlayerPrefs.HasKey("Music"));
			Assert.False(PlayerPrefs.HasKey("sound_off"));
			Assert.Equal(1f, AudioListener.volume);
			NoExceptionsLogged();
		}
	}
}
