using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brakes.Tests
{
	// Each test starts from a clean engine and an empty data folder of its own.
	public abstract class EngineTest : IDisposable
	{
		protected readonly string dataFolder;

		protected EngineTest()
		{
			Engine.echoLog = false;
			Engine.Reset();
			Engine.resourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
			// A GUID folder per test, so one test's saves never reach another's; Dispose deletes
			// it.
			dataFolder = Path.Combine(Path.GetTempPath(), "brakes-tests", Guid.NewGuid().ToString("N"));
			Engine.dataPath = dataFolder;
			GameData.androidSavePath = null; // the phone's files folder is under this test's data folder
			// A fresh start: no controller in use, nothing pressed.
			typeof(Gamepad).GetField("usingGamepad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
			// The engine's clock starts again at 0: so does GameData's last tree hit, taken from it at the app's start.
			typeof(GameData).GetField("lastTreeHit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
			// The theme comes from this phone's preference again (a new phone: the forest).
			typeof(ThemeInfo).GetField("_currentIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
			Input.ResetInputAxes();
			Input.SetTouches();
			ForgetHandlersOfDestroyedObjects();
			ForgetPurchases();
		}

		// Store ownership and promos live for the process (the store gives ownership back at each start):
		// a fresh start has none.
		protected static void ForgetPurchases()
		{
			var flags = BindingFlags.NonPublic | BindingFlags.Static;
			foreach (string name in new[] { "costumesIAP", "vehiclesIAP" })
				Array.Clear((byte[])typeof(GameData).GetField(name, flags).GetValue(null));
			foreach (string name in new[] { "adsRemoved", "piggybankOwned", "distanceDoublerOwned" })
				typeof(GameData).GetField(name, flags).SetValue(null, false);
			typeof(GameData).GetField("coinsFromIAP", flags).SetValue(null, 0);
			GameData.SetVehiclePromo(-1);
			GameData.SetCostumePromo(-1);
		}

		// The game scene from the start, for a run without the intro (CutsceneTests plays it): scene 1 holds
		// the run's singletons and the road with its pick-ups.
		protected static Vehicle ShowRun()
		{
			UnityEngine.SceneManagement.SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex == 1));
			Engine.Steps(2);
			// The cutscene is turned off so the run goes on without the intro.
			Cutscene.instance.gameObject.SetActive(false);
			return GameManager.instance.playerVehicle;
		}

		// A fresh start: the game's static events keep no handler of an object that went with an earlier
		// start (in the game, Global and its replay manager live as long as the app).
		protected static void ForgetHandlersOfDestroyedObjects()
		{
			// Static fields of open generic types can't be read and readonly ones can't be set, so
			// both are skipped. Unity's == makes a destroyed target equal null. Delegate.Combine
			// of an empty array gives null, so an event with only dead handlers is cleared.
			foreach (Type type in typeof(GameManager).Assembly.GetTypes())
				foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
					if (!type.ContainsGenericParameters && !field.IsInitOnly && field.GetValue(null) is Delegate handlers)
						field.SetValue(null, Delegate.Combine(handlers.GetInvocationList().Where(h => !(h.Target is UnityEngine.Object o) || o != null).ToArray()));
		}

		// A started run played as the engine would: the vehicle driven on at 25 m/s for the given frames of
		// 0.1 s, head first into the road, the driver thrown on by the given metres and at rest, until the run
		// is over.
		protected static void DriveAndCrash(int frames, float thrown = 0f)
		{
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			Vehicle vehicle = GameManager.instance.playerVehicle;
			// 2.5 m per 0.1 s frame is 25 m/s; 160 frames make 400 m.
			for (int i = 0; i < frames; i++)
			{
				vehicle.rBody.velocity = Vector3.forward * 25f;
				vehicle.rBody.position += Vector3.forward * 2.5f;
				Engine.Step(0.1f);
			}
			var road = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("Road").GetComponent<Collider>();
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road);
			vehicle.myDriver.pelvis.position += Vector3.forward * thrown;
			// The driver is moved on by thrown metres and stopped, so it lies at rest there.
			vehicle.myDriver.pelvis.velocity = Vector3.zero;
			// Up to 120 steps of 0.1 s, that is 12 s, for the run to end.
			Assert.True(Engine.StepUntil(() => GameManager.gameOver, 120, 0.1f));
		}

		// A returning player's save game, before the start: some miles travelled (a first landing holds
		// Customize and the notifications back).
		protected static void ReturningPlayer()
		{
			GameData.Load();
			GameData.AddDistanceFromReward(100);
			GameData.Save();
			SavedWith(() => GameData.GetTravelledDistanceTotal() > 0);
		}

		// The game saves off the main thread: the save game read back until it holds what the test expects
		// (a read while the file is being replaced fails and is tried again).
		protected static void SavedWith(Func<bool> holds)
		{
			// Up to 5000 ms. An IOException while the file is being replaced counts as not yet
			// saved.
			Assert.True(System.Threading.SpinWait.SpinUntil(() =>
			{
				try
				{
					return GameData.Load() && holds();
				}
				catch (IOException)
				{
					return false;
				}
			}, 5000));
		}

		public virtual void Dispose()
		{
			Engine.Reset();
			try
			{
				// A folder that can't be deleted is left behind rather than failing the test.
				Directory.Delete(dataFolder, true);
			}
			catch (IOException)
			{
			}
		}

		protected static void NoExceptionsLogged()
		{
			// Fails on any log line starting with Exception or Error.
			Assert.DoesNotContain(Engine.log, line => line.StartsWith("Exception") || line.StartsWith("Error"));
		}
	}
}
