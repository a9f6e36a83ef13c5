using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Xunit;

namespace Brakes.Tests
{
	// Ownership and pricing, the world map, and the item previews, on the real catalogues.
	public class ItemTests : EngineTest
	{
		public ItemTests()
		{
			// Engine.Reset empties the loader's cache but leaves the catalogues that the singletons hold alive,
			// so a later load would give new themes that the old sets don't know: start from fresh ones.
			foreach (Object asset in new Object[] { ThemeInfoSet.instance, ThemeMapDatabase.instance, VehicleInfoSet.instance, CostumeInfoSet.instance, MapMilestoneInfoSet.instance })
				Object.DestroyImmediate(asset, true);
			GameData.Load();
		}

		[Fact]
		public void CostumePricesFollowPremiumOverridesAndTheBundledVehicle()
		{
			var costumes = CostumeInfoSet.instance;
			// Costume 2 has a coin price yet cannot be bought with coins, while costume 4 can. The
			// price and the coin purchase are separate.
			Assert.Equal(200, costumes.GetCostume(2).GetCoinsCost());
			Assert.False(costumes.GetCostume(2).GetCanPurchaseWithCoins());
			Assert.Equal(400, costumes.GetCostume(3).GetCoinsCost());
			Assert.Equal(300, costumes.GetCostume(4).GetCoinsCost());
			Assert.True(costumes.GetCostume(4).GetCanPurchaseWithCoins());

			// Costume 21 comes with vehicle 20 and costs what it costs.
			var bundled = costumes.GetCostume(21);
			var vehicle = VehicleInfoSet.instance.GetData(20);
			// The link is held on both sides and must be the same objects, hence Same rather than
			// Equal.
			Assert.Same(vehicle, bundled.bundledVehicle);
			Assert.Same(bundled, vehicle.bundledCostume);
			Assert.Equal(vehicle.GetCoinsCost(), bundled.GetCoinsCost());
			Assert.True(bundled.GetCanPurchaseWithCoins());
		}

		[Fact]
		public void DefaultsFreeAndBundledItemsAreOwned()
		{
			Assert.True(GameData.GetVehicleAvailable(GameData.DEFAULT_VEHICLE));
			Assert.True(GameData.GetCostumeAvailable(GameData.DEFAULT_COSTUME_PHIL) && GameData.GetCostumeAvailable(GameData.DEFAULT_COSTUME_ANITA));
			foreach (int free in new[] { 45, 66, 77 })
				Assert.True(GameData.GetCostumeAvailable(free));
			// Costume 21 is not owned at the start; only the vehicle unlock below makes it
			// available.
			Assert.False(GameData.GetCostumeAvailable(21));

			// Owning the vehicle owns its costume.
			GameData.SetVehicleUnlocked(20);
			Assert.True(GameData.GetCostumeAvailable(21));
			GameData.SetCostume(1, 21);
			Assert.Equal(21, GameData.GetCostume(1));

			// The prize pool leaves out the free, secret and special vehicles of a set.
			var pool = GameData.GetEligiblePrizeCars(9);
			Assert.NotEmpty(pool);
			Assert.DoesNotContain(pool, v => v.index == 9 || v.index == 23 || v.index == GameData.PIGGYBANK_VEHICLE);
			Assert.All(pool, v => Assert.Equal(9, v.set));
		}

		// From the start: a save whose chosen vehicle and costume are not owned starts the game on the defaults.
		[Fact]
		public void AnUnownedSelectionInTheSaveStartsTheGameOnTheDefaults()
		{
			GameData.SetVehicle(GameData.DRAGULA_VEHICLE);
			GameData.SetDriver(1);
			GameData.SetCostume(1, 21);
			Assert.True(GameData.Save(true));

			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null));
			Engine.Step();
			var vehicle = GameManager.instance.playerVehicle;
			Assert.Equal(GameData.DEFAULT_VEHICLE, vehicle.vehicleInfo.index);
			// The chosen driver is kept; only the unowned vehicle and costume fall back, the
			// costume to that driver's default.
			Assert.Equal(1, vehicle.GetDriverIndex());
			Assert.Equal(GameData.DEFAULT_COSTUME_ANITA, vehicle.myDriver.GetComponent<Costume>().GetCostume());
			NoExceptionsLogged();
		}

		[Fact]
		public void DistanceUnlocksTheFreeItemsOfReachedLocationsAndTheirMilestonesOnce()
		{
			var map = ThemeMapDatabase.instance;
			// 2500 reaches locations 0 to 2, but nothing is granted until ApplyDistanceUpdate
			// runs.
			GameData.AddDistanceFromPurchase(2500);
			Assert.True(map.ThemeUnlockReady());
			Assert.Equal(new[] { 0, 1, 2 }, map.GetUnlockedThemes());

			ThemeMapDatabase.ApplyDistanceUpdate();
			Assert.True(GameData.GetVehicleUnlocked(1) && GameData.GetVehicleUnlocked(2));
			Assert.True(GameData.GetCostumeUnlocked(2) && GameData.GetCostumeUnlocked(3));
			// The items of the next location stay locked.
			Assert.False(GameData.GetVehicleUnlocked(3) || GameData.GetCostumeUnlocked(4));
			// Milestones at 500 (100 coins) and 1500 (2 shields).
			Assert.Equal(100, GameData.GetTotalCoinCount());
			Assert.Equal(2, GameData.GetTotalShieldCount());
			Assert.False(map.ThemeUnlockReady());

			// A second apply with no new distance must pay nothing again.
			ThemeMapDatabase.ApplyDistanceUpdate();
			Assert.Equal(100, GameData.GetTotalCoinCount());
			// 500 to go from 2500 travelled puts the next location at 3000.
			Assert.Equal(500f, map.GetDistanceToNextTheme());
			Assert.Equal(2, map.GetIndexOfLastUnlockedTheme());

			// 2500 plus 5000 makes 7500 travelled, short of the map's end.
			GameData.AddDistanceFromPurchase(5000);
			ThemeMapDatabase.ApplyDistanceUpdate();
			Assert.True(GameData.GetCostumeUnlocked(30) && GameData.GetVehicleUnlocked(40));
			Assert.True(GameData.GetTotalArmorCount() == 2 && GameData.GetTotalLMGCount() == 2 && GameData.GetTotalRocketCount() == 2);
			Assert.False(ThemeMapDatabase.IsMapCompleteAtDistance(GameData.GetTravelledDistanceTotal()));
			// The last location (13000) just reached is ready to unlock; once applied, the map is done.
			GameData.AddDistanceFromPurchase(6000);
			// 7500 plus 6000 makes 13500, past 13000, yet the unlock still waits for the apply.
			Assert.True(map.ThemeUnlockReady());
			ThemeMapDatabase.ApplyDistanceUpdate();
			Assert.False(map.ThemeUnlockReady());
		}

		[Fact]
		public void PreviewsHoldTheVehicleOrTheDollInItsCostume()
		{
			var system = ItemPreviewSystem.instance;
			var car = system.GetPreviewObject(ItemPreviewSystem.ItemType.Vehicle, 5) as VehiclePreviewObject;
			Assert.NotNull(car.GetComponentInChildren<Rigidbody>());

			var doll = system.GetPreviewObject(ItemPreviewSystem.ItemType.FemaleCostume, 5) as CostumePreviewObject;
			Assert.NotNull(doll.GetComponentInChildren<Animator>());
			Assert.Equal(5, doll.GetComponentInChildren<Costume>().GetCostume());
			// The mesh name carries the index in two digits: costume 5 gives "costume_05".
			Assert.StartsWith("costume_05", doll.transform.GetChild(0).Find("Body").GetComponent<MeshFilter>().sharedMesh.name);

			var sprite = system.CreateItemSprite(ItemPreviewSystem.ItemType.Skier, 2, 256);
			// A Skier and a MaleCostume of the same index and size give the very same sprite
			// object, not a copy.
			Assert.Same(sprite, system.CreateItemSprite(ItemPreviewSystem.ItemType.MaleCostume, 2, 256));
			// The texture takes the size asked for.
			Assert.Equal(256, sprite.texture.width);
			NoExceptionsLogged();
		}
	}
}
