// Stand-in for Unity IAP (billing), written from the project's callers: the builder of the product
// definitions and UnityPurchasing.Initialize, which opens the stand-in's store (see BillingStore.cs).
// The store answers every purchase unpaid; ApproveNextPurchaseForTest is a test's own call and nothing
// in the game or the start calls it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public class StandardPurchasingModule : IPurchasingModule
	{
		static StandardPurchasingModule instance;

		StandardPurchasingModule() { }

		public static StandardPurchasingModule Instance()
		{
			if (instance == null)
				instance = new StandardPurchasingModule();
			return instance;
		}
	}

	/// <summary>The products the game defines before it opens the store.</summary>
	public class ConfigurationBuilder
	{
		readonly HashSet<ProductDefinition> m_Products = new HashSet<ProductDefinition>();
		readonly List<ProductDefinition> m_Order = new List<ProductDefinition>();

		ConfigurationBuilder() { }

		public HashSet<ProductDefinition> products { get { return m_Products; } }

		internal IEnumerable<ProductDefinition> orderedProducts { get { return m_Order; } }

		public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest)
		{
			if (first == null)
				throw new ArgumentNullException("first");
			return new ConfigurationBuilder();
		}

		public ConfigurationBuilder AddProduct(string id, ProductType type)
		{
			if (string.IsNullOrEmpty(id))
				throw new ArgumentException("A product needs an id", "id");
			var definition = new ProductDefinition(id, type);
			if (m_Products.Add(definition))
				m_Order.Add(definition);
			return this;
		}
	}

	public static class UnityPurchasing
	{
		/// <summary>
		/// The store's price list: a JSON file, by default "iap-prices.json" in the data folder
		/// (Application.persistentDataPath). Absent, or a product missing from it: the product has no price
		/// (localizedPrice 0, empty price string). Read when the store opens and when products are fetched.
		/// </summary>
		public static string priceListPath;

		internal static string PriceListFile
		{
			get { return priceListPath ?? System.IO.Path.Combine(Application.persistentDataPath, "iap-prices.json"); }
		}

		/// <summary>Opens the store with the builder's products; the listener hears OnInitialized on a later frame.</summary>
		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			if (listener == null)
				throw new ArgumentNullException("listener");
			if (builder == null)
				throw new ArgumentNullException("builder");
			BillingStore.Open(listener, builder.orderedProducts);
		}

		/// <summary>
		/// A test's own call, never the game's: the next purchase of this product id is paid for, so the store
		/// delivers it to ProcessPurchase instead of answering OnPurchaseFailed(UserCancelled).
		/// </summary>
		public static void ApproveNextPurchaseForTest(string productId)
		{
			BillingStore.Approve(productId);
		}
	}
}
