using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// Pick-ups on the generated road, the missile power-up and the throwing hazard, in the game scene from
	// the start. The engine's part is played by hand: contacts are sent, the vehicle is moved.
	public class PickupTests : EngineTest
	{
		public override void Dispose()
		{
			GameServer.Stop();
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			CloudSettings.Refresh();
			GameData.travelledDistance = 0f;
			base.Dispose();
		}

		// The game scene from the start: scene 1 holds the run's singletons and the road with its pick-ups.
		static Vehicle ShowRun()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
			Engine.Steps(2);
			Cutscene.instance.gameObject.SetActive(false); // a run without the intro (CutsceneTests plays it)
			return GameManager.instance.playerVehicle;
		}

		static GameObject[] OnRoad()
		{
			return Array.ConvertAll(Array.FindAll(PickupPool.instance.GetComponentsInChildren<Pickup>(), p => p.gameObject.activeSelf), p => p.gameObject);
		}

		static GameObject SpawnAt(Vector3 position, PickupManager.PickupType allowed)
		{
			var spot = new GameObject("Spot").transform;
			spot.position = position;
			PickupManager.RequestSpawn(spot, true, allowed);
			return spot.GetChild(0).gameObject;
		}

		// The vehicle has gone on: what was on the road is back in the pool, the cooldowns are over and a
		// coin was the last spawn (a type never comes twice in a row).
		static void DriveOn()
		{
			foreach (var pickup in OnRoad())
				PickupPool.instance.ReleasePickup(pickup);
			GameData.travelledDistance += 10000f;
			PickupPool.instance.ReleasePickup(SpawnAt(Vector3.zero, PickupManager.PickupType.CoinPickup));
		}

		static Collider Body(Vehicle vehicle) { return vehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>(); }

		[Fact]
		public void J11_SectionsSpawnPickupsThatAreCollectedAndPooled()
		{
			var vehicle = ShowRun();
			// Each section after the first has a spawn: at most one power-up (the cooldown), the rest coins.
			var spawned = OnRoad();
			Assert.True(spawned.Length >= 2);
			Assert.True(Array.FindAll(spawned, p => p.GetComponent<CoinPickup>() == null).Length <= 1);

			// A coin, touched by the vehicle: one coin, then two with the coin doubler; back to the pool.
			GameManager.instance.StartGameIntro();
			int coins = GameData.coinsCollected;
			var coin = SpawnAt(vehicle.rBody.position + Vector3.forward * 10f, PickupManager.PickupType.CoinPickup);
			coin.SendMessage("OnTriggerEnter", Body(vehicle));
			Assert.Equal(coins + 1, GameData.coinsCollected);
			Assert.False(coin.activeSelf);
			Assert.Same(PickupPool.instance.transform, coin.transform.parent);
			GameData.ApplyNonConsumable(GameData.COIN_DOUBER_ID);
			Assert.True(GameData.HasCoinDoubler());
			var again = SpawnAt(vehicle.rBody.position + Vector3.forward * 10f, PickupManager.PickupType.CoinPickup);
			Assert.Same(coin, again); // the pooled coin comes out again
			again.SendMessage("OnTriggerEnter", Body(vehicle));
			Assert.Equal(coins + 3, GameData.coinsCollected);
			// The hamster ball (a crash effect the driver sets off) collects coins too.
			var ball = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/CrashEffects/HamsterBall"), vehicle.myDriver.pelvis.position, Quaternion.identity);
			Assert.False(ball.GetComponent<HamsterBall>().wasDriverGhost);
			SpawnAt(vehicle.rBody.position + Vector3.forward * 10f, PickupManager.PickupType.CoinPickup).SendMessage("OnTriggerEnter", ball.GetComponent<Collider>());
			Assert.Equal(coins + 5, GameData.coinsCollected);

			// A shield pick-up starts the shield.
			DriveOn();
			var shield = SpawnAt(vehicle.rBody.position + Vector3.forward * 10f, PickupManager.PickupType.ShieldPickup);
			Assert.Equal(PickupManager.PickupType.ShieldPickup, shield.GetComponent<Pickup>().type);
			shield.SendMessage("OnTriggerEnter", Body(vehicle));
			Assert.True(vehicle.abilityManager.IsAbilityActive(Vehicle.Ability.Shield));
			Assert.False(shield.activeSelf);

			// Left 25 m behind, a pick-up goes back to the pool.
			var behind = SpawnAt(vehicle.rBody.position - Vector3.forward * 30f, PickupManager.PickupType.CoinPickup);
			Engine.Step();
			Assert.False(behind.activeSelf);
			NoExceptionsLogged();
		}

		[Fact]
		public void J11_TheRollFollowsTheServersOddsAndTheCooldowns()
		{
			var vehicle = ShowRun();
			// The server lowers the power-up odds after the table is made.
			var served = Path.Combine(dataFolder, "server");
			Directory.CreateDirectory(served);
			File.WriteAllText(Path.Combine(served, "config.json"), "{\"settingsUri\": \"settings.json\"}");
			File.WriteAllText(Path.Combine(served, "settings.json"), "{\"powerups-chance-scaler\": 0.1}");
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, GameServer.Start(served));
			CloudSettings.Refresh();
			Assert.True(Engine.StepUntil(() => { System.Threading.Thread.Sleep(2); return CloudSettings.GetFloat("powerups-chance-scaler", 1f) == 0.1f; }, 5000));

			UnityEngine.Random.InitState(7);
			int coins = 0, powerups = 0;
			for (int i = 0; i < 300; i++)
			{
				GameData.travelledDistance += 10000f; // past every cooldown
				var pickup = SpawnAt(Vector3.forward * 1000f, (PickupManager.PickupType)(-1));
				if (pickup.GetComponent<CoinPickup>() != null) coins++; else powerups++;
				PickupPool.instance.ReleasePickup(pickup);
			}
			// Coins weigh 1, the power-ups 0.1 x 1.0 together: about one roll in eleven.
			Assert.InRange(powerups, 12, 45);

			// A power-up blocks the next ones until the vehicle has gone its distance.
			DriveOn();
			var first = SpawnAt(Vector3.forward * 1000f, PickupManager.PickupType.ArmorPickup);
			var next = SpawnAt(Vector3.forward * 1010f, PickupManager.PickupType.ArmorPickup | PickupManager.PickupType.CoinPickup);
			Assert.NotNull(first.GetComponent<Pickup>());
			Assert.NotNull(next.GetComponent<CoinPickup>());
			NoExceptionsLogged();
		}

		[Fact]
		public void J12_TheMissileLauncherFiresAndTheBlastBreaksAProp()
		{
			var vehicle = ShowRun();
			// Before the run: two purchased missile packs; one is equipped on the power-up screen.
			GameData.AddRocketsFromPurchases(2);
			var screen = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/UI/PowerupSelectScreen"));
			screen.SetActive(true);
			var missiles = screen.transform.Find("Panel/Items/Missiles");
			Assert.Equal("x2", missiles.Find("Icon/Count/Text").GetComponent<UnityEngine.UI.Text>().text);
			missiles.Find("Options/Use").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
			Assert.Equal("x1", missiles.Find("Icon/Count/Text").GetComponent<UnityEngine.UI.Text>().text);
			Assert.True(missiles.Find("Options/Equipped").gameObject.activeSelf);
			var launcher = vehicle.GetComponentInChildren<MissileLauncher>(true);
			Assert.False(launcher.transform.Find("Launcher_Base").gameObject.activeSelf);

			// The run starts: the stock is spent, the launcher comes up, the missile flies off after its delay.
			GameManager.instance.StartGameIntro();
			Assert.Equal(1, GameData.GetTotalRocketCount());
			Assert.True(vehicle.abilityManager.IsAbilityActive(Vehicle.Ability.Missiles));
			Assert.True(launcher.transform.Find("Launcher_Base").gameObject.activeSelf);
			// A crate by the road and a traffic car, in reach of the blast (the run starts at its start point).
			var spot = new GameObject("PropSpot").transform;
			spot.position = vehicle.rBody.position + new Vector3(3f, 0f, 5f);
			var crate = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/World/Props/Crate"), spot.position, Quaternion.identity, spot);
			var car = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/World/Traffic/TrafficCar"), spot.position + new Vector3(-6f, 0f, 2f), Quaternion.identity);
			Engine.Steps(30, 0.02f);
			// No ground below it (the stand-in's rays hit nothing): it blows up where it is.
			Assert.Contains(FXManager.instance.GetComponentsInChildren<Transform>(), t => t.name == "Explosion" && t.gameObject.activeSelf);
			Assert.False(crate.transform.Find("Intact").gameObject.activeSelf);
			Assert.True(crate.transform.Find("Broken").gameObject.activeSelf);
			Assert.All(crate.transform.Find("Broken").GetComponentsInChildren<Rigidbody>(), piece => Assert.False(piece.isKinematic));
			// A traffic car in reach blows up and is thrown.
			Assert.False(car.GetComponent<Rigidbody>().isKinematic);
			Assert.True(car.GetComponent<Rigidbody>().velocity.y > 0f);
			NoExceptionsLogged();
		}

		[Fact]
		public void J13_AThrowingPropThrowsAtTheVehicleAndItsProjectileHits()
		{
			var vehicle = ShowRun();
			GameManager.instance.StartGameIntro();
			// Past the start (throwers keep still before z -1800), one stands up the road.
			vehicle.MoveVehicle(new Vector3(0f, 0f, -1500f), Quaternion.identity);
			var thrower = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/Hazards/SnowballThrower"),
				new Vector3(6f, 0f, -1470f), Quaternion.Euler(0f, 180f, 0f));
			vehicle.rBody.velocity = new Vector3(0f, 0f, 20f);
			ThrowingHazardPropProjectile ball = null;
			Assert.True(Engine.StepUntil(() => (ball = thrower.GetComponentInChildren<ThrowingHazardPropProjectile>()) != null, 200, 0.02f));
			Vector3 toward = ball.GetComponent<Rigidbody>().velocity;
			Assert.True(toward.z < 0f && toward.x < 0f); // back along the road, at the vehicle

			// It hits a crate on its way: the crate breaks, the ball bursts and goes back to the pool.
			var crate = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/World/Props/Crate"));
			ball.SendMessage("OnTriggerEnter", crate.GetComponent<Collider>());
			Assert.False(crate.transform.Find("Intact").gameObject.activeSelf);
			Assert.False(ball.gameObject.activeSelf);

			// The next one hits the vehicle (no armour): it is pushed and the ball bursts.
			Assert.True(Engine.StepUntil(() => ball.gameObject.activeSelf, 200, 0.02f));
			Vector3 before = vehicle.rBody.velocity;
			ball.SendMessage("OnTriggerEnter", Body(vehicle));
			Assert.True(vehicle.rBody.velocity.z < before.z - 1f);
			Assert.False(ball.gameObject.activeSelf);
			Assert.Contains(FXManager.instance.GetComponentsInChildren<Transform>(), t => t.name == "SnowballBurst" && t.gameObject.activeSelf);
			NoExceptionsLogged();
		}
	}
}
