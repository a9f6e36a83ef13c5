using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

namespace Brakes.Tests
{
	// The billing stand-in, heard by a plain store listener.
	public class UnityPurchasingTests : EngineTest
	{
		class Listener : IStoreListener
		{
			public IStoreController controller;
			public IExtensionProvider extensions;
			public readonly List<string> heard = new List<string>();
			public PurchaseProcessingResult answer = PurchaseProcessingResult.Complete;

			public void OnInitializeFailed(InitializationFailureReason error) { heard.Add("init failed " + error); }
			public void OnInitialized(IStoreController c, IExtensionProvider e) { controller = c; extensions = e; heard.Add("initialized"); }
			public void OnPurchaseFailed(Product p, PurchaseFailureReason r) { heard.Add("failed " + p.definition.id + " " + r); }

			public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
			{
				heard.Add("process " + e.purchasedProduct.definition.id + (e.purchasedProduct.hasReceipt ? " with receipt" : ""));
				return answer;
			}
		}

		Listener Open()
		{
			var listener = new Listener();
			var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance())
				.AddProduct("coins.small", ProductType.Consumable)
				.AddProduct("car.rocket", ProductType.NonConsumable);
			UnityPurchasing.Initialize(listener, builder);
			Assert.Empty(listener.heard);
			Engine.Step();
			Assert.Equal(new[] { "initialized" }, listener.heard);
			listener.heard.Clear();
			return listener;
		}

		[Fact]
		public void ProductsArePricedFromThePriceList()
		{
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"),
				"{\"currency\": \"USD\", \"products\": {\"car.rocket\": {\"price\": 2.49, \"title\": \"Rocket\"}}}");
			var store = Open().controller;

			Assert.Equal(new[] { "coins.small", "car.rocket" }, System.Array.ConvertAll(store.products.all, p => p.definition.id));
			var rocket = store.products.WithID("car.rocket").metadata;
			Assert.Equal(2.49m, rocket.localizedPrice);
			Assert.Equal("2.49 USD", rocket.localizedPriceString);
			Assert.Equal("Rocket", rocket.localizedTitle);
			var coins = store.products.WithID("coins.small");
			Assert.Equal(0m, coins.metadata.localizedPrice);
			Assert.Equal("", coins.metadata.localizedPriceString);
			Assert.False(coins.hasReceipt);
		}

		[Fact]
		public void PurchasesAnswerUnpaidUnlessTheTestApprovesOne()
		{
			var listener = Open();
			listener.controller.InitiatePurchase("coins.small");
			Assert.Empty(listener.heard);
			Engine.Step();
			Assert.Equal(new[] { "failed coins.small UserCancelled" }, listener.heard);

			UnityPurchasing.ApproveNextPurchaseForTest("coins.small");
			listener.controller.InitiatePurchase("coins.small");
			Engine.Step();
			listener.controller.InitiatePurchase("coins.small");
			Engine.Step();
			Assert.Equal(new[] { "failed coins.small UserCancelled", "process coins.small", "failed coins.small UserCancelled" }, listener.heard);
		}

		[Fact]
		public void RestoreDeliversOwnedNonConsumablesAgain()
		{
			var listener = Open();
			bool? restored = null;
			listener.extensions.GetExtension<IAppleExtensions>().RestoreTransactions(ok => restored = ok);
			Engine.Step();
			Assert.True(restored);
			Assert.Empty(listener.heard);

			UnityPurchasing.ApproveNextPurchaseForTest("car.rocket");
			UnityPurchasing.ApproveNextPurchaseForTest("coins.small");
			listener.controller.InitiatePurchase("car.rocket");
			Engine.Step();
			listener.controller.InitiatePurchase("coins.small");
			Engine.Step();
			listener.heard.Clear();
			restored = null;
			listener.extensions.GetExtension<IAppleExtensions>().RestoreTransactions(ok => restored = ok);
			Engine.Step();
			Assert.True(restored);
			Assert.Equal(new[] { "process car.rocket" }, listener.heard);
		}
	}
}
