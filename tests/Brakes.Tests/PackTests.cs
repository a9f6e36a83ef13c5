/*
 * Drives the shop UI through real scene loads and pointer clicks, with store prices read from a
 * JSON file that the constructor writes into the data folder. Each test loads scene 0, waits for
 * the managers and the player's vehicle, and then moves through the UI by GameObject paths.
 * Purchases are refused unless the test approves the next one by product ID. The tests check which
 * products get listed and at what price, that coins and pack items arrive only after approval,
 * that Back lands on the right screen, and the codes the purchase dialog reports.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Brakes.Tests
{
	// The coin shop (HUD/IAPShopScreen), the pack carousel (the shop's Packs tab) and a pack's page, and the
	// purchase dialog, from the start (scene 0 → game scene).
	public class PackTests : EngineTest
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so this file is rewritten before every one. It
		/// prices the starter pack, one coin product and ad removal, and nothing more.
		/// </summary>
		public PackTests()
		{
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"),
				"{\"currency\": \"EUR\", \"products\": {\"pack.starter\": {\"price\": 4.99, \"title\": \"Starter Pack\"}, " +
				"\"fb.coins.1\": {\"price\": 0.99}, \"brakes.removeads\": {\"price\": 2.99}}}");
		}

		const string Carousel = "HUD/ShopPanel/PackShop";
		const string Page = Carousel + "/AllPacksScreen/PackScreen";
		const string IAPShop = "HUD/IAPShopScreen";

		/// <summary>
		/// Waits until the game managers, the player's vehicle and the HUD all exist, then runs two
		/// more frames so the HUD can finish setting up. It returns the HUD root so that tests can
		/// parent UI under it.
		/// </summary>
		static Transform StartGameScene()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance != null && StoreManager.instance != null));
			Engine.Steps(2);
			return HUDManager.instance.transform;
		}

		/// <summary>
		/// GameObject.Find gives null for a missing or inactive object, so reading the label of a
		/// screen that is not shown throws instead of returning text.
		/// </summary>
		static string Label(string path) { return GameObject.Find(path).GetComponent<Text>().text; }

		/// <summary>
		/// An ID the vehicle set knows (index above -1) is checked as a vehicle; any other ID is
		/// looked up as a costume.
		/// </summary>
		static bool Owned(string productId)
		{
			int vehicle = VehicleInfoSet.instance.GetIndex(productId);
			return vehicle > -1 ? GameData.GetVehiclePurchased(vehicle) : GameData.GetCostumePurchased(CostumeInfoSet.instance.GetIndex(productId));
		}

		// The coin shop's product rows on show, by their price.
		static GameObject Row(string price)
		{
			// SingleOrDefault gives null when no row shows the price and throws when two rows do,
			// so each price must appear on one row only.
			return GameObject.Find(IAPShop + "/Scrollview/Viewport/Content").transform.GetChildren(false)
				.Select(row => row.gameObject).SingleOrDefault(row => row.transform.Find("Price").GetComponent<Text>().text == price);
		}

		[Fact]
		public void TheCoinShopListsTheStoresPricesAppliesOnlyApprovedPurchases()
		{
			ReturningPlayer();
			StartGameScene();
			Assert.True(PointerInput.Click("HUD/StartScreen/IAPShop"));
			// Waits up to 20 steps for the product list to appear; by then the Loading placeholder
			// must be gone.
			Assert.True(Engine.StepUntil(() => GameObject.Find(IAPShop + "/Scrollview/Viewport/Content") != null, 20));
			Assert.Null(GameObject.Find(IAPShop + "/Scrollview/Viewport/Loading"));

			// Only what the store prices is offered.
			var content = GameObject.Find(IAPShop + "/Scrollview/Viewport/Content").transform;
			// The prices are sorted so the check does not depend on row order. The starter pack
			// has a price in the file but is not a coin-shop row.
			Assert.Equal(new[] { "0.99 EUR", "2.99 EUR" }, content.GetChildren(false).Select(row => row.Find("Price").GetComponent<Text>().text).OrderBy(p => p));
			Assert.Equal(Translation.Format("fb.coins.1", 1000), Row("0.99 EUR").transform.Find("Text").GetComponent<Text>().text);

			// The store refuses: no coins, and the screen takes presses again.
			int coins = GameData.GetTotalCoinCount();
			var screen = GameObject.Find(IAPShop).GetComponent<CanvasGroup>();
			Assert.True(PointerInput.Click(Row("0.99 EUR")));
			// Once the refused purchase has settled, the screen's CanvasGroup accepts input again;
			// that is the signal to wait for before checking the status text and the coins.
			Assert.True(Engine.StepUntil(() => screen.interactable, 20));
			Assert.Equal(Translation.Get("iap.transactionfailed"), Label(IAPShop + "/TransactionStatus/Text"));
			Assert.Equal(coins, GameData.GetTotalCoinCount());

			// Approved by this test: the coins are added and saved.
			UnityPurchasing.ApproveNextPurchaseForTest("fb.coins.1");
			Assert.True(PointerInput.Click(Row("0.99 EUR")));
			Assert.True(Engine.StepUntil(() => GameData.GetTotalCoinCount() == coins + 1000, 20));
			Assert.True(screen.interactable);
			SavedWith(() => GameData.GetTotalCoinCount() == coins + 1000);

			// Ad removal bought: its row goes.
			UnityPurchasing.ApproveNextPurchaseForTest(GameData.UNLOCK_ADS_PRODUCT_ID);
			Assert.True(PointerInput.Click(Row("2.99 EUR")));
			Assert.True(Engine.StepUntil(() => GameData.HasPaidToRemoveAds(), 20));
			// Once ads are paid for, no row shows 2.99 EUR, so Row returns null.
			Assert.Null(Row("2.99 EUR"));

			Assert.True(PointerInput.Click(IAPShop + "/Back"));
			Assert.Null(GameObject.Find(IAPShop));
			Assert.NotNull(GameObject.Find("HUD/StartScreen"));

			// The power-ups' shop button leads here too, and Back returns there.
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Empty"));
			Assert.True(PointerInput.Click("HUD/PowerupSelectScreen/Panel/Items/LMG/Options/Shop"));
			Assert.True(Engine.StepUntil(() => Row("0.99 EUR") != null, 20));
			Assert.True(PointerInput.Click(IAPShop + "/Back"));
			Assert.NotNull(GameObject.Find("HUD/PowerupSelectScreen"));
			NoExceptionsLogged();
		}

		[Fact]
		public void TheShopsPacksTabShowsTodaysPacksOpensOneAndAnApprovedPurchaseGivesItsItems()
		{
			StartGameScene();
			var valid = PurchasePacks.GetAllValidPacks();
			// The swipe checks need a second pack to move to.
			Assert.True(valid.Length > 1);
			Assert.True(PointerInput.Click("HUD/StartScreen/Shop"));
			Engine.Step();
			Assert.True(PointerInput.Click("HUD/ShopPanel/Main/Screens/Packs"));
			Engine.Step();

			// The carousel instead of the vehicles, swiped to the next pack and back.
			Assert.Null(GameObject.Find("HUD/ShopPanel/VehicleShop"));
			Assert.Equal(valid[0].title, Label(Carousel + "/Item/Text"));
			Assert.Null(GameObject.Find(Carousel + "/NoPacks"));
			Assert.NotNull(GameObject.Find(Carousel + "/PackRack/PackDiorama(Clone)"));
			// Dragging 250 px left over 10 steps moves the carousel to the next pack; dragging the
			// same distance right brings it back.
			PointerInput.Drag(Carousel + "/DragInput", new Vector2(-250f, 0f), 10);
			Assert.True(Engine.StepUntil(() => Label(Carousel + "/Item/Text") == valid[1].title, 60));
			PointerInput.Drag(Carousel + "/DragInput", new Vector2(250f, 0f), 10);
			Assert.True(Engine.StepUntil(() => Label(Carousel + "/Item/Text") == valid[0].title, 60));

			// The pack's page: title, items, the store's price.
			var pack = valid[0];
			Assert.True(PointerInput.Click(Carousel + "/ViewPack"));
			// The Buy label stays empty until the store's price arrives, so the wait ends on the
			// first non-empty text.
			Assert.True(Engine.StepUntil(() => Label(Page + "/Buy/Text") != "", 20));
			Assert.Equal(pack.title, Label(Page + "/Title"));
			// The Items label has one line for each product ID in the pack.
			Assert.Equal(pack.productIDs.Length, Label(Page + "/Items").Split('\n').Length);
			Assert.Equal("4.99 EUR", Label(Page + "/Buy/Text"));
			var packs = GameObject.Find(Carousel).GetComponentInChildren<AllPacksScreen>();
			// GetPackID maps an item's product ID back to the ID of the pack holding it, and gives
			// null for an ID no pack holds.
			Assert.Equal(pack.productID, packs.GetPackID(pack.productIDs[0]));
			Assert.Null(packs.GetPackID("no.such.item"));

			// The store refuses: nothing owned, the button is back.
			Assert.True(PointerInput.Click(Page + "/Buy"));
			// The Buy button comes back interactable once the refused purchase has settled.
			Assert.True(Engine.StepUntil(() => GameObject.Find(Page + "/Buy").GetComponent<Button>().interactable, 20));
			Assert.All(pack.productIDs, id => Assert.False(Owned(id)));

			// Approved by this test: every item of the pack is owned.
			UnityPurchasing.ApproveNextPurchaseForTest(pack.productID);
			Assert.True(PointerInput.Click(Page + "/Buy"));
			// Waits until every item of the pack is owned.
			Assert.True(Engine.StepUntil(() => pack.productIDs.All(Owned), 20));
			Assert.Equal(Translation.Get("iap.purchasesuccessful"), Label(Page + "/TransactionStatus/Text"));

			Assert.True(PointerInput.Click(Page + "/Back"));
			Assert.Null(GameObject.Find(Page));
			NoExceptionsLogged();
		}

		[Fact]
		public void BackFromAPacksItemInTheShopTheStartScreenOpensThePackAgain()
		{
			StartGameScene();
			var pack = PurchasePacks.GetAllValidPacks()[0];
			// The shop opened on an item of the pack, as its page's item link would.
			ShopManager.OpenPackItem(0, VehicleInfoSet.instance.GetIndex(pack.productIDs[0]), pack.productID, true);
			Engine.Steps(2);
			Assert.NotNull(GameObject.Find("HUD/ShopPanel/VehicleShop"));

			Assert.True(PointerInput.Click("HUD/ShopPanel/Main/Screens/Return"));
			// Return goes by way of the start screen, which reopens the pack page and then clears
			// StartScreen.bShowPackOnOpen.
			Engine.Steps(3);
			Assert.Equal(pack.title, Label(Page + "/Title"));
			Assert.False(StartScreen.bShowPackOnOpen);
			NoExceptionsLogged();
		}

		[Fact]
		public void ThePurchaseDialogOffersCoinsOrCashAndReportsTheChoice()
		{
			var hud = StartGameScene();
			// 300 coins is enough to pay the 250-coin price below.
			GameData.AddMissionCoins(300);
			var view = Object.Instantiate(Resources.Load<GameObject>("Brakes/UI/Dialogs/PurchaseDialog"), hud);
			view.name = "PurchaseDialog";
			var dialog = view.GetComponent<PurchaseDialog>();
			int result = -1;

			// The callback gets 1 when coins are chosen and 2 when cash is chosen; choosing either
			// one hides the dialog.
			dialog.Show(true, true, 250, "1.99 EUR", "Rocket", r => result = r);
			Assert.Equal("250", Label("HUD/PurchaseDialog/Dialog/CoinPurchase/Button/Text"));
			Assert.Equal("300", Label("HUD/PurchaseDialog/Dialog/CoinPurchase/YourCoins/Coins/Text"));
			Assert.Equal("1.99 EUR", Label("HUD/PurchaseDialog/Dialog/CashPurchase/Button/Text"));
			Assert.Contains("Rocket", Label("HUD/PurchaseDialog/Dialog/ItemName"));
			Assert.True(PointerInput.Click("HUD/PurchaseDialog/Dialog/CoinPurchase/Button"));
			Assert.Equal(1, result);
			Assert.False(view.activeSelf);

			dialog.Show(true, true, 250, "1.99 EUR", "Rocket", r => result = r);
			Assert.True(PointerInput.Click("HUD/PurchaseDialog/Dialog/CashPurchase/Button"));
			Assert.Equal(2, result);

			// Cancel reports nothing; too few coins leaves only cash.
			result = -1;
			dialog.Show(true, true, 250, "1.99 EUR", "Rocket", r => result = r);
			Assert.True(PointerInput.Click("HUD/PurchaseDialog/Dialog/Cancel"));
			Assert.Equal(-1, result);
			// With a null price and the second flag false there is no cash section. The 400-coin
			// price is more than the 300 coins held, so the coin button is disabled.
			dialog.Show(true, false, 400, null, "Rocket", r => result = r);
			Assert.Null(GameObject.Find("HUD/PurchaseDialog/Dialog/CashPurchase"));
			Assert.False(GameObject.Find("HUD/PurchaseDialog/Dialog/CoinPurchase/Button").GetComponent<Button>().interactable);
			NoExceptionsLogged();
		}
	}
}
