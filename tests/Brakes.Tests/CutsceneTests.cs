using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// The intro: from the start (scene 0 → game scene), StartGameIntro plays the cutscene's shots,
	// which launch the vehicle and start the run; once seen, a later intro can be skipped.
	public class CutsceneTests : EngineTest
	{
		int ended;
		int started;
		void OnEnded() { ended++; }
		void OnStarted() { started++; }

		public CutsceneTests()
		{
			// The events are static and outlive this instance, so they are removed again in
			// Dispose; otherwise later tests would add to these counts.
			Cutscene.onCutSceneEnded += OnEnded;
			GameManager.onGameStarted += OnStarted;
		}

		public override void Dispose()
		{
			Cutscene.onCutSceneEnded -= OnEnded;
			GameManager.onGameStarted -= OnStarted;
			base.Dispose();
		}

		// A tap on the screen: pressed in one frame, released in the next.
		static void Tap()
		{
			// No touches in the next frame ends the touch that began here.
			Input.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Began });
			Engine.Step();
			Input.SetTouches();
			Engine.Step();
		}

		static GameManager StartGameScene()
		{
			SceneManager.LoadScene(0);
			// Scene 0 moves on to the game scene by itself; wait until the game manager and its
			// vehicle both exist.
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null));
			Engine.Step();
			return GameManager.instance;
		}

		[Fact]
		public void TheIntroPlaysItsShotsAndStartsTheRun()
		{
			var gm = StartGameScene();
			var cutscene = Cutscene.instance;
			var vehicle = gm.playerVehicle;
			Assert.True(cutscene.frontendCamera.activeSelf);
			Assert.True(vehicle.attractMode);
			// The key isn't set yet, so this first intro can't be skipped.
			Assert.False(PlayerPrefs.HasKey("CutsceneSkippable"));

			gm.StartGameIntro();
			Assert.False(cutscene.frontendCamera.activeSelf);
			Assert.False(GameManager.gameStarted);

			// Each shot in turn: its set shown, its camera the active one, for its duration.
			foreach (var shot in cutscene.shots)
			{
				Assert.True(Engine.StepUntil(() => Cutscene.activeCameraXForm == shot.cameraXForm));
				Assert.True(shot.set.activeSelf);
				Assert.False(GameManager.gameStarted);
			}
			// The first shot's set went when the second came; the driver's shot rides in the car.
			Assert.False(cutscene.shots[0].set.activeSelf);
			Assert.Same(vehicle.transform.Find("Body/DriverPosition"), cutscene.shots[1].set.transform.parent);

			// The last shot launches the vehicle from its mark, and the end of the intro starts the run.
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			// xUnit compares to one decimal place here.
			Assert.Equal(gm.startPos.z, vehicle.transform.position.z, 1);
			Assert.Equal(cutscene.shots[2].movedStartVelocity, vehicle.rBody.velocity.magnitude, 1);
			Assert.False(vehicle.attractMode);
			Assert.False(cutscene.shots[2].set.activeSelf);
			Assert.Equal(1, PlayerPrefs.GetInt("CutsceneSkippable"));
			// Taps in the run (steering) don't end the intro again.
			Tap();
			Tap();
			Engine.Steps(120);
			Assert.Equal(1, ended);
			Assert.Equal(1, started);
			NoExceptionsLogged();
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ASeenIntroIsSkippedAndTheRunStartsAtOnce(bool gamepad)
		{
			// Set before the scene loads, as a player who already saw the intro would have it.
			PlayerPrefs.SetInt("CutsceneSkippable", 1); // seen on an earlier run
			var gm = StartGameScene();
			var cutscene = Cutscene.instance;
			gm.StartGameIntro();
			// A few frames in, so the first shot is showing when the skip comes.
			Engine.Steps(5);
			Assert.True(cutscene.shots[0].set.activeSelf);
			Assert.False(GameManager.gameStarted);

			if (gamepad)
			{
				Input.TapKey(KeyCode.JoystickButton0); // ACTION
				Engine.Step();
			}
			else
				Tap();
			// The skip starts the run in the same frame as the input.
			Assert.True(GameManager.gameStarted);
			Assert.All(cutscene.shots, shot => Assert.False(shot.set.activeSelf));

			// The intro is over: later taps and the rest of the shots' time start nothing again, and
			// the last shot doesn't launch the running vehicle a second time.
			var vehicle = gm.playerVehicle;
			// Moved 100 ahead of the mark: a later launch from the mark would bring z back near
			// startPos.z.
			vehicle.MoveVehicle(gm.startPos + Vector3.forward * 100f, Quaternion.identity);
			Tap();
			Tap();
			Engine.Steps(300);
			Assert.Equal(gm.startPos.z + 100f, vehicle.transform.position.z, 1);
			Assert.Equal(1, ended);
			Assert.Equal(1, started);
			Assert.All(cutscene.shots, shot => Assert.False(shot.set.activeSelf));
			NoExceptionsLogged();
		}
	}
}
