// Stand-in for Unity IAP (billing), written from the project's callers: the listener the game
// implements, the controller and extensions the store hands it, and the store's answers.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public enum InitializationFailureReason
	{
		PurchasingUnavailable = 0,
		NoProductsAvailable = 1,
		AppNotKnown = 2,
	}

	public enum PurchaseFailureReason
	{
		PurchasingUnavailable = 0,
		ExistingPurchasePending = 1,
		ProductUnavailable = 2,
		SignatureInvalid = 3,
		UserCancelled = 4,
		PaymentDeclined = 5,
		DuplicateTransaction = 6,
		Unknown = 7,
	}

	/// <summary>What the game answers for a delivered purchase: done, or hold it until ConfirmPendingPurchase.</summary>
	public enum PurchaseProcessingResult
	{
		Complete = 0,
		Pending = 1,
	}

	public class PurchaseEventArgs
	{
		public Product purchasedProduct { get; private set; }

		internal PurchaseEventArgs(Product purchasedProduct) { this.purchasedProduct = purchasedProduct; }
	}

	/// <summary>Implemented by the game: the store's calls back.</summary>
	public interface IStoreListener
	{
		void OnInitializeFailed(InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
		void OnPurchaseFailed(Product i, PurchaseFailureReason p);
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);
	}

	public interface IStoreController
	{
		ProductCollection products { get; }
		/// <summary>
		/// Unity also accepts a Product or a payload string. Only the id form is here.
		/// </summary>
		void InitiatePurchase(string productId);
		void ConfirmPendingPurchase(Product product);
		void FetchAdditionalProducts(HashSet<ProductDefinition> products, Action successCallback, Action<InitializationFailureReason> failCallback);
	}

	public interface IStoreExtension { }

	public interface IExtensionProvider
	{
		T GetExtension<T>() where T : IStoreExtension;
	}

	public interface IAppleExtensions : IStoreExtension
	{
		/// <summary>Delivers again (ProcessPurchase) every non-consumable the player owns, then reports success.</summary>
		void RestoreTransactions(Action<bool> callback);
	}

	public interface IPurchasingModule { }
}
