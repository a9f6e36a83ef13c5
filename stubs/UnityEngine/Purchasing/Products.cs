// Stand-in for Unity IAP (billing), written from the project's callers: the products a store sells,
// as the store controller lists them (definition, store metadata, receipt).
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public enum ProductType
	{
		Consumable = 0,
		NonConsumable = 1,
		Subscription = 2,
	}

	/// <summary>A product as the game defines it: its id in the store and its type. Equal when the ids are.</summary>
	public class ProductDefinition
	{
		public string id { get; private set; }
		public string storeSpecificId { get; private set; }
		public ProductType type { get; private set; }

		public ProductDefinition(string id, ProductType type) : this(id, id, type) { }

		public ProductDefinition(string id, string storeSpecificId, ProductType type)
		{
			this.id = id;
			this.storeSpecificId = storeSpecificId;
			this.type = type;
		}

		public override bool Equals(object obj)
		{
			var other = obj as ProductDefinition;
			return other != null && string.Equals(id, other.id, StringComparison.Ordinal);
		}

		public override int GetHashCode() { return id == null ? 0 : id.GetHashCode(); }
	}

	/// <summary>What the store says about a product: its price in the player's currency, title and description.</summary>
	public class ProductMetadata
	{
		public string localizedPriceString { get; internal set; }
		public string localizedTitle { get; internal set; }
		public string localizedDescription { get; internal set; }
		public string isoCurrencyCode { get; internal set; }
		public decimal localizedPrice { get; internal set; }

		public ProductMetadata(string priceString, string title, string description, string currencyCode, decimal localizedPrice)
		{
			localizedPriceString = priceString;
			localizedTitle = title;
			localizedDescription = description;
			isoCurrencyCode = currencyCode;
			this.localizedPrice = localizedPrice;
		}
	}

	/// <summary>A product of the store: the game's definition with the store's metadata.</summary>
	public class Product
	{
		public ProductDefinition definition { get; private set; }
		public ProductMetadata metadata { get; internal set; }
		public bool availableToPurchase { get; internal set; }
		/// <summary>The store's id of the transaction being delivered; null when none is.</summary>
		public string transactionID { get; internal set; }
		/// <summary>The store's receipt of an owned non-consumable handed back when the store opened; else null.</summary>
		public string receipt { get; internal set; }
		public bool hasReceipt { get { return !string.IsNullOrEmpty(receipt); } }

		internal Product(ProductDefinition definition, ProductMetadata metadata)
		{
			this.definition = definition;
			this.metadata = metadata;
			availableToPurchase = true;
		}
	}

	/// <summary>The products the store controller knows, in the order they were defined.</summary>
	public class ProductCollection
	{
		readonly List<Product> products = new List<Product>();
		readonly Dictionary<string, Product> byId = new Dictionary<string, Product>(StringComparer.Ordinal);

		public Product[] all { get { return products.ToArray(); } }

		public Product WithID(string id)
		{
			Product product;
			return id != null && byId.TryGetValue(id, out product) ? product : null;
		}

		internal void Add(Product product)
		{
			products.Add(product);
			byId[product.definition.id] = product;
		}
	}
}
