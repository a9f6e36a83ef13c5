using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The shop hub of the game scene (the HUD's ShopPanel), its costume and vehicle pages, from the start.
	public class ShopTests : EngineTest
	{
		const string Shop = "HUD/ShopPanel";
		const string Page = Shop + "/VehicleShop";

		/// <summary>
		/// Each test gets a new instance, so the price list is written into dataFolder before every
		/// test. It prices vehicles 28, 42 and 56 and the ad removal.
		/// </summary>
		public ShopTests()
		{
			// The store's price list: the forest's vehicles sell for money too.
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"),
				"{\"currency\": \"EUR\", \"products\": {\"vehicle_028\": {\"price\": 1.99}, \"vehicle_042\": {\"price\": 2.99}, \"vehicle_056\": {\"price\": 0.99}, \"brakes.removeads\": {\"price\": 2.99}}}");
		}

		/// <summary>
		/// The first log line starting with Exception or Error becomes the failure message.
		/// </summary>
		static void NoErrors()
		{
			string error = Engine.log.FirstOrDefault(line => line.StartsWith("Exception") || line.StartsWith("Error"));
			Assert.True(error == null, error);
		}

		static void StartGameScene()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance != null));
			Engine.Step();
		}

		static void OpenShop()
		{
			Assert.True(PointerInput.Click("HUD/StartScreen/Shop"));
			Engine.Step();
			Assert.True(GameObject.Find(Page) != null);
		}

		static string ItemName() { return GameObject.Find(Page + "/Item/Text").GetComponent<Text>().text; }
		static bool Showing(string action) { var go = GameObject.Find(Page + "/Actions/" + action); return go != null && go.activeInHierarchy; }
		/// <summary>
		/// A direction of 1 drags left by 250 to show the next item, and -1 drags right. The drag
		/// waits up to 60 steps for the name to change, then 30 more let the page settle.
		/// </summary>
		static void Swipe(int direction)
		{
			string before = ItemName();
			PointerInput.Drag(Page + "/DragInput", new Vector2(-direction * 250f, 0f), 10);
			Assert.True(Engine.StepUntil(() => ItemName() != before, 60));
			Engine.Steps(30);
		}
		/// <summary>
		/// This counts 60 steps a second plus 2 to spare. For example, 3.5 s is 212 steps and 0.5 s
		/// is 32.
		/// </summary>
		static void StepSeconds(float seconds) { Engine.Steps(Mathf.CeilToInt(seconds * 60f) + 2); }

		[Fact]
		public void OpensSwipesBuysWithCoinsAndReturnsWithTheBoughtVehicle()
		{
			StartGameScene();
			OpenShop();
			NoErrors();

			// The costume tab (on the left while the vehicles show): the forest's costumes, swiped; then back.
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/TabLeft/Costumes"));
			Engine.Steps(3);
			// Find returns null for an inactive object, so the vehicle page is hidden.
			Assert.Null(GameObject.Find(Page));
			Text costume = GameObject.Find(Shop + "/CostumeShop/Item/Text").GetComponent<Text>();
			string first = costume.text;
			PointerInput.Drag(Shop + "/CostumeShop/DragInput", new Vector2(-250f, 0f), 10);
			Engine.Steps(30);
			Assert.NotEqual(first, costume.text);
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/TabLeft/Vehicles"));
			Engine.Steps(3);

			// Inspecting a vehicle hides the shop's controls until its back button.
			Assert.True(PointerInput.Click(Page + "/Inspection/Inspect"));
			Assert.Null(GameObject.Find(Shop + "/Main/Screens"));
			Assert.True(PointerInput.Click(Page + "/Inspection/Back"));
			Assert.True(GameObject.Find(Shop + "/Main/Screens") != null);

			// The forest's free vehicle first, owned; a swipe shows the next, for sale.
			Assert.Equal(VehicleInfoSet.instance.GetData(0).label, ItemName());
			Assert.True(Showing("Equip"));
			Swipe(1);
			VehicleInfo car = VehicleInfoSet.instance.data[28];
			Assert.Equal(car.label, ItemName());
			Assert.True(Showing("CashBuy"));
			Assert.False(GameData.GetVehicleAvailable(28));

			// Not enough coins: the shop says so and nothing is bought.
			Assert.True(GameData.GetTotalCoinCount() < car.GetCoinsCost());
			PointerInput.Click(Page + "/Item/CoinBuy");
			Engine.Step();
			Assert.True(GameObject.Find(Shop + "/InfoPopup").activeInHierarchy);
			PointerInput.Click(Shop + "/InfoPopup/Dialog/Options/Ok");
			Engine.Step();
			Assert.False(GameData.GetVehicleAvailable(28));

			// With the coins: confirm, wait for the purchase; coins fall, the vehicle is owned and saved.
			GameData.AddMissionCoins(500);
			int coins = GameData.GetTotalCoinCount();
			PointerInput.Click(Page + "/Item/CoinBuy");
			Engine.Step();
			Assert.True(PointerInput.Click(Shop + "/ConfirmPopup/Dialog/Options/Yes"));
			StepSeconds(3.5f);
			// Right after the purchase, the total also holds the vehicle's bonusCoins. After
			// SavedWith, it is the coins before the purchase less the cost.
			Assert.Equal(coins - car.GetCoinsCost() + car.bonusCoins, GameData.GetTotalCoinCount());
			Assert.True(GameData.GetVehicleAvailable(28));
			Assert.True(Showing("Equip"));
			SavedWith(() => GameData.GetVehicleAvailable(28));
			Assert.Equal(coins - car.GetCoinsCost(), GameData.GetTotalCoinCount());

			// A money item goes to the store, which answers unpaid: still locked.
			Swipe(1);
			Assert.Equal(VehicleInfoSet.instance.data[42].label, ItemName());
			// The text is built from the price list written by the constructor.
			Assert.Equal("2.99 EUR", GameObject.Find(Page + "/Actions/CashBuy/Text").GetComponent<Text>().text);
			PointerInput.Click(Page + "/Actions/CashBuy");
			StepSeconds(0.5f);
			Assert.False(GameData.GetVehicleAvailable(42));
			Assert.True(Showing("CashBuy"));
			// The refused attempt is still reported with its product id.
			Assert.Contains(UnityEngine.Analytics.Analytics.events, e => e.ToString().Contains("vehicle_042"));

			// Return: the bought one, selected when bought, is shown with the game scene loaded again.
			var oldManager = GameManager.instance;
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			// Return selects the bought vehicle at once, before the new scene finishes loading.
			Assert.Equal(28, GameData.GetVehicle());
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance != oldManager && GameManager.instance.playerVehicle != null, 300));
			Engine.Step();
			Assert.Equal(28, GameManager.instance.playerVehicle.vehicleInfo.index);
			Assert.False(GameObject.Find(Shop) != null);
			NoErrors();

			// Open again and go back: the shop closes onto the start screen, the vehicle waits again.
			OpenShop();
			// A reopened shop starts again at vehicle 0, not at the last one shown.
			Assert.Equal(VehicleInfoSet.instance.GetData(0).label, ItemName());
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Engine.Step();
			Assert.Null(GameObject.Find(Shop));
			Assert.Equal(HUDManager.Screen.Start, HUDManager.instance.GetCurrentScreen());
			Assert.True(GameManager.instance.playerVehicle.gameObject.activeSelf);
			NoErrors();
		}

		// The costume side, from a save in which a vehicle trial runs: a costume bought with coins and worn; then equipping
		// an owned vehicle asks to end the trial and, confirmed, ends it.
		[Fact]
		public void BuysAndWearsACostumeAndEquippingAVehicleEndsARunningTrialOnceConfirmed()
		{
			// The player chose the acid location (as the theme screen does), owns its vehicle and tries the forest's 28.
			ThemeInfo.SetTheme(3);
			GameData.Load();
			GameData.SetVehicleUnlocked(3);
			GameData.ActivateTrial(28);
			GameData.AddMissionCoins(400);
			Assert.True(GameData.Save(true));
			StartGameScene();
			Assert.Equal(28, GameManager.instance.playerVehicle.vehicleInfo.index);
			OpenShop();

			// The location's first costume sells for 300 coins: bought, it is owned and worn.
			const string Costumes = Shop + "/CostumeShop";
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/TabLeft/Costumes"));
			Engine.Steps(3);
			Assert.Equal(CostumeInfoSet.instance.GetCostume(4).label, GameObject.Find(Costumes + "/Item/Text").GetComponent<Text>().text);
			Assert.False(GameData.GetCostumeAvailable(4));
			PointerInput.Click(Costumes + "/Item/CoinBuy");
			StepSeconds(3.5f);
			// 400 coins less the costume's 300 leaves 100.
			Assert.Equal(100, GameData.GetTotalCoinCount());
			Assert.True(GameData.GetCostumeAvailable(4));
			var oldManager = GameManager.instance;
			Assert.True(PointerInput.Click(Costumes + "/Actions/Equip"));
			Assert.True(Engine.StepUntil(() => GameManager.instance != oldManager && GameManager.instance != null && GameManager.instance.playerVehicle != null, 300));
			Engine.Step();
			Assert.Equal(4, GameManager.instance.playerVehicle.myDriver.GetComponent<Costume>().GetCostume());
			Assert.Equal(28, GameManager.instance.playerVehicle.vehicleInfo.index);

			// Equip the owned vehicle: the shop asks first; yes ends the trial and the game scene loads with it.
			OpenShop();
			Assert.Equal(VehicleInfoSet.instance.GetData(3).label, ItemName());
			oldManager = GameManager.instance;
			Assert.True(PointerInput.Click(Page + "/Actions/Equip"));
			// The trial runs until the question is answered.
			Assert.True(GameData.IsTrial());
			Assert.Equal(Translation.Get("vehicles.confirmcanceltrial"), GameObject.Find(Shop + "/ConfirmPopup/Dialog/Message").GetComponent<Text>().text);
			Assert.True(PointerInput.Click(Shop + "/ConfirmPopup/Dialog/Options/Yes"));
			Assert.False(GameData.IsTrial());
			Assert.True(Engine.StepUntil(() => GameManager.instance != oldManager && GameManager.instance != null && GameManager.instance.playerVehicle != null, 300));
			Assert.Equal(3, GameManager.instance.playerVehicle.vehicleInfo.index);
			NoErrors();
		}

		// What was paid for is owned by the phone's store account, which gives it back at the next start.
		[Fact]
		public void AVehicleAndTheAdRemovalBoughtAreOwnedAgainAfterANewStartARefusedOneNever()
		{
			StartGameScene();
			OpenShop();
			// Two swipes from vehicle 0 pass 28 and reach 42. Without approval, the store refuses
			// this purchase.
			Swipe(1);
			Swipe(1);
			PointerInput.Click(Page + "/Actions/CashBuy");
			StepSeconds(0.5f);
			Swipe(1);
			Assert.Equal(VehicleInfoSet.instance.data[56].label, ItemName());
			// Only the next purchase of vehicle_056 is approved.
			UnityEngine.Purchasing.UnityPurchasing.ApproveNextPurchaseForTest("vehicle_056");
			PointerInput.Click(Page + "/Actions/CashBuy");
			Assert.True(Engine.StepUntil(() => GameData.GetVehiclePurchased(56), 30));
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Assert.True(PointerInput.Click("HUD/StartScreen/IAPShop"));
			Assert.True(Engine.StepUntil(() => GameObject.Find("HUD/IAPShopScreen/Scrollview/Viewport/Content") != null, 20));
			UnityEngine.Purchasing.UnityPurchasing.ApproveNextPurchaseForTest(GameData.UNLOCK_ADS_PRODUCT_ID);
			// The coin shop lists exactly one product, the ad removal.
			Assert.True(PointerInput.Click(GameObject.Find("HUD/IAPShopScreen/Scrollview/Viewport/Content").transform.GetChildren(false).Single().gameObject));
			Assert.True(Engine.StepUntil(() => GameData.HasPaidToRemoveAds(), 30));

			// A new start on the same phone: the store hands the owned products back.
			Engine.Reset();
			// The same data folder is used after the reset, so the save and the price list carry
			// over.
			Engine.dataPath = dataFolder;
			ForgetPurchases();
			StartGameScene();
			Assert.True(Engine.StepUntil(() => GameData.GetVehiclePurchased(56) && GameData.HasPaidToRemoveAds(), 30));
			// The refused vehicle is not given back by the store.
			Assert.False(GameData.GetVehicleAvailable(42));
			NoErrors();
		}

		// A German phone (the game ships no German table) reads the shop in English.
		[Fact]
		public void AGermanPhoneReadsTheEnglishTexts()
		{
			Application.systemLanguage = SystemLanguage.German;
			CloudTests.RestartTranslation();
			try
			{
				StartGameScene();
				OpenShop();
				Swipe(1);
				PointerInput.Click(Page + "/Item/CoinBuy");
				Engine.Step();
				Assert.Equal("You don't have enough coins.", GameObject.Find(Shop + "/InfoPopup/Dialog/Message").GetComponent<Text>().text);
			}
			finally
			{
				Application.systemLanguage = SystemLanguage.English;
				CloudTests.RestartTranslation();
			}
		}

		// The shop's sky ring shows the location's backdrop image.
		[Fact]
		public void TheSkyRingShowsTheLocationsBackdrop()
		{
			StartGameScene();
			OpenShop();
			var ring = GameObject.Find(Shop + "/Diorama/SkyRing").GetComponent<MeshRenderer>();
			Assert.True(Engine.StepUntil(() => ring.enabled, 20));
			// The backdrop texture holds image data once loaded.
			Assert.NotNull(((Texture2D)ring.material.mainTexture).imageData);
		}

		// No text on show is a translation key or an item's id.
		static void NoRawKeys()
		{
			// This matches lowercase letters, then a dot or underscore, then word characters or
			// dots. "vehicles.confirmcanceltrial" and "vehicle_029" match, while "Vehicle 29" does
			// not, because of the capital and the space.
			Assert.Empty(Object.FindObjectsOfType<Text>().Where(t => t.gameObject.activeInHierarchy && Regex.IsMatch(t.text, @"^[a-z]+[._][\w.]+$")).Select(t => t.text));
		}

		// The shop at a desert vehicle, the coin shop with every product priced and the world map show English texts.
		[Fact]
		public void TheShopsAndTheMapShowTextsNotKeys()
		{
			// Every shop item gets a price of 1, so the coin shop lists all of them.
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"), "{\"currency\": \"EUR\", \"products\": {"
				+ string.Join(",", ShopItemDataSet.instance.data.Select(item => "\"" + item.ID + "\": {\"price\": 1}")) + "}}");
			StartGameScene();
			Assert.True(DeepLinks.ExecuteDeeplink("vehicle", "vehicle_029", null));
			Engine.Step();
			Assert.Equal("Vehicle 29", ItemName());
			NoRawKeys();
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Assert.True(PointerInput.Click("HUD/StartScreen/IAPShop"));
			Assert.True(Engine.StepUntil(() => GameObject.Find("HUD/IAPShopScreen/Scrollview/Viewport/Content") != null, 20));
			Assert.Contains(Object.FindObjectsOfType<Text>(), t => t.text == "1000 Coins");
			NoRawKeys();
			GameData.AddDistanceFromPurchase(1000f);
			WorldMap.instance.ShowDistanceFromPurchase(1000f);
			Assert.Equal("Desert", GameObject.Find("GameManager/WorldMap/Map/Location").GetComponent<Text>().text);
			NoRawKeys();
		}

		[Fact]
		public void MilesFromAPurchaseShowOnTheWorldMapAndUnlockTheLocationsTheyReach()
		{
			StartGameScene();
			// Adding exactly the first location's unlockDistance must be enough to unlock it.
			float reach = ThemeMapDatabase.instance.content[1].unlockDistance;
			GameData.AddDistanceFromPurchase(reach);
			WorldMap.instance.ShowDistanceFromPurchase(reach);
			Assert.Same(WorldMap.instance, GameManager.instance.worldMap);
			Assert.True(GameObject.Find("GameManager/WorldMap/Map") != null);
			Assert.Equal(ThemeMapDatabase.instance.GetIndexOfLastUnlockedTheme(), GameManager.instance.worldMap.themeOnOpen);
			Assert.True(GameManager.instance.worldMap.themeOnOpen >= 1);
			Engine.Steps(120);
			Assert.Equal(Mathf.FloorToInt(GameData.GetTravelledDistanceTotal()).ToString(), GameObject.Find("GameManager/WorldMap/Map/Distance").GetComponent<Text>().text);
			Assert.True(GameData.GetVehicleAvailable(VehicleInfoSet.instance.GetThemeLocationVehicles(1)[0].index));
			NoErrors();
		}

		[Fact]
		public void ARunPastAMilestoneAndALocationShowsTheMapThatPaysAndUnlocksThem()
		{
			StartGameScene();
			GameData.SetPresentCollected();
			int coins = GameData.GetTotalCoinCount();
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			// 1050 m: past the first milestone (500: 100 coins) and the desert; the map counts them up at the end.
			DriveAndCrash(420);
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			Assert.True(Engine.StepUntil(() => GameObject.Find("GameManager/WorldMap/Map") != null, 120, 0.1f));
			Assert.Equal(1, WorldMap.instance.themeOnOpen);
			Text distance = GameObject.Find("GameManager/WorldMap/Map/Distance").GetComponent<Text>();
			// The distance starts at 0 and counts up over the next 120 steps.
			Assert.Equal("0", distance.text);
			Engine.Steps(120);
			Assert.Equal(Mathf.FloorToInt(GameData.GetTravelledDistanceTotal()).ToString(), distance.text);
			int vehicle = VehicleInfoSet.instance.GetThemeLocationVehicles(1)[0].index;
			// The 100 coins come from the first milestone.
			SavedWith(() => GameData.GetVehicleUnlocked(vehicle) && GameData.GetTotalCoinCount() == coins + 100);
			NoErrors();
		}

		[Fact]
		public void DeepLinksOpenTheShopAtTheNamedItem()
		{
			StartGameScene();

			Assert.True(DeepLinks.ExecuteDeeplink("vehicle", "vehicle_042", null));
			Engine.Step();
			Assert.True(GameObject.Find(Page) != null);
			Assert.Equal(VehicleInfoSet.instance.data[42].label, ItemName());
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Engine.Step();

			// A vehicle of the desert, not owned: the shop opens on the desert's page at it; back returns to the forest.
			Assert.True(DeepLinks.ExecuteDeeplink("vehicle", "vehicle_029", null));
			Engine.Step();
			Assert.Equal(VehicleInfoSet.instance.data[29].label, ItemName());
			Assert.Equal(1, ShopManager.selectedTheme);
			Assert.True(Showing("Unavailable"));
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Engine.Step();
			Assert.Equal(0, ThemeInfo.currentIndex);

			// A costume of the acid location, by its index: the costume page of that location, at it.
			Assert.True(DeepLinks.ExecuteDeeplink("costume", "18", null));
			Engine.Step();
			Assert.Equal(CostumeInfoSet.instance.GetCostume(18).label, GameObject.Find(Shop + "/CostumeShop/Item/Text").GetComponent<Text>().text);
			Assert.Equal(3, ShopManager.selectedTheme);
			// Only one rack exists among the shop's children.
			Assert.Single(GameObject.Find(Shop).transform.GetChildren(true), rack => rack.name == "CostumeRack(Clone)"); // one rack, for each theme shown
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Engine.Step();

			// The piggy bank: special for the money ability, which has no diorama.
			Assert.True(DeepLinks.ExecuteDeeplink("vehicle", "car.pig", null));
			Engine.Step();
			Assert.Equal(VehicleInfoSet.instance.GetData("car.pig").label, ItemName());
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/Return"));
			Engine.Step();

			// An unknown name: the handler leaves the start screen as it is.
			Assert.True(DeepLinks.ExecuteDeeplink("vehicle", "vehicle_999", null));
			Engine.Step();
			Assert.Null(GameObject.Find(Shop));
			Assert.Equal(HUDManager.Screen.Start, HUDManager.instance.GetCurrentScreen());
			NoErrors();
		}

		// The shop's pages hear the store's answers only while open: left with Equip (the shop exits), and opened again.
		[Fact]
		public void AShopPageLeftWithEquipListensToTheStoreOnlyWhileOpen()
		{
			StartGameScene();
			OpenShop();
			Assert.True(PointerInput.Click(Page + "/Actions/Equip"));
			Engine.Steps(2);
			Assert.Null(GameObject.Find(Shop));
			// None must be left once the shop exits with Equip, and exactly one after it opens
			// again, so that handlers never stack.
			Assert.Equal(0, StoreListeners<VehicleShopUI>());
			OpenShop();
			Assert.Equal(1, StoreListeners<VehicleShopUI>());
			Assert.True(PointerInput.Click(Shop + "/Main/Screens/TabLeft/Costumes"));
			Engine.Steps(3);
			Assert.True(PointerInput.Click(Shop + "/CostumeShop/Actions/Equip"));
			Engine.Steps(2);
			Assert.Null(GameObject.Find(Shop));
			Assert.Equal(0, StoreListeners<CostumeShopUI>());
			NoErrors();
		}

		static int StoreListeners<T>()
		{
			// This reads the private static event field. A field-like event is null with no
			// subscribers, which gives 0 here. Only listeners whose target is a T are counted.
			var listeners = (System.Delegate)typeof(StoreManager).GetField("TransactionUpdateEvent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			return listeners == null ? 0 : listeners.GetInvocationList().Count(listener => listener.Target is T);
		}

		// Prices that come after a page shows (the store's cached ones had expired) show on the item on show.
		[Fact]
		public void PricesThatComeAfterAPageShowsShowOnItsItem()
		{
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"), "{\"currency\": \"EUR\", \"products\": {\"costume_18\": {\"price\": 1.49}, \"vehicle_042\": {\"price\": 2.99}}}");
			// The cache is taken before the scene starts and emptied after it, so prices can only
			// arrive after the page shows.
			var cached = (System.Collections.IDictionary)typeof(StoreManager).GetField("cachedStoreProducts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			StartGameScene();
			cached.Clear();
			Assert.True(DeepLinks.ExecuteDeeplink("costume", "18", null));
			Assert.True(Engine.StepUntil(() => GameObject.Find(Shop + "/CostumeShop/Actions/CashBuy") != null, 10));
			Assert.Equal("1.49 EUR", GameObject.Find(Shop + "/CostumeShop/Actions/CashBuy/Text").GetComponent<Text>().text);

			// The vehicle page, on a new start.
			Engine.Reset();
			Engine.dataPath = dataFolder;
			StartGameScene();
			cached.Clear();
			Assert.True(DeepLinks.ExecuteDeeplink("vehicle", "vehicle_042", null));
			Assert.True(Engine.StepUntil(() => Showing("CashBuy"), 10));
			NoErrors();
		}
	}
}
