/*
 * Checks how the player vehicle, loaded through ShowRun, steers, crashes and uses power-ups. The
 * engine's part is played by hand: wheels are marked grounded, velocities are set, and trigger and
 * collision messages are sent. Start begins the game intro and steps two physics frames. HitGround
 * sends a Ground-layer contact to the CrashTrigger, which crashes the car unless armour or a
 * shield takes the hit. Statics that outlive a test are reset in Dispose.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Brakes.Tests
{
	// The player's vehicle from VehicleInfo.LoadPrefab with its driver, wheels and power-ups. The engine's
	// part is played by hand: wheels touch the road, the body keeps a velocity, contacts are sent.
	public class VehicleTests : EngineTest
	{
		/// <summary>
		/// Each entry is the ability's name followed by "+" when it turns on or "-" when it turns
		/// off.
		/// </summary>
		readonly List<string> abilityEvents = new List<string>();

		void OnAbility(Vehicle.Ability ability, bool on) { abilityEvents.Add(ability + (on ? "+" : "-")); }

		/// <summary>
		/// Subscribes per test instance, and Dispose unsubscribes, so handlers do not pile up on
		/// the static event.
		/// </summary>
		public VehicleTests() { VehicleAbilityManager.onPickupStatusChanged += OnAbility; }

		public override void Dispose()
		{
			VehicleAbilityManager.onPickupStatusChanged -= OnAbility;
			// Steering input, the roll flag and the fake touches are static, so they are reset
			// before the next test runs.
			InputManager.steeringInputValue = 0f;
			FlipCarTrigger.inRoll = false;
			Input.SetTouches();
			base.Dispose();
		}

		static void Start(Vehicle vehicle)
		{
			GameManager.instance.StartGameIntro();
			Assert.True(GameManager.gameStarted);
			foreach (var wheel in vehicle.wheels)
				wheel.GetComponent<WheelCollider>().isGrounded = true;
			Engine.Steps(2, 0.02f);
		}

		static void HitGround(Vehicle vehicle)
		{
			var ground = new GameObject("Road") { layer = LayerMask.NameToLayer("Ground") }.AddComponent<BoxCollider>();
			// A fresh collider on the Ground layer, sent to the CrashTrigger as a trigger contact.
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", ground);
		}

		static int ActiveEffects(string name)
		{
			int count = 0;
			// Counts only active children of FXManager with the given name, so inactive effects
			// are not included.
			foreach (Transform fx in FXManager.instance.transform)
				if (fx.name == name && fx.gameObject.activeSelf)
					count++;
			return count;
		}

		[Fact]
		public void TheVehicleIsStartedAndSteeredByInput()
		{
			var vehicle = ShowRun();
			Assert.Equal("Car", vehicle.vehicleInfo.LoadPrefab().name);
			Assert.Equal(4, vehicle.wheels.Length);
			var driver = vehicle.myDriver;
			Assert.Same(vehicle.transform.Find("Body/DriverPosition"), driver.transform.parent);
			Assert.True(driver.pelvis.isKinematic);
			Assert.Equal(vehicle.transform.Find("Body/DriverPosition/SteeringWheelRoot/LeftHandAnchor"), driver.leftArmIK.target);

			Start(vehicle);
			Assert.Equal(vehicle.startVelocity, vehicle.rBody.velocity.z, 1);
			Assert.False(vehicle.airborne);

			vehicle.rBody.velocity = new Vector3(0f, 0f, 20f); // under top speed: the motor drives
			// A touch at 90% of the screen width steers right. The later touch at x 10 steers
			// left.
			Input.SetTouches(new Touch { position = new Vector2(Screen.width * 0.9f, 100f), phase = TouchPhase.Stationary });
			Engine.Steps(10, 0.02f);
			Assert.Equal(1f, InputManager.steeringInputValue);
			Assert.Equal(Vehicle.SteeringDirection.Right, vehicle.steerDirection);
			// Ten frames of 0.02 s bring steeringAngle to its maximum. Only the front wheels take
			// the angle, and the rear wheels carry the motor torque.
			Assert.Equal(vehicle.maxSteeringAngle, vehicle.steeringAngle);
			var front = vehicle.transform.Find("Body/Wheels/WheelFL").GetComponent<WheelCollider>();
			var rear = vehicle.transform.Find("Body/Wheels/WheelRL").GetComponent<WheelCollider>();
			Assert.Equal(vehicle.maxSteeringAngle, front.steerAngle);
			Assert.Equal(0f, rear.steerAngle);
			Assert.Equal(vehicle.motorTorque, rear.motorTorque);
			Assert.True(vehicle.transform.Find("Body/Wheels/WheelFL").GetComponent<Wheel>().suspensionPosition > 0f);

			Input.SetTouches(new Touch { position = new Vector2(10f, 100f), phase = TouchPhase.Stationary });
			Engine.Steps(20, 0.02f);
			Assert.Equal(Vehicle.SteeringDirection.Left, vehicle.steerDirection);
			Assert.Equal(-vehicle.maxSteeringAngle, front.steerAngle);

			// Inside a roll the steering lets go.
			var bodyCollider = vehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>();
			Assert.Equal("Player", bodyCollider.tag);
			// The roll trigger gets the Player-tagged body collider. InputManager then reports
			// inFlip and zeroes the steering even though the left touch is still held.
			new GameObject("Roll").AddComponent<FlipCarTrigger>().SendMessage("OnTriggerEnter", bodyCollider);
			Engine.Steps(20, 0.02f);
			Assert.True(InputManager.instance.inFlip);
			Assert.Equal(0f, InputManager.steeringInputValue);
			NoExceptionsLogged();
		}

		[Fact]
		public void AGroundContactCrashesTheVehicleAndThrowsTheDriver()
		{
			var vehicle = ShowRun();
			// Adds a CameraManager to the CameraRig when none exists yet.
			var cameras = CameraManager.instance ?? GameObject.Find("CameraRig").AddComponent<CameraManager>();
			Start(vehicle);
			// The active camera follows 8 units behind the vehicle in z.
			Assert.Equal(vehicle.rBody.position.z - 8f, cameras.activeCamera.transform.position.z, 1);
			int crashes = 0, rests = 0;
			System.Action crashed = () => crashes++, rested = () => rests++;
			Vehicle.onVehicleCrashed += crashed;
			Driver.onDriverRested += rested;
			// The finally block removes the static handlers even if an assertion throws, so later
			// tests do not count these crashes.
			try
			{
				vehicle.rBody.velocity = new Vector3(0f, 0f, 24f);
				Engine.Steps(2, 0.02f);
				HitGround(vehicle);
				Assert.True(vehicle.crashed);
				Assert.Equal(1, crashes);
				Assert.Equal(1, ActiveEffects("Spark"));

				var driver = vehicle.myDriver;
				Assert.True(driver.ejected);
				Assert.Null(driver.transform.parent);
				Assert.False(driver.pelvis.isKinematic);
				// The expected launch is the vehicle's last velocity scaled by ejectForwardScale,
				// plus ejectUpSpeed upward. The pelvis and every limb get exactly this velocity.
				Vector3 thrown = vehicle.lastVelocity * driver.ejectForwardScale + Vector3.up * driver.ejectUpSpeed;
				Assert.Equal(thrown, driver.pelvis.velocity);
				Assert.NotEmpty(driver.limbs);
				Assert.All(driver.limbs, limb => Assert.Equal(thrown, limb.velocity));
				Assert.Equal(DriverHead.Expression.Shock, driver.head.currentExpression);

				// The camera follows the thrown driver.
				driver.pelvis.position += new Vector3(0f, 3f, 20f);
				Engine.Step(0.02f);
				Assert.Equal(CameraManager.CameraState.Crashed, cameras.state);
				Assert.Equal(driver.pelvis.position.z - 8f, cameras.activeCamera.transform.position.z, 1);

				// The ragdoll lands and lies still: the driver has come to rest.
				driver.pelvis.velocity = Vector3.zero;
				Assert.True(Engine.StepUntil(() => driver.rested, 400, 0.02f));
				Assert.Equal(1, rests);
				Assert.True(driver.starsCreated);

				// An obstacle that stops a second vehicle dead: it crashes at its next frame.
				Object.Destroy(vehicle.gameObject);
				// Cleared so that ShowVehicle sets a new playerVehicle, read on the next line.
				GameManager.instance.playerVehicle = null;
				GameManager.instance.ShowVehicle();
				var second = GameManager.instance.playerVehicle;
				Engine.Step(0.02f);
				second.rBody.velocity = new Vector3(0f, 0f, 2f);
				// The wall contact is sent with DontRequireReceiver. The crash shows only after
				// the following step.
				second.SendMessage("OnCollisionEnter", new Collision(new GameObject("Wall").AddComponent<BoxCollider>(), new Vector3(0f, 0f, -22f)), SendMessageOptions.DontRequireReceiver);
				Engine.Step(0.02f);
				Assert.True(second.crashed);
				Assert.True(second.myDriver.ejected);
			}
			finally
			{
				Vehicle.onVehicleCrashed -= crashed;
				Driver.onDriverRested -= rested;
			}
			NoExceptionsLogged();
		}

		[Fact]
		public void ArmourAndShieldAbsorbHits()
		{
			var vehicle = ShowRun();
			var abilities = vehicle.abilityManager;

			// A purchased armour equipped before the run: the stock is spent as the run starts.
			GameData.AddArmorFromPurchases(2);
			// Two purchased armours are stored and Armor is readied from them. The stock stays at
			// 2 until Start spends one, giving 3 armour points.
			abilities.SetIAPItemDuration(Vehicle.Ability.Armor);
			Assert.True(abilities.IsIAPReady(Vehicle.Ability.Armor));
			Assert.True(abilities.HasStoredAbility((int)Vehicle.Ability.Armor));
			Assert.Equal(2, GameData.GetTotalArmorCount());
			Start(vehicle);
			Assert.False(abilities.IsIAPReady(Vehicle.Ability.Armor));
			Assert.Equal(1, GameData.GetTotalArmorCount());
			Assert.Equal(3, abilities.GetCurrentArmorPoints());
			Assert.Equal(new[] { "Armor+" }, abilityEvents);
			var rings = vehicle.GetComponentInChildren<ArmorEffectsController>().armorRings;
			Assert.All(rings, ring => Assert.True(ring.activeSelf));

			vehicle.rBody.velocity = new Vector3(0f, 0f, 24f);
			Engine.Step(0.02f);
			// Each ground hit takes one armour point and adds an ArmorBreak effect instead of
			// crashing. After the third hit, "Armor-" is raised and every ring goes off.
			for (int hit = 1; hit <= 3; hit++)
			{
				Assert.True(vehicle.CouldSurviveHit());
				HitGround(vehicle);
				Assert.False(vehicle.crashed);
				Assert.Equal(3 - hit, abilities.GetCurrentArmorPoints());
				Assert.Equal(hit, ActiveEffects("ArmorBreak"));
			}
			Assert.Equal("Armor-", abilityEvents[abilityEvents.Count - 1]);
			Assert.False(abilities.IsAbilityActive(Vehicle.Ability.Armor));
			Assert.All(rings, ring => Assert.False(ring.activeSelf));

			// A shield pick-up: hits do nothing while it lasts.
			abilities.ActivateAbility(Vehicle.Ability.Shield);
			Assert.Equal(abilities.shieldDuration, abilities.GetAbilityDuration(Vehicle.Ability.Shield));
			var shieldFX = vehicle.transform.Find("Body/FX/ShieldFX").gameObject;
			Assert.True(shieldFX.activeSelf);
			HitGround(vehicle);
			Assert.False(vehicle.crashed);
			// Steps of 0.1 s cover the shield's duration plus two frames; a 3 s shield, for
			// example, gives 32 steps.
			Engine.Steps((int)(abilities.shieldDuration / 0.1f) + 2, 0.1f);
			Assert.False(abilities.IsAbilityActive(Vehicle.Ability.Shield));
			Assert.Equal("Shield-", abilityEvents[abilityEvents.Count - 1]);
			Assert.False(shieldFX.activeSelf);

			HitGround(vehicle);
			Assert.True(vehicle.crashed);
			NoExceptionsLogged();
		}
	}
}
