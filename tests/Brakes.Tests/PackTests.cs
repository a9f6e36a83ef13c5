using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Brakes.Tests
{
	// J26 the pack carousel and a pack's page, and J7 (part) the purchase dialog, from the start (scene 0 →
	// game scene). The carousel is the project's PackShop view, mounted on the HUD where the shop panel holds it.
	public class PackTests : EngineTest
	{
		public PackTests()
		{
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"),
				"{\"currency\": \"EUR\", \"products\": {\"pack.starter\": {\"price\": 4.99, \"title\": \"Starter Pack\"}}}");
		}

		public override void Dispose()
		{
			// Store ownership lives for the process; forget what this test bought.
			var flags = BindingFlags.NonPublic | BindingFlags.Static;
			foreach (string name in new[] { "costumesIAP", "vehiclesIAP" })
				Array.Clear((byte[])typeof(GameData).GetField(name, flags).GetValue(null));
			foreach (string name in new[] { "adsRemoved", "piggybankOwned", "distanceDoublerOwned" })
				typeof(GameData).GetField(name, flags).SetValue(null, false);
			typeof(GameData).GetField("coinsFromIAP", flags).SetValue(null, 0);
			base.Dispose();
		}

		static Transform StartGameScene()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && HUDManager.instance != null && StoreManager.instance != null));
			Engine.Step();
			return HUDManager.instance.transform;
		}

		static string Label(string path) { return GameObject.Find(path).GetComponent<Text>().text; }

		static bool Owned(string productId)
		{
			int vehicle = VehicleInfoSet.instance.GetIndex(productId);
			return vehicle > -1 ? GameData.GetVehiclePurchased(vehicle) : GameData.GetCostumePurchased(CostumeInfoSet.instance.GetIndex(productId));
		}

		[Fact]
		public void J26_TheCarouselShowsTodaysPacksOpensOneAndAnApprovedPurchaseGivesItsItems()
		{
			var hud = StartGameScene();
			var valid = PurchasePacks.GetAllValidPacks();
			Assert.NotEmpty(valid);
			var shop = (GameObject)Object.Instantiate(Resources.Load<GameObject>("Brakes/UI/PackShop"), hud);
			shop.name = "PackShop";
			shop.SetActive(true);
			Engine.Step();

			Assert.Equal(valid[0].title, Label("HUD/PackShop/Item/Text"));
			Assert.Null(GameObject.Find("HUD/PackShop/NoPacks"));
			Assert.NotNull(GameObject.Find("HUD/PackShop/PackRack/PackDiorama(Clone)"));
			if (valid.Length > 1)
			{
				Assert.True(shop.GetComponent<PackShopUI>().TryIndexCycle(1));
				Assert.Equal(valid[1].title, Label("HUD/PackShop/Item/Text"));
				Assert.True(shop.GetComponent<PackShopUI>().TryIndexCycle(-1));
			}

			// The pack's page: title, items, the store's price.
			var pack = valid[0];
			Assert.True(PointerInput.Click("HUD/PackShop/ViewPack"));
			Assert.True(Engine.StepUntil(() => Label("HUD/PackShop/AllPacksScreen/PackScreen/Buy/Text") != "", 20));
			Assert.Equal(pack.title, Label("HUD/PackShop/AllPacksScreen/PackScreen/Title"));
			Assert.Equal(pack.productIDs.Length, Label("HUD/PackShop/AllPacksScreen/PackScreen/Items").Split('\n').Length);
			Assert.Equal("4.99 EUR", Label("HUD/PackShop/AllPacksScreen/PackScreen/Buy/Text"));
			var packs = shop.GetComponentInChildren<AllPacksScreen>();
			Assert.Equal(pack.productID, packs.GetPackID(pack.productIDs[0]));
			Assert.Equal(pack.title, packs.GetPackName(pack.productID));
			Assert.Null(packs.GetPackID("no.such.item"));

			// The store refuses: nothing owned, the button is back.
			Assert.True(PointerInput.Click("HUD/PackShop/AllPacksScreen/PackScreen/Buy"));
			Assert.True(Engine.StepUntil(() => GameObject.Find("HUD/PackShop/AllPacksScreen/PackScreen/Buy").GetComponent<Button>().interactable, 20));
			Assert.All(pack.productIDs, id => Assert.False(Owned(id)));

			// Approved by this test: every item of the pack is owned.
			UnityPurchasing.ApproveNextPurchaseForTest(pack.productID);
			Assert.True(PointerInput.Click("HUD/PackShop/AllPacksScreen/PackScreen/Buy"));
			Assert.True(Engine.StepUntil(() => pack.productIDs.All(Owned), 20));
			Assert.Equal(Translation.Get("iap.purchasesuccessful"), Label("HUD/PackShop/AllPacksScreen/PackScreen/TransactionStatus/Text"));

			Assert.True(PointerInput.Click("HUD/PackShop/AllPacksScreen/PackScreen/Back"));
			Assert.Null(GameObject.Find("HUD/PackShop/AllPacksScreen/PackScreen"));
			NoExceptionsLogged();
		}

		[Fact]
		public void J7_ThePurchaseDialogOffersCoinsOrCashAndReportsTheChoice()
		{
			var hud = StartGameScene();
			GameData.AddMissionCoins(300);
			var view = (GameObject)Object.Instantiate(Resources.Load<GameObject>("Brakes/UI/Dialogs/PurchaseDialog"), hud);
			view.name = "PurchaseDialog";
			var dialog = view.GetComponent<PurchaseDialog>();
			int result = -1;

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
			dialog.Show(true, false, 400, null, "Rocket", r => result = r);
			Assert.Null(GameObject.Find("HUD/PurchaseDialog/Dialog/CashPurchase"));
			Assert.False(GameObject.Find("HUD/PurchaseDialog/Dialog/CoinPurchase/Button").GetComponent<Button>().interactable);
			NoExceptionsLogged();
		}
	}
}
