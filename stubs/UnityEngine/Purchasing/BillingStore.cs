// Stand-in for Unity IAP (billing), written from the project's callers: the store itself. It lists the
// products the game defined, priced from the price list file (UnityPurchasing.priceListPath), and answers
// asynchronously, on a later frame, as a store does. Every purchase answers unpaid
// (OnPurchaseFailed(UserCancelled)) unless a test approved it with UnityPurchasing.ApproveNextPurchaseForTest;
// an approved non-consumable is owned by the phone's store account (the account file in the data folder): when
// the store opens it comes with a receipt, as Google Play hands owned products back, and RestoreTransactions
// delivers it again. Nothing else has a receipt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine.Purchasing
{
	internal class BillingStore : IStoreController, IExtensionProvider, IAppleExtensions
	{
		static readonly List<string> approvals = new List<string>();

		readonly IStoreListener listener;
		readonly ProductCollection m_Products = new ProductCollection();
		readonly List<Product> pending = new List<Product>();
		Product purchaseInFlight;

		BillingStore(IStoreListener listener) { this.listener = listener; }

		public ProductCollection products { get { return m_Products; } }

		internal static void Open(IStoreListener listener, IEnumerable<ProductDefinition> definitions)
		{
			var store = new BillingStore(listener);
			store.AddProducts(definitions);
			BillingPump.Post(() => listener.OnInitialized(store, store));
		}

		internal static void Approve(string productId)
		{
			if (string.IsNullOrEmpty(productId))
				throw new ArgumentException("A product id is needed", "productId");
			approvals.Add(productId);
		}

		internal static void ForgetApprovals() { approvals.Clear(); }

		static bool TakeApproval(string productId)
		{
			return approvals.Remove(productId);
		}

		// ---- Products and prices ---------------------------------------------------------------------

		void AddProducts(IEnumerable<ProductDefinition> definitions)
		{
			var prices = PriceList.Read(UnityPurchasing.PriceListFile);
			var owned = Account();
			foreach (var definition in definitions)
			{
				var product = m_Products.WithID(definition.id);
				if (product == null)
				{
					product = new Product(definition, prices.MetadataFor(definition.id));
					if (definition.type == ProductType.NonConsumable && owned.ContainsKey(definition.id))
						product.receipt = "{\"Store\":\"GooglePlay\",\"TransactionID\":\"" + owned[definition.id] + "\"}";
					m_Products.Add(product);
				}
				else
					product.metadata = prices.MetadataFor(definition.id);
			}
		}

		public void FetchAdditionalProducts(HashSet<ProductDefinition> additionalProducts, Action successCallback, Action<InitializationFailureReason> failCallback)
		{
			var definitions = new List<ProductDefinition>(additionalProducts ?? new HashSet<ProductDefinition>());
			BillingPump.Post(() =>
			{
				AddProducts(definitions);
				if (successCallback != null)
					successCallback();
			});
		}

		// ---- Purchases -------------------------------------------------------------------------------

		public void InitiatePurchase(string productId)
		{
			var product = m_Products.WithID(productId);
			if (product == null)
			{
				Debug.LogWarning("Unable to purchase unknown product with id: " + productId);
				return;
			}
			if (purchaseInFlight != null)
			{
				BillingPump.Post(() => listener.OnPurchaseFailed(product, PurchaseFailureReason.ExistingPurchasePending));
				return;
			}
			purchaseInFlight = product;
			BillingPump.Post(() =>
			{
				purchaseInFlight = null;
				if (!TakeApproval(productId))
				{
					listener.OnPurchaseFailed(product, PurchaseFailureReason.UserCancelled);
					return;
				}
				string transactionId = Guid.NewGuid().ToString("N");
				if (product.definition.type == ProductType.NonConsumable)
				{
					var owned = Account();
					owned[productId] = transactionId;
					File.WriteAllText(AccountFile, JsonSerializer.Serialize(owned));
				}
				Deliver(product, transactionId);
			});
		}

		void Deliver(Product product, string transactionId)
		{
			product.transactionID = transactionId;
			var result = listener.ProcessPurchase(new PurchaseEventArgs(product));
			if (result == PurchaseProcessingResult.Pending)
			{
				if (!pending.Contains(product))
					pending.Add(product);
			}
			else
				product.transactionID = null;
		}

		public void ConfirmPendingPurchase(Product product)
		{
			if (product == null)
			{
				Debug.Log("Unable to confirm purchase with null Product");
				return;
			}
			pending.Remove(product);
			product.transactionID = null;
		}

		// ---- Extensions ------------------------------------------------------------------------------

		public T GetExtension<T>() where T : IStoreExtension
		{
			if (this is T extension)
				return extension;
			throw new ArgumentException("The store has no extension " + typeof(T).Name);
		}

		public void RestoreTransactions(Action<bool> callback)
		{
			BillingPump.Post(() =>
			{
				var owned = Account();
				foreach (var product in m_Products.all)
					if (owned.ContainsKey(product.definition.id))
						Deliver(product, owned[product.definition.id]);
				if (callback != null)
					callback(true);
			});
		}

		// ---- The phone's store account ---------------------------------------------------------------

		// The non-consumables the account owns, {"<product id>": "<transaction id>"}, in "iap-account.json" in the
		// data folder; absent: none.
		static string AccountFile { get { return Path.Combine(Application.persistentDataPath, "iap-account.json"); } }

		static Dictionary<string, string> Account()
		{
			return File.Exists(AccountFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(AccountFile)) : new Dictionary<string, string>();
		}

		// ---- The price list --------------------------------------------------------------------------

		// {"currency": "USD", "products": {"<product id>": {"price": 0.99, "currency": "EUR", "priceString": "...",
		//  "title": "...", "description": "..."}}}: every key but "price" optional; a product's currency
		// overrides the list's. The price string is the store's: "0.99 USD" unless the list gives one.
		class PriceList
		{
			string currency = "";
			readonly Dictionary<string, JsonElement> entries = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

			public static PriceList Read(string path)
			{
				var list = new PriceList();
				if (!File.Exists(path))
					return list;
				try
				{
					using (var document = JsonDocument.Parse(File.ReadAllText(path)))
					{
						var root = document.RootElement;
						JsonElement value;
						if (root.TryGetProperty("currency", out value) && value.ValueKind == JsonValueKind.String)
							list.currency = value.GetString();
						if (root.TryGetProperty("products", out value) && value.ValueKind == JsonValueKind.Object)
							foreach (var entry in value.EnumerateObject())
								list.entries[entry.Name] = entry.Value.Clone();
					}
				}
				catch (JsonException e)
				{
					Debug.LogWarning("Store price list " + path + " is not valid JSON: " + e.Message);
				}
				return list;
			}

			public ProductMetadata MetadataFor(string productId)
			{
				JsonElement entry;
				if (!entries.TryGetValue(productId, out entry) || entry.ValueKind != JsonValueKind.Object)
					return new ProductMetadata("", "", "", "", 0m);

				string code = Text(entry, "currency") ?? currency;
				decimal price = 0m;
				JsonElement value;
				bool priced = entry.TryGetProperty("price", out value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out price);
				string priceString = Text(entry, "priceString");
				if (priceString == null)
					priceString = priced ? (price.ToString("0.00", CultureInfo.InvariantCulture) + (code.Length > 0 ? " " + code : "")) : "";
				return new ProductMetadata(priceString, Text(entry, "title") ?? "", Text(entry, "description") ?? "", priced ? code : "", priced ? price : 0m);
			}

			static string Text(JsonElement entry, string key)
			{
				JsonElement value;
				return entry.TryGetProperty(key, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
			}
		}
	}

	// The store's own hidden object (as Unity IAP keeps one): it runs the store's answers on the frames
	// after they were asked for, and survives scene loads. Destroyed with the engine (Engine.Reset),
	// taking the unanswered calls and the test's unused approvals with it.
	internal class BillingPump : MonoBehaviour
	{
		static BillingPump instance;
		readonly List<Action> queue = new List<Action>();

		internal static void Post(Action action)
		{
			if (instance == null)
			{
				var go = new GameObject("IAPUtil");
				go.hideFlags = HideFlags.HideAndDontSave;
				DontDestroyOnLoad(go);
				instance = go.AddComponent<BillingPump>();
			}
			instance.queue.Add(action);
		}

		void Update()
		{
			var due = queue.ToArray();
			queue.Clear();
			foreach (var action in due)
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		void OnDestroy()
		{
			if (instance == this)
			{
				instance = null;
				BillingStore.ForgetApprovals();
			}
		}
	}
}
