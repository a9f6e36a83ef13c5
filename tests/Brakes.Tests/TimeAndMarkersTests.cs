using GooglePlayGames;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// Time control and score markers, from the start (scene 0 → game scene).
	public class TimeAndMarkersTests : EngineTest
	{
		/// <summary>
		/// The Play Games test state is reset at both ends, so a sign-in never carries between
		/// tests.
		/// </summary>
		public TimeAndMarkersTests() { PlayGamesPlatform.ResetTestState(); }

		public override void Dispose()
		{
			PlayGamesPlatform.ResetTestState();
			base.Dispose();
		}

		static GameManager StartRun()
		{
			SceneManager.LoadScene(0);
			// All four singletons must exist, then one more step, before the intro can start.
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance != null && WorldBuilder.instance != null));
			Engine.Step();
			GameManager.instance.StartGameIntro();
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			return GameManager.instance;
		}

		static void Drive(Rigidbody body, int frames)
		{
			for (int i = 0; i < frames; i++)
			{
				body.velocity = Vector3.forward * 25f;
				body.position += Vector3.forward * 2.5f;
				Engine.Step(0.1f);
			}
		}

		// Holds a HUD button down for a second of real time; returns the time scale reached.
		static float Hold(string path)
		{
			PointerEventData finger = PointerInput.Press(path);
			Assert.NotNull(finger);
			// Sixty default steps make the second of real time.
			Engine.Steps(60);
			float reached = Time.timeScale;
			PointerInput.Release(finger);
			// One step after release lets the time scale go back.
			Engine.Step();
			return reached;
		}

		[Fact]
		public void PauseSlowFastAndScreenshotModeChangeTheTimeScaleAndRestoreIt()
		{
			GameManager gm = StartRun();
			HUDManager hud = HUDManager.instance;
			TimeScaleController tsc = TimeScaleController.instance;
			Assert.NotNull(tsc);
			Vehicle vehicle = gm.playerVehicle;
			Drive(vehicle.rBody, 10);
			Assert.Equal(1f, Time.timeScale);

			// The phone goes to the background mid-run: paused, time stops; the pause screen's Resume goes on.
			Engine.ApplicationPause(true);
			Assert.True(gm.paused && tsc.isPaused());
			Assert.Equal(HUDManager.Screen.Pause, hud.GetCurrentScreen());
			Engine.Steps(10);
			Assert.Equal(0f, Time.timeScale);
			Assert.True(PointerInput.Click("HUD/PauseScreen/Resume"));
			Assert.False(gm.paused || tsc.isPaused());
			Assert.Equal(HUDManager.Screen.Game, hud.GetCurrentScreen());
			Assert.Equal(1f, Time.timeScale);
			// The back key pauses and resumes as well.
			Input.TapKey(KeyCode.Escape);
			Engine.Step();
			Assert.Equal(HUDManager.Screen.Pause, hud.GetCurrentScreen());
			Input.TapKey(KeyCode.Escape);
			Engine.Step();
			Assert.False(gm.paused || tsc.isPaused());
			Assert.Equal(1f, Time.timeScale);

			// A crash: the crash screen, a moment of slow motion, then full speed again.
			Drive(vehicle.rBody, 10);
			var road = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("Road").GetComponent<Collider>();
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road);
			Assert.Equal(HUDManager.Screen.Crashed, hud.GetCurrentScreen());
			Engine.Steps(30);
			// Thirty frames after the crash, time runs at the least scale, to two decimals.
			Assert.Equal(tsc.minScale, Time.timeScale, 2);
			Assert.True(Engine.StepUntil(() => !tsc.timescaling, 300));
			Assert.Equal(1f, Time.timeScale);

			// The crash screen's arrows: held, slow goes down to the least scale and fast up to the most.
			float slow = Hold("HUD/CrashScreen/SlowButton");
			Assert.InRange(slow, tsc.minScale - 0.04f, tsc.minScale);
			Assert.Equal(1f, Time.timeScale);
			float fast = Hold("HUD/CrashScreen/FastButton");
			Assert.InRange(fast, tsc.maxScale - 0.01f, tsc.maxScale + 0.04f);
			Assert.Equal(1f, Time.timeScale);

			// Screenshot mode stops time; its slow arrow lets it creep up to the least scale while held.
			Assert.True(PointerInput.Click("HUD/CrashScreen/Screenshot"));
			Assert.True(gm.screenshotMode);
			Assert.Equal(HUDManager.Screen.Screenshot, hud.GetCurrentScreen());
			Engine.Steps(5);
			Assert.Equal(0f, Time.timeScale);
			slow = Hold("HUD/ScreenshotScreen/SlowButton");
			// From a stopped time, holding slow lets the scale rise toward the least one;
			// released, time stops again.
			Assert.InRange(slow, tsc.minScale, tsc.minScale + 0.04f);
			Assert.Equal(0f, Time.timeScale);

			// Its Back button leaves screenshot mode: the crash screen and full speed again.
			Assert.True(PointerInput.Click("HUD/ScreenshotScreen/Back"));
			Assert.False(gm.screenshotMode);
			Assert.Equal(HUDManager.Screen.Crashed, hud.GetCurrentScreen());
			Engine.Steps(5);
			Assert.Equal(1f, Time.timeScale);
			NoExceptionsLogged();
		}

		[Fact]
		public void ASignedInRunsBestIsReportedAndMarkedOnTheNextRunAtItsDistance()
		{
			// The player is signed in and drives 400 m: at its end the best goes to the leaderboard.
			PlayGamesPlatform.LetTestUserSignIn("Tester");
			GameManager gm = StartRun();
			GameData.SetPresentCollected();
			// 160 frames of 2.5 m make 400 m; the range up to 410 allows for the distance added by
			// the crash.
			DriveAndCrash(160);
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.GameOver));
			float best = GameData.GetTravelledDistanceMax();
			Assert.InRange(best, 400f, 410f);

			// The next run: the best's marker stands that far from the start line.
			Assert.True(PointerInput.Click("HUD/GameOverScreen/RestartButton"));
			// The old GameManager may still read as started; the wait is for a new one.
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted && GameManager.instance != gm));
			gm = GameManager.instance;
			Assert.NotNull(ScoreMarkerManager.instance);
			float z = gm.startPos.z + best;
			// It is placed as the road ahead is laid, before the vehicle gets there.
			Rigidbody body = gm.playerVehicle.rBody;
			ScoreMarker marker = Object.FindObjectOfType<ScoreMarker>();
			// One frame at a time, up to 160 frames (the whole 400 m), until the marker appears.
			for (int i = 0; i < 160 && marker == null; i++)
			{
				Drive(body, 1);
				marker = Object.FindObjectOfType<ScoreMarker>();
			}
			Assert.NotNull(marker);
			// The marker appeared before the vehicle reached its distance.
			Assert.True(body.position.z < z);
			Assert.Single(Object.FindObjectsOfType<ScoreMarker>());

			WorldSection section = marker.transform.parent.GetComponent<WorldSection>();
			Assert.NotNull(section);
			Assert.InRange(z, section.startPoint.position.z, section.endPoint.position.z);
			Assert.Equal(z, marker.transform.position.z, 2);
			// The marker shows the signed-in player's name.
			Assert.Equal("Tester", marker.transform.Find("Canvas/UserMarker/Text").GetComponent<UnityEngine.UI.Text>().text);

			// Driving on past it: the section is torn down and the marker with it.
			Assert.True(Engine.StepUntil(() => { Drive(body, 1); return marker == null; }, 200));
			Assert.False(section.generated);
			NoExceptionsLogged();
		}
	}
}
