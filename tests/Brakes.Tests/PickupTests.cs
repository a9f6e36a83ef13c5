using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Brakes.Tests
{
	// Pick-ups on the generated road, the missile power-up, the throwing hazard and the crows, in the game scene from
	// the start. The engine's part is played by hand: contacts are sent, the vehicle is moved.
	public class PickupTests : EngineTest
	{
		/// <summary>
		/// GameData.travelledDistance and the cloud settings are static, so each test's changes are
		/// undone here.
		/// </summary>
		public override void Dispose()
		{
			GameServer.Stop();
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			CloudSettings.Refresh();
			GameData.travelledDistance = 0f;
			base.Dispose();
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
			// The spawned pick-up is parented under the spot, so child 0 is it; this throws if
			// nothing spawned.
			return spot.GetChild(0).gameObject;
		}

		// The vehicle has gone on: what was on the road is back in the pool, the cooldowns are over and a
		// coin was the last spawn (a type never comes twice in a row).
		static void DriveOn()
		{
			foreach (var pickup in OnRoad())
				PickupPool.instance.ReleasePickup(pickup);
			GameData.travelledDistance += 10000f;
			// Spawning and releasing a coin makes coin the last type, so the next roll may give a
			// power-up.
			PickupPool.instance.ReleasePickup(SpawnAt(Vector3.zero, PickupManager.PickupType.CoinPickup));
		}

		static Collider Body(Vehicle vehicle) { return vehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>(); }

		[Fact]
		public void SectionsSpawnPickupsThatAreCollectedAndPooled()
		{
			var vehicle = ShowRun();
			Assert.Empty(WorldBuilder.instance.GetComponentsInChildren<ThrowingHazardProp>(true)); // the forest has no throwers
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
			// With the doubler the next coin counts two: 1 + 2 makes coins + 3.
			GameData.ApplyNonConsumable(GameData.COIN_DOUBER_ID);
			Assert.True(GameData.HasCoinDoubler());
			var again = SpawnAt(vehicle.rBody.position + Vector3.forward * 10f, PickupManager.PickupType.CoinPickup);
			Assert.Same(coin, again); // the pooled coin comes out again
			again.SendMessage("OnTriggerEnter", Body(vehicle));
			Assert.Equal(coins + 3, GameData.coinsCollected);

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
		public void TheRollFollowsTheServersOddsAndTheCooldowns()
		{
			var vehicle = ShowRun();
			// The server lowers the power-up odds and distances after the table is made.
			var served = Path.Combine(dataFolder, "server");
			Directory.CreateDirectory(served);
			File.WriteAllText(Path.Combine(served, "config.json"), "{\"settingsUri\": \"settings.json\"}");
			File.WriteAllText(Path.Combine(served, "settings.json"), "{\"powerups-chance-scaler\": 0.1, \"powerups-distance-scaler\": 0.01}");
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, GameServer.Start(served));
			CloudSettings.Refresh();
			// Polls with a 2 ms real sleep each step, up to 5000 steps, until the served value
			// replaces the default of 1.
			Assert.True(Engine.StepUntil(() => { System.Threading.Thread.Sleep(2); return CloudSettings.GetFloat("powerups-chance-scaler", 1f) == 0.1f; }, 5000));

			UnityEngine.Random.InitState(7);
			int coins = 0, powerups = 0;
			for (int i = 0; i < 300; i++)
			{
				GameData.travelledDistance += 10000f; // past every cooldown
				// -1 has every bit set, so every pick-up type is allowed in the roll.
				var pickup = SpawnAt(Vector3.forward * 1000f, (PickupManager.PickupType)(-1));
				if (pickup.GetComponent<CoinPickup>() != null) coins++; else powerups++;
				PickupPool.instance.ReleasePickup(pickup);
			}
			// Coins weigh 1, the power-ups 0.1 x 1.0 together: about one roll in eleven.
			Assert.InRange(powerups, 12, 45);

			// A power-up blocks the next ones until the vehicle has gone its distance.
			DriveOn();
			var first = SpawnAt(Vector3.forward * 1000f, PickupManager.PickupType.ArmorPickup);
			// Armour is blocked by the first one, so of Armor|Coin only the coin can spawn.
			var next = SpawnAt(Vector3.forward * 1010f, PickupManager.PickupType.ArmorPickup | PickupManager.PickupType.CoinPickup);
			Assert.NotNull(first.GetComponent<Pickup>());
			Assert.NotNull(next.GetComponent<CoinPickup>());
			// Armour alone allowed while one is on the road: nothing spawns.
			var spot = new GameObject("Spot").transform;
			PickupManager.RequestSpawn(spot, true, PickupManager.PickupType.ArmorPickup);
			Assert.Equal(0, spot.childCount);
			// The served distances hold (armour's 500 m x 0.01): 10 m on, a shield may come.
			GameData.travelledDistance += 10f;
			Assert.Equal(PickupManager.PickupType.ShieldPickup, SpawnAt(Vector3.forward * 1020f, PickupManager.PickupType.ShieldPickup).GetComponent<Pickup>().type);
			NoExceptionsLogged();
		}

		[Fact]
		public void ACostumesCrashEffectFiresOnTheCrashAndItsBallCollectsCoins()
		{
			// A save game with Phil's hamster-ball costume owned and worn (CustomizationTests equips it on its screen).
			GameData.Load();
			// The costume is saved before the run is shown so the run starts wearing it.
			GameData.SetCostumeUnlocked(10);
			GameData.SetCostume(0, 10);
			Assert.True(GameData.Save(true));
			var vehicle = ShowRun();
			Assert.Equal(CrashEffect.Effect.HamsterBall, GameManager.instance.currentCrashEffect);
			Assert.True(UnityEngine.EventSystems.PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.Null(UnityEngine.Object.FindObjectOfType<HamsterBall>());

			// The crash throws the driver and sets the effect off once: the ball rolls on with the driver in it.
			vehicle.rBody.velocity = new Vector3(0f, 0f, 24f);
			Engine.Steps(2, 0.02f);
			var road = new GameObject("Road") { layer = LayerMask.NameToLayer("Ground") }.AddComponent<BoxCollider>();
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road);
			Assert.True(vehicle.crashed);
			var ball = UnityEngine.Object.FindObjectOfType<HamsterBall>();
			// The effect is reset to None when it fires, so a second crash would not fire it
			// again.
			Assert.Equal(CrashEffect.Effect.None, GameManager.instance.currentCrashEffect);
			var driver = vehicle.myDriver.mainBody;
			Assert.Equal(driver.velocity, ball.GetComponent<Rigidbody>().velocity);
			// The ball is moved 12 m off, and one step puts it back on the driver.
			ball.GetComponent<Rigidbody>().position = driver.position + new Vector3(0f, 1f, 12f);
			Engine.Step(0.02f);
			Assert.Equal(ball.GetComponent<Rigidbody>().position, driver.position);

			// On its way it collects a coin for the player.
			int coins = GameData.coinsCollected;
			SpawnAt(driver.position + Vector3.forward * 5f, PickupManager.PickupType.CoinPickup).SendMessage("OnTriggerEnter", ball.GetComponent<Collider>());
			Assert.Equal(coins + GameData.GetCoinValue(), GameData.coinsCollected);
			Assert.Single(UnityEngine.Object.FindObjectsOfType<HamsterBall>());
			NoExceptionsLogged();
		}

		// A save game with Anita wearing her Christmas costume: from the crash her trail is thrown after her (the
		// stand-in's rays find no ground, so each piece is dropped on landing), until she comes to rest.
		[Fact]
		public void ACostumesObjectTrailFollowsTheThrownDriverUntilSheRests()
		{
			GameData.Load();
			GameData.SetCostumeUnlocked(7);
			GameData.SetDriver(1);
			GameData.SetCostume(1, 7);
			Assert.True(GameData.Save(true));
			var vehicle = ShowRun();
			Assert.True(UnityEngine.EventSystems.PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			var trail = ObjectTrail.instance;
			// Ten 0.1 s steps are a second of driving with no clip playing yet.
			Engine.Steps(10, 0.1f);
			Assert.Null(trail.GetComponent<AudioSource>().clip);

			var road = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("Road").GetComponent<Collider>();
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road);
			var pelvis = vehicle.myDriver.pelvis;
			pelvis.velocity = new Vector3(0f, 2f, 20f);
			Engine.Steps(10, 0.1f);
			Assert.Equal("SleighBells", trail.GetComponent<AudioSource>().clip.name);
			Assert.NotEmpty(trail.GetComponentsInChildren<ObjectTrailObject>(true));

			pelvis.velocity = Vector3.zero;
			// Allows at most 120 steps of 0.1 s (12 s) for her to come to rest.
			Assert.True(Engine.StepUntil(() => GameManager.gameOver, 120, 0.1f));
			Assert.False(trail.gameObject.activeSelf);
			NoExceptionsLogged();
		}

		[Fact]
		public void TheMissileLauncherFiresAndTheBlastBreaksAProp()
		{
			ReturningPlayer();
			var vehicle = ShowRun();
			// Beside Play, a returning player has nothing equipped: Empty and Add.
			const string Row = "HUD/StartScreen/ButtonRow/Start/";
			Func<string, bool> shown = name => GameObject.Find(Row + name) != null;
			Assert.True(shown("Empty") && shown("Add") && !shown("Missiles") && !shown("Armor"));
			// Two purchased missile packs and armour; Empty opens the power-up screen, where both are equipped.
			GameData.AddRocketsFromPurchases(2);
			GameData.AddArmorFromPurchases(1);
			Assert.True(PointerInput.Click(Row + "Empty"));
			var missiles = GameObject.Find("HUD/PowerupSelectScreen/Panel/Items/Missiles").transform;
			Assert.Equal("x2", missiles.Find("Icon/Count/Text").GetComponent<UnityEngine.UI.Text>().text);
			missiles.Find("Options/Use").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
			GameObject.Find("HUD/PowerupSelectScreen/Panel/Items/Armor/Options/Use").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
			// Equipping shows the count drop from x2 to x1 on screen; the stock itself is only
			// spent on Play.
			Assert.Equal("x1", missiles.Find("Icon/Count/Text").GetComponent<UnityEngine.UI.Text>().text);
			Assert.True(missiles.Find("Options/Equipped").gameObject.activeSelf);
			var launcher = vehicle.GetComponentInChildren<MissileLauncher>(true);
			Assert.False(launcher.transform.Find("Launcher_Base").gameObject.activeSelf);

			// Done: both show beside Play, Empty goes, Add stays and opens the screen again.
			Assert.True(PointerInput.Click("HUD/PowerupSelectScreen/Done"));
			Assert.True(shown("Missiles") && shown("Armor") && !shown("LMG") && !shown("Empty") && shown("Add"));
			Assert.True(PointerInput.Click(Row + "Add"));
			Assert.True(PointerInput.Click("HUD/PowerupSelectScreen/Done"));

			// Play: the stock is spent, the run starts with both, the launcher comes up, the missile flies off after its delay.
			Assert.True(PointerInput.Click(Row + "Play"));
			// Two bought, one taken by Play, leaves one.
			Assert.Equal(1, GameData.GetTotalRocketCount());
			Assert.True(vehicle.abilityManager.IsAbilityActive(Vehicle.Ability.Missiles));
			Assert.True(vehicle.abilityManager.GetCurrentArmorPoints() > 0);
			Assert.True(launcher.transform.Find("Launcher_Base").gameObject.activeSelf);
			// A crate by the road and a traffic car, in reach of the blast (the run starts at its start point).
			var spot = new GameObject("PropSpot").transform;
			spot.position = vehicle.rBody.position + new Vector3(3f, 0f, 5f);
			var crate = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/World/Props/Crate"), spot.position, Quaternion.identity, spot);
			var car = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/World/Traffic/TrafficCar"), spot.position + new Vector3(-6f, 0f, 2f), Quaternion.identity);
			// 30 steps of 0.02 s (0.6 s) covers the launch delay and the flight.
			Engine.Steps(30, 0.02f);
			// No ground below it (the stand-in's rays hit nothing): it blows up where it is.
			Assert.Contains(FXManager.instance.GetComponentsInChildren<Transform>(), t => t.name == "Explosion" && t.gameObject.activeSelf);
			Assert.False(crate.transform.Find("Intact").gameObject.activeSelf);
			Assert.True(crate.transform.Find("Broken").gameObject.activeSelf);
			Assert.All(crate.transform.Find("Broken").GetComponentsInChildren<Rigidbody>(), piece => Assert.False(piece.isKinematic));
			// A traffic car in reach blows up and is thrown.
			Assert.False(car.GetComponent<Rigidbody>().isKinematic);
			Assert.True(car.GetComponent<Rigidbody>().velocity.y > 0f);
			// The missiles' time over: the launcher goes down (its Disable clip's event hides the base).
			Assert.True(Engine.StepUntil(() => !vehicle.abilityManager.IsAbilityActive(Vehicle.Ability.Missiles), 400, 0.1f));
			Assert.False(launcher.transform.Find("Launcher_Base").gameObject.activeSelf);
			NoExceptionsLogged();
		}

		[Fact]
		public void AThrowerTheSnowyRoadPlacesThrowsAtTheVehicleAndItsProjectileHits()
		{
			// The Christmas theme, equipped as the theme screen does: its sections stand snowball throwers.
			ThemeInfo.SetTheme(6);
			ThemeInfo.SetThemePreference(6);
			var vehicle = ShowRun();
			Assert.True(UnityEngine.EventSystems.PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(GameManager.gameStarted);

			// Driving on at 20 m/s (the engine's part: the vehicle is moved) until a thrower throws.
			vehicle.rBody.velocity = new Vector3(0f, 0f, 20f);
			ThrowingHazardPropProjectile ball = null;
			for (int i = 0; i < 3000 && ball == null; i++)
			{
				// 0.4 m per 0.02 s step is 20 m/s, matching the velocity set above; 3000 steps cap
				// the drive at 1200 m.
				vehicle.MoveVehicle(vehicle.transform.position + new Vector3(0f, 0f, 0.4f), Quaternion.identity);
				Engine.Step(0.02f);
				ball = WorldBuilder.instance.GetComponentInChildren<ThrowingHazardPropProjectile>();
			}
			Assert.NotNull(ball);
			var thrower = ball.GetComponentInParent<ThrowingHazardProp>();
			Assert.Equal("Thrower", thrower.transform.parent.name); // stood on a section by its theme spot
			Assert.True(thrower.transform.position.z > vehicle.rBody.position.z);
			Vector3 toward = ball.GetComponent<Rigidbody>().velocity;
			// The throw's direction must be within 30° of the line from the ball to the vehicle's
			// centre of mass.
			Assert.True(Vector3.Angle(toward, vehicle.comXForm.position - ball.transform.position) < 30f); // at the vehicle

			// It hits a crate on its way: the crate breaks, the ball bursts and goes back to the pool.
			var crate = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/World/Props/Crate"));
			ball.SendMessage("OnTriggerEnter", crate.GetComponent<Collider>());
			Assert.False(crate.transform.Find("Intact").gameObject.activeSelf);
			Assert.False(ball.gameObject.activeSelf);

			// The next one hits the vehicle (no armour): it is pushed and the ball bursts.
			Assert.True(Engine.StepUntil(() => ball.gameObject.activeSelf, 200, 0.02f));
			Vector3 before = vehicle.rBody.velocity;
			ball.SendMessage("OnTriggerEnter", Body(vehicle));
			// The hit must slow the vehicle by more than 1 m/s along z.
			Assert.True(vehicle.rBody.velocity.z < before.z - 1f);
			Assert.False(ball.gameObject.activeSelf);
			Assert.Contains(FXManager.instance.GetComponentsInChildren<Transform>(), t => t.name == "SnowballBurst" && t.gameObject.activeSelf);
			NoExceptionsLogged();
		}

		// Played from the start screen's Play: the vehicle driven on at 25 m/s until the road holds what is looked for.
		static T DriveUntil<T>(Vehicle vehicle, Func<T> found) where T : class
		{
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			for (int i = 0; i < 2000 && found() == null; i++)
			{
				vehicle.rBody.velocity = Vector3.forward * 25f;
				// 0.5 m per 0.02 s step matches the 25 m/s velocity; 2000 steps cap the drive at
				// 1000 m.
				vehicle.rBody.position += Vector3.forward * 0.5f;
				Engine.Step(0.02f);
			}
			return found();
		}

		[Fact]
		public void AMissileBreaksACrateStandingOnTheRoad()
		{
			ReturningPlayer();
			var vehicle = ShowRun();
			GameData.AddRocketsFromPurchases(1);
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Empty"));
			GameObject.Find("HUD/PowerupSelectScreen/Panel/Items/Missiles/Options/Use").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
			Assert.True(PointerInput.Click("HUD/PowerupSelectScreen/Done"));
			// A crate counts as found only once its Broken part is active, meaning the missile has
			// already hit it.
			var crate = DriveUntil(vehicle, () => Array.Find(WorldBuilder.instance.GetComponentsInChildren<DestructibleProp>(), p => p.transform.Find("Broken").gameObject.activeSelf));
			Assert.NotNull(crate);
			Assert.InRange(crate.transform.position.x, -8f, 8f); // on the road
			Assert.False(crate.transform.Find("Intact").gameObject.activeSelf);
			NoExceptionsLogged();
		}

		[Fact]
		public void CrowsOnTheRoadFlyUpAsTheVehicleComes()
		{
			var vehicle = ShowRun();
			// The trigger looked for is the one whose bounds hold the point 1 m ahead of the
			// vehicle.
			var trigger = DriveUntil(vehicle, () => Array.Find(WorldBuilder.instance.GetComponentsInChildren<CrowTrigger>(), t => t.GetComponent<Collider>().bounds.Contains(vehicle.rBody.position + Vector3.forward)));
			trigger.SendMessage("OnTriggerEnter", Body(vehicle)); // the engine's contact
			Assert.Equal(2, CrowSpawner.instance.GetComponentsInChildren<Crow>().Length);
			Assert.False(trigger.transform.Find("Mesh").gameObject.activeSelf);
			NoExceptionsLogged();
		}
	}
}
