/*
 * Tests StoreManager against the billing layer. The constructor writes an iap-prices.json that
 * prices only the car product and replaces any live StoreManager with one selling a fresh car id
 * and a fresh coins id. It also subscribes to transaction updates. Products() fetches the product
 * map, and the tests then request payments and compare the recorded updates and analytics events.
 * Dispose unsubscribes first, because the static event would otherwise keep feeding this
 * instance's list during later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;
using Object = UnityEngine.Object;

namespace Brakes.Tests
{
	// StoreManager as the shops use it, over the billing stand-in. Each test defines products of its own,
	// since StoreManager keeps what the store said in static caches.
	public class StoreManagerTests : EngineTest
	{
		readonly List<string> updates = new List<string>();
		readonly StoreManager.TransactionUpdateHandler onUpdate;
		readonly string car = "test.car." + Guid.NewGuid().ToString("N");
		readonly string coins = "test.coins." + Guid.NewGuid().ToString("N");

		public StoreManagerTests()
		{
			// Each update is stored as "id state", such as "<coins id> Purchasing", which is the
			// form the tests compare against.
			onUpdate = (id, state) => updates.Add(id + " " + state);
			StoreManager.TransactionUpdateEvent += onUpdate;
			UnityEngine.Analytics.Analytics.events.Clear();
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"),
				"{\"currency\": \"EUR\", \"products\": {\"" + car + "\": {\"price\": 1.99, \"title\": \"Rocket car\"}}}");
			new GameObject("Global").AddComponent<Global>();
			// The start may have opened the store with the game's products already; this test's store sells its own.
			if (StoreManager.instance != null)
			{
				Object.DestroyImmediate(StoreManager.instance);
				StoreManager.instance = null;
			}
			// The first delegate supplies the car id and the second the coins id. Since only the
			// car has a price in the JSON, coins later comes back with "" and 0.
			StoreManager.Create(() => new[] { car }, () => new[] { coins });
		}

		public override void Dispose()
		{
			StoreManager.TransactionUpdateEvent -= onUpdate;
			base.Dispose();
		}

		Dictionary<string, StoreProduct> Products()
		{
			Dictionary<string, StoreProduct> products = null;
			StoreManager.GetStoreProducts(new[] { car, coins }, answer => products = answer);
			// products stays null until the store's callback runs, so the test fails if no answer
			// arrives within 10 steps.
			Assert.True(Engine.StepUntil(() => products != null, 10));
			return products;
		}

		List<string> AnalyticsSaid(string eventName)
		{
			return UnityEngine.Analytics.Analytics.events.FindAll(e => e.name == eventName).ConvertAll(e => e.ToString());
		}

		[Fact]
		public void ListsTheProductsWithTheStoresPrices()
		{
			var products = Products();
			Assert.Equal("1.99 EUR", products[car].price);
			Assert.Equal(1.99m, products[car].localizedPrice);
			Assert.Equal("EUR", products[car].priceCurrencyCode);
			Assert.Equal("Rocket car", products[car].localizedTitle);
			Assert.Equal("", products[coins].price);
			Assert.Equal(0m, products[coins].localizedPrice);
			Assert.Same(products[car], StoreManager.GetCachedProductInfo(car, DateTime.UtcNow));
			NoExceptionsLogged();
		}

		[Fact]
		public void APurchaseTheStoreRefusesReportsCancelled()
		{
			Products();
			Assert.True(StoreManager.RequestProductPayment(coins));
			Assert.True(Engine.StepUntil(() => updates.Count == 2, 10));
			// StepUntil stops at the second update, and these extra steps check that nothing
			// follows Canceled.
			Engine.Steps(5);
			Assert.Equal(new[] { coins + " Purchasing", coins + " Canceled" }, updates);
			Assert.Empty(AnalyticsSaid("Transaction"));
			Assert.Equal(new[] { "IAP(state=Purchasing, product=" + coins + ")", "IAP(state=Canceled, product=" + coins + ")" }, AnalyticsSaid("IAP"));
			NoExceptionsLogged();
		}

		[Fact]
		public void APurchaseTheTestApprovesIsAppliedAndRestoredLater()
		{
			Products();
			UnityPurchasing.ApproveNextPurchaseForTest(car);
			Assert.True(StoreManager.RequestProductPayment(car));
			Assert.True(Engine.StepUntil(() => updates.Count == 2, 10));
			Assert.Equal(new[] { car + " Purchasing", car + " Purchased" }, updates);
			Assert.Equal(new[] { "Transaction(product=" + car + ", price=1.99, currency=EUR)" }, AnalyticsSaid("Transaction"));

			// The approval was for one purchase only.
			StoreManager.RequestProductPayment(car);
			// At this point updates holds Purchasing, Purchased, Purchasing and Canceled, so index
			// 3 is the refusal of the second request.
			Assert.True(Engine.StepUntil(() => updates.Count == 4, 10));
			Assert.Equal(car + " Canceled", updates[3]);

			bool? restored = null;
			StoreManager.RestorePurchases(ok => restored = ok);
			Assert.True(Engine.StepUntil(() => restored != null, 10));
			Assert.True(restored);
			// Only the updates after the first four come from the restore: exactly one Purchased
			// for the car.
			Assert.Equal(new[] { car + " Purchased" }, updates.GetRange(4, updates.Count - 4));
			NoExceptionsLogged();
		}
	}
}
