using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// J9 a run and J10 the respawn point, from the start (scene 0 → game scene). The engine's part is
	// played by hand: it moves the vehicle's body and the thrown driver, and sends the ground contact.
	public class RunJobTests : EngineTest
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
			float step = speed * 0.1f;
			for (float done = 0f; done < metres; done += step)
			{
				body.velocity = Vector3.forward * speed;
				body.position += Vector3.forward * step;
				Engine.Step(0.1f);
			}
		}

		[Fact]
		public void J9_TheVehicleIsPlacedStartedCrashesAndTheRunEndsWithItsDistance()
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
			Assert.Equal(vehicle.startVelocity, vehicle.rBody.velocity.magnitude, 1);

			var body = vehicle.rBody;
			Drive(body, 300f);
			float z = body.position.z;
			Assert.Equal(z - gm.startPos.z, GameData.travelledDistance, 0);
			var last = default(WorldSection);
			WorldBuilder.instance.ForEachActiveSection(s => last = s);
			Assert.True(last.endPoint.position.z >= z + WorldBuilder.instance.distanceAhead);

			// Head first into the road: the contact the engine sends to the vehicle's crash trigger.
			var road = WorldBuilder.instance.GetSectionAtWorldZ(z).transform.Find("Road").gameObject;
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road.GetComponent<Collider>());
			Assert.True(vehicle.crashed);
			Assert.False(GameManager.gameOver);

			// The driver flies 20 m on and 5 m up, then lies still.
			var pelvis = vehicle.myDriver.pelvis;
			Vector3 from = pelvis.position;
			for (int i = 1; i <= 10; i++)
			{
				pelvis.velocity = new Vector3(0f, 5f, 20f);
				pelvis.position = from + new Vector3(0f, 5f * Mathf.Sin(i * Mathf.PI / 10f), 2f * i);
				Engine.Step(0.1f);
			}
			pelvis.velocity = Vector3.zero;
			Assert.True(Engine.StepUntil(() => GameManager.gameOver, 120, 0.1f));

			Assert.Equal(pelvis.position.z - gm.startPos.z, GameData.travelledDistance, 0);
			Assert.InRange(GameData.thrownDistance, 19f, 22f);
			Assert.InRange(GameData.thrownHeight, 4f, 6f);
			NoExceptionsLogged();
		}

		[Fact]
		public void J9_ATreeTheVehicleTouchesIsCountedOnceAndAddedToTheTotalsAtTheEnd()
		{
			StartGameScene();
			GameData.SetPresentCollected(); // no present due: the run ends on the game-over screen
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			// Down the road until a section has a tree.
			System.Func<MessageTrigger> anyTree = () => Object.FindObjectsOfType<MessageTrigger>().FirstOrDefault(t => t.message == "HitTree" && t.gameObject.activeInHierarchy);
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
			Assert.True(Engine.StepUntil(() => GameData.GetTreesHitTotal() == 2, 120, 0.1f));
		}

		[Fact]
		public void J10_TheRespawnPointFollowsTheVehicle()
		{
			var gm = StartGameScene();
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));

			var body = gm.playerVehicle.rBody;
			Drive(body, 150f);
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
