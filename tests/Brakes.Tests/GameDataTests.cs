using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;
using Object = UnityEngine.Object;

namespace Brakes.Tests
{
	// The save game, coins, stocks, ownership and selection, and store purchases applied to it,
	// through GameData's static API as the game's screens and StoreManager call it.
	public class GameDataTests : EngineTest
	{
		/// <summary>
		/// This is written before the version and after the body of a save. It must match the value
		/// the game checks when it reads one.
		/// </summary>
		const uint MAGIC = 3503356439u;

		public GameDataTests()
		{
			GameData.ResetSessionStats();
			PlayGamesPlatform.ResetTestState();
		}

		public override void Dispose()
		{
			PlayGamesPlatform.ResetTestState();
			base.Dispose();
		}

		/// <summary>
		/// The extensions used are .dat for the current save and .old for the backup of the one
		/// before it.
		/// </summary>
		string SaveFile(string extension) { return Path.Combine(dataFolder, "files", "savegame" + extension); }

		// A save game as an older version of the game wrote it: header, the body, trailing nonce, encrypted.
		void WriteSave(ushort versionMinor, Action<BinaryWriter> body)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(SaveFile(".dat")));
			// The last argument makes Persist encrypt the stream, as the game's own saves are.
			Assert.True(Persist.SaveDataToPath(SaveFile(".dat"), stream =>
			{
				var writer = new BinaryWriter(stream);
				writer.Write(MAGIC);
				// The major version is 0, followed by the minor version under test.
				writer.Write((ushort)0);
				writer.Write(versionMinor);
				body(writer);
				writer.Write(MAGIC);
				writer.Flush();
			}, true));
		}

		/// <summary>
		/// This writes `bytes` bytes with bit i % 8 of byte i / 8 set for each index. For example,
		/// indices 0, 1, 4 give 0x13 in byte 0, and index 28 gives 0x10 in byte 3. An index of
		/// bytes * 8 or more throws.
		/// </summary>
		static void Bits(BinaryWriter writer, int bytes, params int[] indices)
		{
			var mask = new byte[bytes];
			foreach (int i in indices)
				mask[i / 8] |= (byte)(1 << (i & 7));
			writer.Write(mask);
		}

		[Fact]
		public void SaveAndLoadKeepTheProfile()
		{
			int loadedEvents = 0;
			Action onLoaded = () => loadedEvents++;
			GameData.gameLoaded += onLoaded;
			try
			{
				// With no file, Load returns false and still sets up a new game, raising
				// gameLoaded once.
				Assert.False(GameData.Load());
				Assert.True(GameData.IsLoaded() && GameData.IsNewSaveGame());
				Assert.Equal(0, GameData.GetTotalCoinCount());

				GameData.AddMissionCoins(120);
				GameData.SpendCoinsOnRevive(20);
				GameData.AddShieldsFromPurchases(3);
				GameData.SpendShield();
				GameData.SetVehicleUnlocked(28);
				GameData.SetVehicle(28);
				GameData.SetCostumeUnlocked(4);
				GameData.SetCostume(0, 4);
				GameData.SetDriver(1);
				GameData.SetFlag(GameData.GameFlag.PowerupPopupThree);
				GameData.SetPresentCollected();
				GameData.travelledDistance = 321.5f;
				GameData.carFlips = 2;
				GameData.ApplySessionStats();
				GameData.AddDistanceFromReward(250);

				// The game saves off the main thread; the file is there once the worker is done.
				Assert.True(GameData.Save(false));
				// Save(false) writes on a worker thread, so the file may appear only after the
				// call returns.
				Assert.True(SpinWait.SpinUntil(() => File.Exists(SaveFile(".dat")), 5000));
				// Encrypted: the header nonce is not readable in the file.
				Assert.NotEqual(MAGIC, BitConverter.ToUInt32(File.ReadAllBytes(SaveFile(".dat")), 16));

				Assert.True(GameData.Load());
				Assert.False(GameData.IsNewSaveGame());
				// The count is two because both the new-game Load and this one raise gameLoaded.
				Assert.Equal(2, loadedEvents);
				// 120 earned minus 20 spent on the revive gives 100. Shields are 3 bought minus 1
				// spent, which gives 2.
				Assert.Equal(100, GameData.GetTotalCoinCount());
				Assert.Equal(2, GameData.GetTotalShieldCount());
				Assert.Equal(28, GameData.GetVehicle());
				Assert.Equal(4, GameData.GetCostume(0));
				Assert.Equal(GameData.DEFAULT_COSTUME_ANITA, GameData.GetCostume(1));
				Assert.Equal(1, GameData.GetDriver());
				Assert.True(GameData.GetFlag(GameData.GameFlag.PowerupPopupThree));
				Assert.Equal(1, GameData.GetPresentsCollected());
				Assert.True(GameData.TimeToNextPresent() > TimeSpan.FromHours(5.9));
				// The maximum is the run alone; the reward's 250 counts only in the total, 321.5 +
				// 250 = 571.5.
				Assert.Equal(321.5f, GameData.GetTravelledDistanceMax());
				Assert.Equal(571.5f, GameData.GetTravelledDistanceTotal());
				Assert.Equal(2, GameData.GetCarFlipsTotal());
				Assert.False(GameData.GetIsVersion1Player());

				// Saves made one after another (a frame often makes several), the last one waited for (as a purchase's
				// is): the file ends with the last.
				for (int i = 1; i <= 200; i++)
				{
					GameData.AddMissionCoins(1);
					Assert.True(GameData.Save(i == 200));
				}
				// The 100 coins from before plus 200 single coins give 300.
				SavedWith(() => GameData.GetTotalCoinCount() == 300);
			}
			finally
			{
				GameData.gameLoaded -= onLoaded;
			}
		}

		[Fact]
		public void ABrokenSaveFallsBackToTheBackupThenToANewGame()
		{
			GameData.Load();
			GameData.AddMissionCoins(100);
			// The second save moves the first, holding 100 coins, to .old.
			Assert.True(GameData.Save(true));
			GameData.AddMissionCoins(100);
			Assert.True(GameData.Save(true));
			Assert.True(File.Exists(SaveFile(".old")));

			File.WriteAllBytes(SaveFile(".dat"), new byte[] { 1, 2, 3, 4, 5 });
			// The unreadable .dat falls back to .old, so the 100 coins of the first save come
			// back.
			Assert.True(GameData.Load());
			Assert.Equal(100, GameData.GetTotalCoinCount());

			// A save that a newer game wrote is not read either.
			WriteSave(29, writer => writer.Write(new byte[256]));
			File.WriteAllText(SaveFile(".old"), "not a save game");
			Assert.False(GameData.Load());
			Assert.True(GameData.IsNewSaveGame());
			Assert.Equal(0, GameData.GetTotalCoinCount());
			Assert.Equal(GameData.DEFAULT_VEHICLE, GameData.GetVehicle());
		}

		[Fact]
		public void AnOlderSaveLoadsWithItsMigrations()
		{
			var lastPresent = new DateTime(2016, 5, 1, 12, 0, 0, DateTimeKind.Utc);
			// Version 0.13: no creation date, seasons' ids, revives, purchases, power-ups, distances or sets yet.
			WriteSave(13, writer =>
			{
				writer.Write(0u);                         // flags
				writer.Write(2);                          // prizes
				writer.Write(1);                          // presents
				writer.Write(lastPresent.Ticks);
				writer.Write(0);                          // seasonal presents
				writer.Write(lastPresent.Ticks);
				writer.Write(1); writer.Write(10); writer.Write(0); writer.Write(-1); // trials
				writer.Write(200);                        // spent on prizes
				writer.Write(100);                        // spent on products
				writer.Write(900); writer.Write(50); writer.Write(25); writer.Write(75); writer.Write(0); // earned
				writer.Write(1);                          // driver
				writer.Write(0); writer.Write(4);         // costumes worn
				// 16 bytes hold the costume bits; bits 0, 1 and 4 are owned.
				Bits(writer, 16, 0, 1, 4);
				writer.Write(28);                         // vehicle
				// 20 bytes hold the vehicle bits; bits 0 and 28 are owned.
				Bits(writer, 20, 0, 28);
				writer.Write(1234.5f); writer.Write(5000f); writer.Write(80f); writer.Write(300f); writer.Write(40f);
				writer.Write(3); writer.Write(12); writer.Write(7);
			});

			Assert.True(GameData.Load());
			// Earned is 900 + 50 + 25 + 75 + 0 = 1050. Minus 200 spent on prizes and 100 on
			// products, that leaves 750.
			Assert.Equal(750, GameData.GetTotalCoinCount());
			Assert.Equal(28, GameData.GetVehicle());
			// The costumes worn were written as 0, 4, so driver 1 wears costume 4.
			Assert.Equal(4, GameData.GetCostume(1));
			Assert.Equal(1, GameData.GetDriver());
			// The first float is the best distance, the second the total, which becomes the
			// applied distance checked below. The second of the last three ints is the flip total.
			Assert.Equal(1234.5f, GameData.GetTravelledDistanceMax());
			Assert.Equal(12, GameData.GetCarFlipsTotal());
			// Version 0.13 had no power-ups, so the stocks start at zero.
			Assert.Equal(0, GameData.GetTotalShieldCount());
			// Players of those versions get Dragula and the version 1 themes, and start in that theme;
			// the distance they had already travelled counts as applied to the map.
			Assert.True(GameData.GetVehicleUnlocked(GameData.DRAGULA_VEHICLE));
			Assert.True(GameData.GetIsVersion1Player());
			var themes = new List<int>();
			GameData.AppendUnlockedThemes(ref themes);
			Assert.Equal(new[] { 10, 11, 12 }, themes);
			Assert.Equal(13, ThemeInfo.currentIndex);
			Assert.Equal(5000f, GameData.GetAppliedTravelDistance());

			// Saved again, it is a current save with the same profile.
			Assert.True(GameData.Save(true));
			Assert.True(GameData.Load());
			Assert.Equal(750, GameData.GetTotalCoinCount());
			Assert.True(GameData.GetIsVersion1Player() && GameData.GetVehicleUnlocked(GameData.DRAGULA_VEHICLE));
			Assert.Equal(5000f, GameData.GetAppliedTravelDistance());
		}

		[Fact]
		public void CoinsAndPowerupStocksAddUpBySource()
		{
			GameData.Load();
			GameData.AddMissionCoins(10);
			GameData.AddPresentCoins(20);
			GameData.AddCoinsByAd(30);
			GameData.AddMilestoneCoins(40);
			GameData.AddCoinsByCoinsForCars(50);
			GameData.AddCoinsByPurchase(60);
			for (int i = 0; i < 3; i++)
				GameData.AddCollectedCoin();
			// With a coin value of 1, the three collected coins are worth 3. They join the total
			// only when the run's stats are applied.
			Assert.Equal(1, GameData.GetCoinValue());
			// The sources add up to 10 + 20 + 30 + 40 + 50 + 60 = 210.
			Assert.Equal(210, GameData.GetTotalCoinCount());
			GameData.ApplySessionStats();   // the run's coins join the total
			Assert.Equal(213, GameData.GetCoinEarnTotal());
			GameData.SpendCoinsOnPrize(100);
			GameData.SpendCoinsOnProduct(10);
			GameData.SpendCoinsOnRevive(3);
			// 213 minus 100, 10 and 3 leaves 100.
			Assert.Equal(100, GameData.GetTotalCoinCount());

			GameData.AddShieldsFromMilstone(2); GameData.AddShieldsFromPurchases(1); GameData.SpendShield();
			GameData.AddLMGsFromMilstone(1); GameData.AddLMGsFromPurchases(1); GameData.SpendLMG(); GameData.SpendLMG();
			GameData.AddRocketsFromMilstone(4); GameData.SpendRocket();
			GameData.AddArmorFromPurchases(5);
			// Shields are 2 + 1 - 1, LMGs 1 + 1 - 2, rockets 4 - 1, and armor 5.
			Assert.Equal(new[] { 2, 0, 3, 5 }, new[] { GameData.GetTotalShieldCount(), GameData.GetTotalLMGCount(), GameData.GetTotalRocketCount(), GameData.GetTotalArmorCount() });

			Assert.True(GameData.Save(true));
			Assert.True(GameData.Load());
			Assert.Equal(100, GameData.GetTotalCoinCount());
			Assert.Equal(new[] { 2, 0, 3, 5 }, new[] { GameData.GetTotalShieldCount(), GameData.GetTotalLMGCount(), GameData.GetTotalRocketCount(), GameData.GetTotalArmorCount() });
		}

		[Fact]
		public void BuyingWithCoinsPromosAndTrialsDecideTheVehicle()
		{
			GameData.Load();
			GameData.AddMissionCoins(500);

			// Bought with coins, as the vehicle screen does it.
			VehicleInfo car = VehicleInfoSet.instance.data[28];
			Assert.False(GameData.GetVehicleAvailable(car.index));
			Assert.True(car.GetCanPurchaseWithCoins() && car.GetCoinsCost() <= GameData.GetTotalCoinCount());
			GameData.SpendCoinsOnProduct(car.GetCoinsCost());
			GameData.SetVehicleUnlocked(car.index);
			GameData.AddCoinsByCoinsForCars(car.bonusCoins);
			GameData.SetVehicle(car.index);
			// 500 - cost + bonus = 300, so this vehicle's cost exceeds its bonus by 200.
			Assert.Equal(300, GameData.GetTotalCoinCount());
			Assert.Equal(28, GameData.GetVehicle());

			// A promo vehicle is free while the promo lasts; then the selection falls back to the default.
			GameData.SetVehiclePromo(100);
			Assert.True(GameData.GetVehicleAvailable(100) && !GameData.GetVehicleUnlocked(100));
			GameData.SetVehicle(100);
			Assert.Equal(100, GameData.GetVehicle());
			// -1 ends the promo, and the selection of the no longer available vehicle falls back
			// to the default.
			GameData.SetVehiclePromo(-1);
			Assert.Equal(GameData.DEFAULT_VEHICLE, GameData.GetVehicle());
			GameData.SetCostumePromo(10);
			Assert.True(GameData.GetCostumeAvailable(10));

			// A trial lends a vehicle for three runs.
			GameData.ActivateTrial(60);
			Assert.True(GameData.IsTrial());
			Assert.Equal(60, GameData.GetVehicle());
			// Each ApplySessionStats counts as one finished run of the trial.
			for (int run = 0; run < 3; run++)
				GameData.ApplySessionStats();
			Assert.True(GameData.IsTrialComplete());
			Assert.Equal(GameData.DEFAULT_VEHICLE, GameData.GetVehicle());
			GameData.ClearTrialVehicle();
			Assert.False(GameData.IsTrialComplete());
		}

		[Fact]
		public void OwnedSharesCountTheItemsOfTheStoreList()
		{
			GameData.Load();
			VehicleInfo[] vehicles = VehicleInfoSet.instance.data;
			CostumeItemInfo[] costumes = CostumeInfoSet.instance.data;
			int[] secret = vehicles.Where(v => v.available_secret).Select(v => v.index).ToArray();
			int[] youtubers = { 45, 66, 77 };
			// VehicleInfoSet and CostumeInfoSet data are shared by all tests, so the flags changed
			// here are put back in finally.
			try
			{
				// The secret vehicles and the free costumes are left out of the store's list.
				foreach (int i in secret)
					vehicles[i].available_store = false;
				foreach (int i in youtubers)
					costumes[i].available_store = false;
				GameData.SetVehicleUnlocked(28);
				GameData.SetVehicleUnlocked(GameData.DRAGULA_VEHICLE);
				int storeVehicles = vehicles.Length - secret.Length;
				// Three owned: the two unlocked here and one owned from the start.
				Assert.Equal(3f / storeVehicles, GameData.VehiclesOwned(), 5);
				Assert.Equal(3f / vehicles.Length, GameData.VehiclesOwned(false), 5);
				// Phil's and Anita's defaults of the store's costumes; with the free ones of the whole set.
				Assert.Equal(2f / (costumes.Length - youtubers.Length), GameData.CostumesOwned(), 5);
				// Across the whole set, the two defaults plus the three free costumes make 5.
				Assert.Equal(5f / costumes.Length, GameData.CostumesOwned(false), 5);
			}
			finally
			{
				foreach (int i in secret)
					vehicles[i].available_store = true;
				foreach (int i in youtubers)
					costumes[i].available_store = true;
			}
		}

		[Fact]
		public void ACompletedPrizeSetIsReportedForItsOwnKindOnce()
		{
			GameData.Load();
			// The analytics log is static, so it is cleared to hold only this test's events.
			UnityEngine.Analytics.Analytics.events.Clear();
			Assert.False(GameData.ProcessSetsUnlocked());

			foreach (VehicleInfo car in GameData.GetEligiblePrizeCars(3))
				GameData.SetVehicleUnlocked(car.index);
			Assert.True(GameData.ProcessSetsUnlocked());
			Assert.Equal(new[] { "UnlockedAllVehiclesInTheme(theme=themename.acid)" }, UnityEngine.Analytics.Analytics.events.Select(e => e.ToString()));
			Assert.False(GameData.ProcessSetsUnlocked());

			foreach (CostumeItemInfo costume in GameData.GetEligiblePrizeCostumes(3))
				GameData.SetCostumeUnlocked(costume.index);
			Assert.True(GameData.ProcessSetsUnlocked());
			Assert.Equal("UnlockedAllCostumesInTheme(theme=themename.acid)", UnityEngine.Analytics.Analytics.events.Last().ToString());

			// The sets done are kept in the save game.
			Assert.True(GameData.Save(true));
			GameData.Load();
			Assert.False(GameData.ProcessSetsUnlocked());
		}

		[Fact]
		public void SeasonalPresentsComeOncePerDayAndCountAStreak()
		{
			GameData.Load();
			Assert.False(SeasonsBase.usingPresents);   // no server, no season
			Assert.True(GameData.EligibleForPresentForSeason());
			GameData.SetPresentForSeasonCollected();
			Assert.False(GameData.EligibleForPresentForSeason());
			Assert.Equal(1, GameData.GetPresentsForSeasonCollected());
			Assert.Equal(1, GameData.GetPresentsForSeasonCollectedStreak());
		}

		[Fact]
		public void StorePurchasesApplyThroughGameDataAndRefusedOnesChangeNothing()
		{
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"), "{\"currency\": \"EUR\", \"products\": {\"fb.coins.1\": {\"price\": 0.99}}}");
			// The start loads the save game and the packs and opens the store with the game's products.
			new GameObject("Global").AddComponent<Global>();
			Engine.Steps(2);
			Assert.Equal(new[] { "pack.starter", "pack.forest" }, PurchasePacks.GetAllValidPacks().Select(p => p.productID));
			Assert.Equal("pack.forest", PurchasePacks.GetPacksFromBundledItemProductID("vehicle_042")[0].productID);

			var updates = new List<string>();
			StoreManager.TransactionUpdateHandler onUpdate = (id, state) => updates.Add(id + " " + state);
			StoreManager.TransactionUpdateEvent += onUpdate;
			try
			{
				Dictionary<string, StoreProduct> products = null;
				StoreManager.GetStoreProducts(new[] { "fb.coins.1", "vehicle_100" }, answer => products = answer);
				Assert.True(Engine.StepUntil(() => products != null, 10));
				Assert.Equal("0.99 EUR", products["fb.coins.1"].price);

				// Approval must be queued before the request. The second transaction update
				// carries the final state.
				Action<string, bool> buy = (product, approved) =>
				{
					if (approved)
						UnityPurchasing.ApproveNextPurchaseForTest(product);
					updates.Clear();
					Assert.True(StoreManager.RequestProductPayment(product));
					Assert.True(Engine.StepUntil(() => updates.Count == 2, 10));
					Assert.Equal(product + (approved ? " Purchased" : " Canceled"), updates[1]);
				};

				// Refused by the store: nothing changes and nothing is saved.
				buy("fb.coins.1", false);
				buy("vehicle_100", false);
				Assert.Equal(0, GameData.GetTotalCoinCount());
				Assert.False(GameData.GetVehicleAvailable(100) || GameData.HasInAppPurchasedAnything());
				// A refused purchase leaves no save file behind.
				Assert.False(File.Exists(SaveFile(".dat")));

				// Approved: the coins are added and saved at once, and the purchase is recorded.
				buy("fb.coins.1", true);
				Assert.Equal(1000, GameData.GetTotalCoinCount());
				Assert.Equal(1, PlayerPrefs.GetInt("offers.purchased.fb.coins.1", 0));
				// A fresh Load shows the coins were saved at once, not just held in memory.
				Assert.True(GameData.Load());
				Assert.Equal(1000, GameData.GetTotalCoinCount());

				buy("vehicle_100", true);
				buy("pack.forest", true);
				buy("brakes.removeads", true);
				Assert.True(GameData.GetVehiclePurchased(100) && GameData.GetVehicleAvailable(100));
				// The forest pack bundles vehicle_042, as found above, and vehicle 28.
				Assert.True(GameData.GetVehiclePurchased(28) && GameData.GetVehiclePurchased(42));
				Assert.True(GameData.HasPaidToRemoveAds() && GameData.HasInAppPurchasedAnyVehicle());

				// At the next start the store gives the non-consumables back; consumables stay spent.
				ForgetPurchases();
				Assert.False(GameData.GetVehicleAvailable(100));
				bool? restored = null;
				StoreManager.RestorePurchases(ok => restored = ok);
				Assert.True(Engine.StepUntil(() => restored != null, 10));
				Assert.True(GameData.GetVehiclePurchased(100) && GameData.GetVehiclePurchased(28) && GameData.HasPaidToRemoveAds());
				// Restore gives back only non-consumables, so the coins are not added a second
				// time.
				Assert.Equal(1000, GameData.GetTotalCoinCount());
				NoExceptionsLogged();
			}
			finally
			{
				StoreManager.TransactionUpdateEvent -= onUpdate;
			}
		}

		[Fact]
		public void AchievementsReachPlayGamesOnceAPlayerSignsIn()
		{
			new GameObject("Global").AddComponent<Global>();
			GameData.Load();
			GameData.travelledDistance = 750f;
			GameData.carFlips = 10;
			GameData.ApplySessionStats();
			// Progress is applied before anyone signs in; it must still reach Play Games at
			// sign-in.
			GameData.ApplyAchievements();

			// Nobody signed in: the silent sign-in fails and nothing is reported.
			GameCenter_GPGSManager.Create();
			Assert.False(GameCenter_GPGSManager.UserSignedIn);
			Assert.Empty(PlayGamesPlatform.reportedProgress);

			PlayGamesPlatform.LetTestUserSignIn("player");
			GameCenter_GPGSManager.SignIn();
			Assert.True(GameCenter_GPGSManager.UserSignedIn);
			var progress = PlayGamesPlatform.reportedProgress;
			Assert.Equal(100.0, progress["achievement_runbronze"]);
			// 750 here shows 50 and 1500 later shows 100, so the silver run goal is twice this
			// distance.
			Assert.Equal(50.0, progress["achievement_runsilver"], 3);
			Assert.Equal(15.0, progress["achievement_distancesilver"], 3);
			Assert.Equal(100.0, progress["achievement_flipsilver"]);
			Assert.Equal(10.0, progress["achievement_flipgold"], 3);
			Assert.False(progress.ContainsKey("achievement_coinbronze")); // no progress yet

			// Signed in, new progress goes out as the game applies it.
			GameData.travelledDistance = 1500f;
			GameData.ApplySessionStats();
			GameData.ApplyAchievements();
			Assert.Equal(100.0, progress["achievement_runsilver"]);
			NoExceptionsLogged();
		}
	}
}
