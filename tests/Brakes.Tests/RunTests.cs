/*
 * Plays runs of the game scene from scene 0, with the test moving the vehicle's body and the
 * thrown driver and sending the contacts the engine would. StartGameScene waits until the managers
 * exist, and Drive steps the body forward at a set speed. Each test then checks one outcome: a
 * crash and the thrown distance, a tree hit counted once, a flip counted for the stats and a
 * mission, a drop over the edge ending in an explosion, or the respawn point keeping up with the
 * car.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// A run and the respawn point, from the start (scene 0 → game scene). The engine's part is
	// played by hand: it moves the vehicle's body and the thrown driver, and sends the ground contact.
	public class RunTests : EngineTest
	{
		static GameManager StartGameScene()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && WorldBuilder.instance != null));
			Engine.Step();
			return GameManager.instance;
		}

		static void Drive(Rigidbody body, float metres, float speed = 25f)
		{
			// Each 0.1 s step moves speed × 0.1 m with that velocity set. At 25 m/s that is 2.5 m
			// per step, so 300 m takes 120 steps; the last step may pass metres by less than one
			// step.
			float step = speed * 0.1f;
			for (float done = 0f; done < metres; done += step)
			{
				body.velocity = Vector3.forward * speed;
				body.position += Vector3.forward * step;
				Engine.Step(0.1f);
			}
		}

		[Fact]
		public void TheVehicleIsPlacedStartedCrashesAndTheRunEndsWithItsDistance()
		{
			var gm = StartGameScene();
			var vehicle = gm.playerVehicle;
			Assert.Equal(gm.spawnPos.z, vehicle.transform.position.z, 2);
			Assert.NotNull(vehicle.myDriver);
			Assert.True(GameManager.introMode);
			Assert.False(GameManager.gameStarted);

			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			Assert.False(GameManager.introMode);
			Assert.Equal(Cutscene.instance.shots[2].movedStartVelocity, vehicle.rBody.velocity.magnitude, 1); // launched by the intro's last shot

			var body = vehicle.rBody;
			Drive(body, 300f);
			float z = body.position.z;
			// Travelled distance is measured from startPos and must match to the nearest metre.
			Assert.Equal(z - gm.startPos.z, GameData.travelledDistance, 0);
			var last = default(WorldSection);
			WorldBuilder.instance.ForEachActiveSection(s => last = s);
			// The world must already be built at least distanceAhead beyond the car.
			Assert.True(last.endPoint.position.z >= z + WorldBuilder.instance.distanceAhead);

			// Head first into the road: the contact the engine sends to the vehicle's crash trigger.
			var road = WorldBuilder.instance.GetSectionAtWorldZ(z).transform.Find("Road").gameObject;
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road.GetComponent<Collider>());
			Assert.True(vehicle.crashed);
			// Right after the crash the run isn't over; game over follows once the driver is
			// stopped.
			Assert.False(GameManager.gameOver);

			// The driver flies 20 m on and 5 m up, then lies still.
			var pelvis = vehicle.myDriver.pelvis;
			Vector3 from = pelvis.position;
			// Ten steps 2 m forward along a sine arc that peaks at 5 m when i = 5, so the throw
			// covers 20 m and reaches 5 m high. The asserts allow 19–22 m and 4–6 m.
			for (int i = 1; i <= 10; i++)
			{
				pelvis.velocity = new Vector3(0f, 5f, 20f);
				pelvis.position = from + new Vector3(0f, 5f * Mathf.Sin(i * Mathf.PI / 10f), 2f * i);
				Engine.Step(0.1f);
			}
			pelvis.velocity = Vector3.zero;
			Assert.True(Engine.StepUntil(() => GameManager.gameOver, 120, 0.1f));

			// Once the run is over, the travelled distance is taken from the driver's pelvis, not
			// the car.
			Assert.Equal(pelvis.position.z - gm.startPos.z, GameData.travelledDistance, 0);
			Assert.InRange(GameData.thrownDistance, 19f, 22f);
			Assert.InRange(GameData.thrownHeight, 4f, 6f);
			NoExceptionsLogged();
		}

		[Fact]
		public void ATreeTheVehicleTouchesIsCountedOnceAndAddedToTheTotalsAtTheEnd()
		{
			StartGameScene();
			GameData.SetPresentCollected(); // no present due: the run ends on the game-over screen
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			// Down the road until a section has a tree.
			System.Func<MessageTrigger> anyTree = () => Object.FindObjectsOfType<MessageTrigger>().FirstOrDefault(t => t.message == "HitTree" && t.gameObject.activeInHierarchy);
			// Up to 20 drives of 100 m, stopping once an active tree trigger exists.
			for (int i = 0; i < 20 && anyTree() == null; i++)
				Drive(GameManager.instance.playerVehicle.rBody, 100f);
			var tree = anyTree();
			var body = GameManager.instance.playerVehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>();

			// The engine's contacts with the tree's hit zone: twice at once counts once.
			tree.SendMessage("OnTriggerEnter", body);
			tree.SendMessage("OnTriggerEnter", body);
			Assert.Equal(1, GameData.treesHit);
			Engine.Steps(60);
			tree.SendMessage("OnTriggerEnter", body);
			Assert.Equal(2, GameData.treesHit);

			DriveAndCrash(10);
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			// The run's count reaches the totals only after the end button is pressed.
			Assert.True(Engine.StepUntil(() => GameData.GetTreesHitTotal() == 2, 120, 0.1f));
		}

		[Fact]
		public void ACarTurnedAcrossTheRoadFlipsAndTheFlipCountsForTheStatsAndTheMission()
		{
			StartGameScene();
			GameData.SetPresentCollected();
			UnityEngine.Random.InitState(1);
			Assert.True(PointerInput.Click("HUD/StartScreen/Missions")); // "Flip out" is among the missions handed out
			Assert.True(PointerInput.Click("HUD/Missions/Back"));
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			var vehicle = GameManager.instance.playerVehicle;
			foreach (var wheel in vehicle.wheels)
				wheel.GetComponent<WheelCollider>().isGrounded = true;
			Drive(vehicle.rBody, 50f);
			Assert.False(vehicle.crashed);

			// Steered hard, the car has turned 30° across the road on its wheels: it rolls over.
			vehicle.rBody.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
			Engine.Step(0.1f);
			Assert.True(vehicle.flipped && vehicle.crashed);
			Assert.Equal(1, GameData.carFlips);
			vehicle.myDriver.pelvis.velocity = Vector3.zero;
			Assert.True(Engine.StepUntil(() => GameManager.gameOver, 120, 0.1f));
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			Assert.True(Engine.StepUntil(() => GameData.GetCarFlipsTotal() == 1, 120, 0.1f));
			Assert.True(PointerInput.Click("HUD/GameOverScreen/MenuButton"));
			Assert.True(Engine.StepUntil(() => HUDManager.instance != null && HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.Start));
			Assert.True(PointerInput.Click("HUD/StartScreen/Missions"));
			Engine.Step();
			var flipOut = GameObject.Find("HUD/Missions/Scrollview/Viewport/Content").GetComponentsInChildren<MissionStub>().Single(m => m.id_ == "car_flips");
			// After the one flip, the car_flips mission must show 20%.
			Assert.Equal("20%", flipOut.transform.Find("Progress/Text").GetComponent<UnityEngine.UI.Text>().text);
		}

		[Fact]
		public void ACarDrivenOffTheRoadGoesOverTheEdgeAndExplodes()
		{
			var vehicle = StartGameScene().playerVehicle;
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			Drive(vehicle.rBody, 100f);

			// Steered off the right edge, it drops beside the road into the edge's zone: the engine's contact.
			vehicle.rBody.position += new Vector3(12f, -3f, 0f);
			var edge = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("CliffRight").GetComponent<Collider>();
			Assert.True(edge.bounds.Contains(vehicle.rBody.position));
			edge.SendMessage("OnTriggerEnter", vehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>());
			Assert.True(vehicle.cliffed);
			Assert.Equal(HUDManager.Screen.Crashed, HUDManager.instance.GetCurrentScreen());
			var explosion = vehicle.transform.Find("Body/FX/Explosion").gameObject;
			Assert.False(explosion.activeSelf);
			// Enough 0.1 s steps to pass cliffedTimeDisable, plus two; until then the explosion
			// stays inactive.
			Engine.Steps((int)(vehicle.cliffedTimeDisable / 0.1f) + 2, 0.1f);
			Assert.True(explosion.activeSelf);
			NoExceptionsLogged();
		}

		[Fact]
		public void TheRespawnPointFollowsTheVehicle()
		{
			var gm = StartGameScene();
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));

			var body = gm.playerVehicle.rBody;
			Drive(body, 150f);
			// The respawn point is never ahead of the car. After 300 m more, it must have moved on
			// and be the furthest respawn point not past the car.
			float first = RespawnPoint.GetLastPosition().z;
			Assert.True(first <= body.position.z);
			Drive(body, 300f);
			float later = RespawnPoint.GetLastPosition().z;
			Assert.True(later > first && later <= body.position.z);
			var points = Object.FindObjectsOfType<RespawnPoint>().Select(p => p.transform.position.z).Where(p => p <= body.position.z);
			Assert.Equal(points.Max(), later);
		}
	}
}
