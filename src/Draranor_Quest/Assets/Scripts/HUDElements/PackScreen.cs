/*
 * Show fills the labels from a pack and asks StoreManager for its price; Buy requests payment;
 * OnTransactionUpdate, subscribed only while the screen is enabled, follows the store's states for
 * this pack's product id. isTransacting holds from an accepted request until Purchased, Failed,
 * Canceled or the screen is disabled, and while it holds Buy and Back do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;



// The page of one purchase pack: its title, the vehicles and costumes in it, its price from the store,
// and the button that buys it. The store's answer comes back through StoreManager.TransactionUpdateEvent;
// an approved purchase has given the pack's items through GameData before it arrives here.
public class PackScreen : MonoBehaviour
{
    private Text titleLabel;
    private Text itemsLabel;
    private Text priceLabel;
    private Button buyButton;
    private PurchaseStatus purchaseStatus;

    private PurchasePacks.Pack pack;
    private bool isTransacting;
    private bool awake;



    /// <summary>
    /// Show calls this before activating the object, so the children are found even when Unity has
    /// not yet woken it; the awake flag then makes Unity's own call return, so Buy and Back are not
    /// hooked twice.
    /// </summary>
    void Awake()
    {
        if (awake) return;

        titleLabel = transform.Find("Title").GetComponent<Text>();
        itemsLabel = transform.Find("Items").GetComponent<Text>();
        buyButton = transform.Find("Buy").GetComponent<Button>();
        priceLabel = transform.Find("Buy/Text").GetComponent<Text>();
        buyButton.onClick.AddListener(Buy);
        transform.Find("Back").GetComponent<Button>().onClick.AddListener(Back);
        purchaseStatus = new PurchaseStatus(transform.Find("TransactionStatus"));
        awake = true;
    }

    void OnEnable()
    {
        StoreManager.TransactionUpdateEvent += OnTransactionUpdate;
    }

    void OnDisable()
    {
        StoreManager.TransactionUpdateEvent -= OnTransactionUpdate;
        // Dropping the flag here keeps a purchase left open while hidden from blocking Back and
        // Buy when the screen is shown again.
        isTransacting = false;
        purchaseStatus.SetActive(false);
    }

    public void Show(PurchasePacks.Pack pack)
    {
        Awake();
        this.pack = pack;
        gameObject.SetActive(true);

        titleLabel.text = pack.title;
        itemsLabel.text = string.Join("\n", GetItemNames(pack));
        priceLabel.text = string.Empty;
        buyButton.interactable = true;

        StoreManager.GetStoreProducts(new string[] { pack.productID }, (products) =>
        {
            StoreProduct product;
            // The answer may arrive after another pack was shown; the pack check keeps it from
            // writing a stale price, and a missing product leaves the price empty.
            if (this.pack == pack && products.TryGetValue(pack.productID, out product) && product != null)
                priceLabel.text = product.price;
        });
    }

    private void Buy()
    {
        if (pack == null || isTransacting) return;

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        // A refused request leaves isTransacting false and the button live, so the player can try
        // again.
        if (!StoreManager.RequestProductPayment(pack.productID))
        {
            purchaseStatus.Show(Translation.Get("iap.transactionfailed"));
            return;
        }
        isTransacting = true;
        buyButton.interactable = false;
    }

    private void Back()
    {
        if (isTransacting) return;

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
        gameObject.SetActive(false);
    }

    private void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
    {
        if (pack == null || productIdentifier != pack.productID) return;

        switch (state)
        {
            case StoreManager.SKPaymentTransactionState.Deferred:
                purchaseStatus.Show(Translation.Get("iap.transactiondeferred"));
                break;
            case StoreManager.SKPaymentTransactionState.Purchasing:
                purchaseStatus.Show(Translation.Get("iap.purchasing"));
                break;
            // The buy button stays off after a purchase; only a failure or a cancel turns it back
            // on.
            case StoreManager.SKPaymentTransactionState.Purchased:
                isTransacting = false;
                purchaseStatus.Show(Translation.Get("iap.purchasesuccessful"));
                break;
            case StoreManager.SKPaymentTransactionState.Failed:
            case StoreManager.SKPaymentTransactionState.Canceled:
                isTransacting = false;
                buyButton.interactable = true;
                purchaseStatus.Show(Translation.Get("iap.transactionfailed"));
                break;
        }
    }

    private static string[] GetItemNames(PurchasePacks.Pack pack)
    {
        List<string> names = new List<string>(pack.productIDs.Length);
        foreach (string productID in pack.productIDs)
        {
            // An id that is a vehicle is named as one even if it is also a costume; ids that are
            // neither are left out.
            int vehicle = VehicleInfoSet.instance.GetIndex(productID);
            int costume = CostumeInfoSet.instance.GetIndex(productID);
            if (vehicle > -1) names.Add(VehicleInfoSet.instance.data[vehicle].label);
            else if (costume > -1) names.Add(CostumeInfoSet.instance.data[costume].label);
        }
        return names.ToArray();
    }
}
