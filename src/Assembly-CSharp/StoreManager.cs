/*
 * Wraps Unity IAP for the game. Create registers product ids, with an optional suffix appended,
 * and starts store initialization with this component as the listener. OnInitialized then stores
 * the controller, and Refresh fills a static cache of localized product info and reapplies owned
 * non-consumables. Purchases go out through RequestProductPayment and come back through
 * ProcessPurchase or OnPurchaseFailed, where the suffix is stripped before GameData, Analytics and
 * TransactionUpdateEvent see the id. GetStoreProducts queues requests for product info and answers
 * them from the cache, asking the store for more when an entry is missing or stale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Class deals with IAPs
/// </summary>
public class StoreManager : MonoBehaviour, IStoreListener
{
    /// <summary>
    /// Appended to ids when Create registers products and when RequestProductPayment starts a
    /// purchase. It is stripped from store ids that end with it, so game code deals with bare ids;
    /// with suffix ".x", "gems" is registered as "gems.x". It must be set before Create for
    /// registration to use it.
    /// </summary>
    public static string identifierSuffix;
    public static StoreManager instance;

    private IStoreController controller;
    private IExtensionProvider extensions;
    /// <summary>
    /// Becomes true once OnInitialized has stored the controller; methods that need the store check
    /// it and return early before then.
    /// </summary>
    private bool isInitalised { get { return controller != null; } }

    private static Action<InitializationFailureReason> initFailHandler;

    public static void Create(Func<string[]> GetNonConsumableProductIds = null, Func<string[]> GetConsumableProductIds = null)
    {
        // Repeated calls do nothing, so only the product lists given to the first call are
        // registered.
        if (instance != null) { return; }
        instance = Global.instance.gameObject.AddComponent<StoreManager>();

        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        bool hasSpecifier = !string.IsNullOrEmpty(identifierSuffix);

        if (GetNonConsumableProductIds != null)
        {
            var non_consumables = GetNonConsumableProductIds();
            for (int i = 0; i < non_consumables.Length; i++)
            {
                // The definition set keeps the bare id, while the builder gets the suffixed id
                // that the store knows.
                productDefinitions.Add(new ProductDefinition(non_consumables[i], ProductType.NonConsumable));

                string identifierKey = non_consumables[i] + (hasSpecifier ? identifierSuffix : string.Empty);
                builder.AddProduct(identifierKey, ProductType.NonConsumable);
            }
        }

        if (GetConsumableProductIds != null)
        {
            var consumables = GetConsumableProductIds();
            for (int i = 0; i < consumables.Length; i++)
            {
                productDefinitions.Add(new ProductDefinition(consumables[i], ProductType.Consumable));

                string identifierKey = consumables[i] + (hasSpecifier ? identifierSuffix : string.Empty);
                builder.AddProduct(identifierKey, ProductType.Consumable);
            }
        }

        UnityPurchasing.Initialize(instance, builder);
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
    }

    /// <summary>
    /// Returning Complete tells the store the item was delivered. Pending keeps the transaction
    /// open with the store.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        bool hasSpecifier = !string.IsNullOrEmpty(identifierSuffix);
        string productIdentifier = e.purchasedProduct.definition.id;
        if (hasSpecifier && DraranorString.EndsWith(productIdentifier, identifierSuffix))
        { productIdentifier = productIdentifier.Substring(0, productIdentifier.Length - identifierSuffix.Length); }
        var type = e.purchasedProduct.definition.type;
        if (type == ProductType.Consumable)
        {
            // When this returns false, the transaction stays Pending and the same event is
            // replayed one real-time second later, unaffected by time scale.
            var didApply = GameData.ApplyConsumable(productIdentifier, 1L);
            if (!didApply)
            {
                //game is not ready to receive the transaction. Ask Unity to hold.
                Global.After(new WaitForSecondsRealtime(1f), () =>
                {
                    // The retry calls this method again. If that also fails, it schedules its own
                    // retry and reports Deferred, so the loop repeats every second until
                    // ApplyConsumable succeeds. Only the successful pass confirms the pending
                    // purchase with the controller.
                    if (ProcessPurchase(e) == PurchaseProcessingResult.Complete)
                    {
                        controller.ConfirmPendingPurchase(e.purchasedProduct);
                    }
                    else
                    {
                        if (TransactionUpdateEvent != null)
                            TransactionUpdateEvent(productIdentifier, SKPaymentTransactionState.Deferred);
                    }
                });
                return PurchaseProcessingResult.Pending;
            }
        }
        else if (type == ProductType.NonConsumable)
        {
            GameData.ApplyNonConsumable(productIdentifier);
        }
        else
        {
            return PurchaseProcessingResult.Pending; //Unknown product type, just ask unity to keep holding it until we know about it.
        }
        // Analytics and the Purchased event run only for purchases that were applied; a retried
        // consumable reaches here on the pass that succeeds.
        Analytics.IAPEvent(SKPaymentTransactionState.Purchased.ToString(), productIdentifier);
        Analytics.Transaction(productIdentifier, e.purchasedProduct.metadata.localizedPrice, e.purchasedProduct.metadata.isoCurrencyCode, e.purchasedProduct.receipt, null);

        if (TransactionUpdateEvent != null)
            TransactionUpdateEvent(productIdentifier, SKPaymentTransactionState.Purchased);

        return PurchaseProcessingResult.Complete;
    }

    /// <summary>
    /// Strips the suffix as ProcessPurchase does. A user cancellation becomes Canceled and every
    /// other reason becomes Failed, and the result goes to analytics and then to listeners.
    /// </summary>
    public void OnPurchaseFailed(Product product, PurchaseFailureReason failReason)
    {
        bool hasSpecifier = !string.IsNullOrEmpty(identifierSuffix);
        string productIdentifier = product.definition.id;
        if (hasSpecifier && DraranorString.EndsWith(productIdentifier, identifierSuffix))
        { productIdentifier = productIdentifier.Substring(0, productIdentifier.Length - identifierSuffix.Length); }

        SKPaymentTransactionState transactionState = SKPaymentTransactionState.Failed;
        if (failReason == PurchaseFailureReason.UserCancelled)
        { transactionState = SKPaymentTransactionState.Canceled; }
        Analytics.IAPEvent(transactionState.ToString(), productIdentifier);

        if (TransactionUpdateEvent != null)
            TransactionUpdateEvent(productIdentifier, transactionState);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        this.extensions = extensions;
        this.controller = controller;
        Refresh();
    }

    /// <summary>
    /// Maps each requested id to its cached info, or to null when it is not cached. Unlike
    /// GetCachedProductInfos, it does not check expiry.
    /// </summary>
    private Dictionary<string, StoreProduct> GetProducts(string[] productIds)
    {
        Dictionary<string, StoreProduct> result = new Dictionary<string, StoreProduct>();
        for (int i = 0; i < productIds.Length; ++i)
        {
            if (cachedStoreProducts.ContainsKey(productIds[i]))
            {
                result[productIds[i]] = cachedStoreProducts[productIds[i]];
            }
            else
            {
                result[productIds[i]] = null;
            }
        }


        return result;
    }

    public static event TransactionUpdateHandler TransactionUpdateEvent;

    public static void EnableAppReceiptRefresh()
    {
        //Used on iOS to fetch the app receipt. Unneeded on Android
    }

    /// <summary>
    /// Rebuilds a cache entry for each product the controller lists, keyed by bare id and valid for
    /// 15 minutes. Products with a receipt that are non-consumable are applied to GameData again on
    /// every refresh. Afterwards the head of the request queue is tried again, which is how
    /// requests waiting on RequestProducts get answered.
    /// </summary>
    private void Refresh()
    {
        foreach (var item in controller.products.all)
        {
            StoreProduct info = new StoreProduct();
            string identifier = item.definition.id;
            bool hasSpecifier = !string.IsNullOrEmpty(identifierSuffix);
            if (hasSpecifier && DraranorString.EndsWith(identifier, identifierSuffix))
            { identifier = identifier.Substring(0, identifier.Length - identifierSuffix.Length); }

            if (item.hasReceipt && item.definition.type == ProductType.NonConsumable)
            {
                GameData.ApplyNonConsumable(identifier);
            }

            info.productIdentifier = identifier;
            info.localizedTitle = item.metadata.localizedTitle;
            info.localizedDescription = item.metadata.localizedDescription;
            info.localizedPrice = item.metadata.localizedPrice;
            info.price = item.metadata.localizedPriceString;
            info.priceCurrencyCode = item.metadata.isoCurrencyCode;
            cachedStoreProducts[identifier] = info;
            info.validTil = DateTime.UtcNow.AddMinutes(15);
        }

        if (productRequestQueue.Count > 0)
        {
            IssueNextProductRequest();
        }
    }

    /// <summary>
    /// Before initialization this does nothing; the Refresh run by OnInitialized then serves the
    /// queue. The fetch passes every registered definition. Success refreshes the cache. The
    /// failure callback is empty, so a waiting request stays at the head of the queue until
    /// GetStoreProducts times it out.
    /// </summary>
    private void RequestProducts()
    {
        if (!isInitalised) { return; }

        controller.FetchAdditionalProducts(productDefinitions, () =>
        {
            Refresh();
        }, (reason) =>
        {
        });
    }

    private void Awake()
    {
    }

    private static HashSet<ProductDefinition> productDefinitions = new HashSet<ProductDefinition>();

    private class ProductRequest
    {
        public DateTime timeout;
        public string[] productIds;
        public StoreProductHandler handler;
    }

    private static Queue<ProductRequest> productRequestQueue = new Queue<ProductRequest>();
    private static Dictionary<string, StoreProduct> cachedStoreProducts = new Dictionary<string, StoreProduct>();

    /// <summary>
    /// Returns null when the id was never cached or its entry expired before validAtTime. An entry
    /// refreshed at time T is valid until T plus 15 minutes, so asking for T plus 20 minutes gives
    /// null.
    /// </summary>
    public static StoreProduct GetCachedProductInfo(string productId, DateTime validAtTime)
    {
        if (!cachedStoreProducts.ContainsKey(productId))
        { return null; }
        var product = cachedStoreProducts[productId];
        if (product.validTil.CompareTo(validAtTime) < 0)
        { return null; }

        return product;
    }

    /// <summary>
    /// All-or-nothing: it returns null as soon as any id is missing or expired, so a handler served
    /// from here gets every id it asked for, all unexpired.
    /// </summary>
    private static Dictionary<string, StoreProduct> GetCachedProductInfos(string[] product_ids)
    {
        var products = new Dictionary<string, StoreProduct>(product_ids.Length);
        var now = DateTime.UtcNow;
        for (int i = 0; i < product_ids.Length; ++i)
        {
            if (!cachedStoreProducts.ContainsKey(product_ids[i])) { return null; }
            var product = cachedStoreProducts[product_ids[i]];
            if (product.validTil.CompareTo(now) < 0) { return null; }
            products[product_ids[i]] = product;
        }

        return products;
    }

    /// <summary>
    /// Serves the head request from the cache when it can, then recursively serves any following
    /// requests that are also fully cached. The first request that is not cached triggers a store
    /// fetch and stays at the head. Dequeue runs after the handler, so a GetStoreProducts call made
    /// inside a handler only enqueues, and the recursion below then issues that request.
    /// </summary>
    private static void IssueNextProductRequest()
    {
        var request = productRequestQueue.Peek();

        var products = GetCachedProductInfos(request.productIds);
        if (products != null)
        {
            request.handler(products);
            productRequestQueue.Dequeue();
            if (productRequestQueue.Count > 0)
            {
                IssueNextProductRequest();
            }
            return;
        }

        instance.RequestProducts();
    }

    /// <summary>
    /// The timeout is checked only here and only on the head request. If it has passed, every
    /// queued request gets an empty dictionary and the queue is emptied. A new request is issued at
    /// once only when it is alone in the queue; otherwise it waits its turn.
    /// </summary>
    public static void GetStoreProducts(string[] product_ids, StoreProductHandler handler)
    {
        // Expire product_id fetches after a minute
        if (productRequestQueue.Count > 0 && productRequestQueue.Peek().timeout.CompareTo(DateTime.UtcNow) <= 0)
        {
            while (productRequestQueue.Count > 0)
            {
                productRequestQueue.Dequeue().handler(new Dictionary<string, StoreProduct>());
            }
        }

        productRequestQueue.Enqueue(new ProductRequest() { handler = handler, productIds = product_ids, timeout = DateTime.UtcNow.AddMinutes(1d) });
        if (productRequestQueue.Count == 1) { IssueNextProductRequest(); }
    }

    public static bool IsAnyTransactionDeferred()
    {
        return false;
    }

    public static bool IsTransactionDeferred(string product)
    {
        return false;
    }

    public static bool RequestProductPayment(string productId)
    {
        // Needs Create to have run, since instance is dereferenced. Returns false while the store
        // is not initialized.
        if (!instance.isInitalised) { return false; }
        Analytics.IAPEvent(SKPaymentTransactionState.Purchasing.ToString(), productId);
        if (TransactionUpdateEvent != null)
            TransactionUpdateEvent(productId, SKPaymentTransactionState.Purchasing);
        string identifierKey = productId;
        if (!string.IsNullOrEmpty(identifierSuffix))
        { identifierKey = productId + identifierSuffix; }

        instance.controller.InitiatePurchase(identifierKey);
        return true;
    }

    public static void RestorePurchases(OperationResultHandler resultHandler)
    {
        // extensions is set only in OnInitialized, so before that the handler gets false at once.
        if (instance.extensions == null) { resultHandler(false); return; }

        instance.extensions.GetExtension<IAppleExtensions>().RestoreTransactions((bool ok) =>
        {
            resultHandler(ok);
        });
    }

    public enum SKPaymentTransactionState
    {
        Purchasing = 0,
        Purchased = 1,
        Failed = 2,
        Deferred = 3,
        Canceled = 4,
    }

    public delegate void OperationResultHandler(bool result);
    public delegate void StoreProductHandler(Dictionary<string, StoreProduct> products);
    public delegate void TransactionUpdateHandler(string productIdentifier, SKPaymentTransactionState state);
}
