using System.Collections;
using UnityEngine;
using UnityEngine.UI;



#pragma warning disable 0618



public class IAPShopScreen : MonoBehaviour
{
    /// <summary>
    /// Cache for GetUsersFlyerMilesTier. The -1 starting value makes the first call compute the
    /// tier, unless the stored total is exactly -1.
    /// </summary>
    static float milesPurchased = -1.0f;
    static int milesPurchasedTier = -1;



    //-========-//
    //   UI   //
    //-========-//

    class ProductDisplay : FilledGraphicItem
    {
        //-========-//
        //  Data  //
        //-========-//

        public string ID;

        private ColorGraphicGroup mainColor;
        private ColorGraphicGroup secondaryColor;

        private Image iconImg;



        //-========================-//
        //   Constructor // Methods //
        //-========================-//

        //Constructor
        public ProductDisplay(Transform root, UnityEngine.Events.UnityAction onBuyContext) :
            base(root)
        {
            iconImg = root.Get<Image>("Icon");

            AddGraphic(root.Get<Text>("Text"));
            AddGraphic(iconImg);
            AddGraphic(root.Get<Text>("Price"));

            // Needs at least two ColorGraphicGroup components on the root. The first is the main
            // colour and the second the secondary, by component order.
            ColorGraphicGroup[] groups = root.GetComponents<ColorGraphicGroup>();
            mainColor = groups[0];
            secondaryColor = groups[1];

            root.Get<Button>().Set(onBuyContext);
        }
        public void Fill(string ID, string label, Sprite icon, RectTransform iconObj, string price, Color color1, Color color2)
        {
            this.ID = ID;

            FillGraphics(label, icon, price);

            // iconImg.enabled doubles as the "prefab already made" flag, so refills never
            // instantiate a second copy.
            if (icon == null && iconImg.enabled) // the icon's object, made at the first fill
            {
                iconImg.enabled = false;

                Instantiate(iconObj, iconImg.transform);
            }



            mainColor.Set(color1);
            secondaryColor.Set(color2);

            //Ensure its visible
            SetActive(true);
        }
    }



    [System.Serializable]
    public class IAPGroupData
    {
        //-========-//
        //  Data  //
        //-========-//

        public string ID;



        public Color mainColor = Color.white;
        public Color secondaryColor = Color.white;
    


        //-==========-//
        //  Getters //
        //-==========-//

        public string label
        {
            get
            {
                // The label comes from the translation key "fb.<ID>.title".
                return Translation.Get("fb." + ID + ".title");
            }
        }
    }

    class IAPGroupDisplay
    {
        private GameObject obj;
        private Text label;
        public Transform itemRoot;

        private ColorGraphicGroup mainColor;
        private ColorGraphicGroup secondaryColor;



        private bool open;



        //-========================-//
        //   Constructor // Methods //
        //-========================-//

        public IAPGroupDisplay(Transform root)
        {
            obj = root.gameObject;

            label = root.Get<Text>("Banner/Text");

            ColorGraphicGroup[] groups = root.GetComponents<ColorGraphicGroup>();
            mainColor = groups[0];
            secondaryColor = groups[1];

            itemRoot = root.Find("Items");
        }
        public void Fill(IAPGroupData data)
        {
            label.Set(data.label);

            mainColor.Set(data.mainColor);
            secondaryColor.Set(data.secondaryColor);

            //Ensure its visible
            SetActive(true);
        }

        public void SetActive(bool on)
        {
            obj.SetActive(on);
        }
    }



    //-========-//
    //  Data  //
    //-========-//

    ProductDisplay[] productDisplays;

    public IAPGroupData[] IAPGroupDataset;
    IAPGroupDisplay[] IAPGroupDisplays;

    CanvasGroup cg;
    GameObject shopListObj;
    GameObject loadingObj;
    ShopItemDataSet.ShopItemData[] data;
    string[] prices;
    string transactionProduct;

    GameObject transactionStatusObj;
    Text transactionStatusText;

    ScrollRect scrollview;

    bool waitingForPricing;
    float pricingWaitWakeupTime;
    private const float PRICING_WAIT_DURATION = 15.0f;

    public static string openToProduct;



    //-=================-//
    //   Init // Deinit  //
    //-=================-//

    private void Awake()
    {
        transform.Get<Button>("Back").Set(Back);

        data = ShopItemDataSet.instance.data;
        prices = new string[data.Length];

        scrollview = transform.Get<ScrollRect>("Scrollview");

        RectTransform content = scrollview.content;
        IAPGroupDisplays = new IAPGroupDisplay[IAPGroupDataset.Length];
        Transform groupBlueprint = content.Find("Group");
        for (int i = 0; i < IAPGroupDisplays.Length; i++)
        {
            // The first group reuses the blueprint itself; the rest are clones beside it. With an
            // empty dataset the blueprint stays as authored.
            Transform group = (i == 0) ? groupBlueprint : Instantiate(groupBlueprint, groupBlueprint.parent);
            IAPGroupDisplays[i] = new IAPGroupDisplay(group);
            IAPGroupDisplays[i].Fill(IAPGroupDataset[i]);
        }

        productDisplays = new ProductDisplay[data.Length];
        Transform wideBlueprint = content.Find("WideItem");
        Transform tallBlueprint = content.Find("TallItem");
        for (int i = 0; i < data.Length; i++)
        {
            string productId = data[i].ID;

            // Takes the second dot-separated part of the ID as the group key, so "fb.doubler.1"
            // gives "doubler". An ID with no dot throws IndexOutOfRangeException here.
            string groupID = productId.Split('.')[1];

            int groupIndex = System.Array.FindIndex(IAPGroupDataset, data => data.ID == groupID);
            bool isCapsule = groupIndex != -1;

            // Instantiate our display and put it into the correct root if it's grouped
            Transform blueprint = isCapsule ? tallBlueprint : wideBlueprint;
            Transform root = isCapsule ? IAPGroupDisplays[groupIndex].itemRoot : content;
            Transform display = Instantiate(blueprint, root);

            if (!isCapsule)
            {
                // Move wide items to the first sibling to keep them on top
                display.SetAsFirstSibling();
            }

            // productId is declared inside the loop, so each button's closure captures its own
            // product rather than the last one.
            productDisplays[i] = new ProductDisplay(display, () => 
            { 
                StartTransaction(productId);
            });
        }

        shopListObj = content.gameObject;
        loadingObj = transform.Find("Scrollview/Viewport/Loading").gameObject;

        transactionStatusObj = transform.Find("TransactionStatus").gameObject;
        transactionStatusText = transactionStatusObj.transform.Find("Text").GetComponent<Text>();
    }



    //-========-//
    //  Loop  //
    //-========-//

    protected void OnEnable()
    {
        //Play SFX
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_WooshIn, false, false, null);

        StoreManager.TransactionUpdateEvent += OnTransactionUpdate;

        //Allow transactions again, also after leaving while one was pending
        EnableInteraction(true);



        // Loading products
        loadingObj.SetActive(true);
        shopListObj.SetActive(false);
        // A fresh array each visit, so old prices never show. Any product the store doesn't return
        // stays null and is hidden in UpdateState.
        prices = new string[data.Length];

        waitingForPricing = true;

        StoreManager.GetStoreProducts(
            System.Array.ConvertAll<ShopItemDataSet.ShopItemData, string>(data, shopItem => shopItem.ID),
            products =>
            {
                //Deal with transitioning
                if (this == null) return;

                for (int i = 0; i < data.Length; i++)
                {
                    if (products.ContainsKey(data[i].ID))
                    {
                        prices[i] = products[data[i].ID].price;
                    }
                }

                loadingObj.SetActive(false);
                shopListObj.SetActive(true);

                UpdateState();
                // Cleared only after prices arrive. Until then, Update sends the user back once
                // PRICING_WAIT_DURATION (15 s) has passed.
                waitingForPricing = false;
            }
            );

        // Set after the request. If the reply comes back synchronously, waitingForPricing is
        // already false and the timeout never fires.
        pricingWaitWakeupTime = Time.time + PRICING_WAIT_DURATION;
    }



    void Update()
    {
        //If we've waited too long, go back
        if (waitingForPricing && Time.time >= pricingWaitWakeupTime)
        {
            Back();
            return;
        }



        // Back
        if (Gamepad.GetButtonDown(Gamepad.Button.BACK)) Back();

        //Check for pending deeplinks
        DeepLinks.DoDeepPendingDeeplinks();
    }



    void OnDisable()
    {
        // Listeners
        StoreManager.TransactionUpdateEvent -= OnTransactionUpdate;

        //Deal with transaction status
        ToggleTransactionStatusText(false);
    
        // Stops any pending TimedStatusDismiss and ItemFocusWait. The status box is hidden
        // explicitly just before, because the dismiss coroutine won't run.
        StopAllCoroutines();

        waitingForPricing = false;
    }
    


    //-==========================-//
    //   Background  // Purchase   //
    //-==========================-//

    void StartTransaction(string product)
    {
        transactionProduct = product;

        //Ensure we cant do more transactions for the mo
        EnableInteraction(false);

        //Go do a transaction
        StoreManager.RequestProductPayment(product);
    }

    void ToggleTransactionStatusText(bool active)
    {
        transactionStatusObj.SetActive(active);
    }

    // Callback
    void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
    {
        //Ensure it refers to what we're doing
        if (productIdentifier != transactionProduct) return;



        if (state == StoreManager.SKPaymentTransactionState.Purchasing)
        {
            //Display a status box at the bottom of the screen
            ToggleTransactionStatusText(true);
            transactionStatusText.text = Translation.Get("iap.purchasing");
        }
        else
        {
            // Cleared before the state switch, so later events for this product are ignored once a
            // final state arrives.
            transactionProduct = null;

            //Allow transactions again
            EnableInteraction(true);

            UpdateState();



            switch (state)
            {
                // Deferred
                case StoreManager.SKPaymentTransactionState.Deferred:

                    //Display a status box at the bottom of the screen
                    ToggleTransactionStatusText(true);
                    transactionStatusText.text = Translation.Get("iap.transactiondeferred");

                    StartCoroutine(TimedStatusDismiss());
                    break;



                //Successful purchase
                case StoreManager.SKPaymentTransactionState.Purchased:

                    //Display a status box at the bottom of the screen
                    ToggleTransactionStatusText(true);
                    transactionStatusText.text = Translation.Get("iap.purchasesuccessful");

                    StartCoroutine(TimedStatusDismiss());

                    CheckForMilesPurchase(productIdentifier);

                    //Change the coin display area
                    CommonScreen.instance.UpdateCoinDisplay();

                    // Refreshes again after the purchase so an owned non-consumable, or a miles
                    // pack from a spent tier, disappears.
                    UpdateState();
                    break;



                //Something went wrong
                case StoreManager.SKPaymentTransactionState.Failed:

                    //Display a status box at the bottom of the screen
                    ToggleTransactionStatusText(true);
                    transactionStatusText.text = Translation.Get("iap.transactionfailed");

                    StartCoroutine(TimedStatusDismiss());
                    break;



                // Something went wrong
                case StoreManager.SKPaymentTransactionState.Canceled:
                
                    //Display a status box at the bottom of the screen
                    ToggleTransactionStatusText(true);
                    transactionStatusText.text = Translation.Get("iap.transactionfailed");

                    StartCoroutine(TimedStatusDismiss());
                    break;
            }            
        }
    }

    IEnumerator TimedStatusDismiss()
    {
        //Wait a little bit
        yield return new WaitForSeconds(1.0f);

        //Hide the transaction status
        transactionStatusObj.SetActive(false);
    }

    void CheckForMilesPurchase(string id)
    {
        // Only react while the shop screen is showing
        if (HUDManager.instance.GetCurrentScreen() != HUDManager.Screen.IAPShop)
        {
            return;
        }

        ShopItemDataSet.ShopItemData data = ShopItemDataSet.instance.GetItem(id);
        if (data == null)
        {
            return; // Don't deal with this if null
        }

        if (data.type == ShopItemDataSet.ShopItemData.ConsumableType.MILES)
        {
            // Fade out then show
            Fader.instance.FadeOut(0.25f, true, () => WorldMap.instance.ShowDistanceFromPurchase(data.value));
        }

        if (data.type == ShopItemDataSet.ShopItemData.ConsumableType.PACK)
        {
            float kilometers = 0;
            for (int i = 0; i < data.packItems.Length; i++)
            {
                // Look at prize items that are miles
                if (data.packItems[i].type == ShopItemDataSet.ShopItemData.ConsumableType.MILES)
                {
                    kilometers += data.packItems[i].value;
                }
            }

            // Packs with no miles items show no distance. Unlike a plain MILES item, there is no
            // fade first.
            if (kilometers > 0)
            {
                WorldMap.instance.ShowDistanceFromPurchase(kilometers);
            }
        }
    }



    //-==========-//
    //  Update  //
    //-==========-//

    private void UpdateState()
    {
        // Ensure we have data serialised to compare to
        if (prices == null) return;



        for (int i = 0; i < data.Length; i++)
        {
            var item = data[i];

            if (!data[i].consumable)
            {
                // Ensure non-consumables don't appear, if we've purchased them

                if (data[i].ID.Compare("brakes.removeads") && GameData.HasPaidToRemoveAds()) item = null;
                if (data[i].ID.Compare("fb.doubler.1") && GameData.HasCoinDoubler()) item = null;
                if (data[i].ID.Compare("fb.doublerdistance.1") && GameData.HasDistanceDoubler()) item = null;
            }
            else
            {
                // Validate that the miles purchase will be a forward progression for the flyers
                // Otherwise hide it from the store
                if (data[i].type == ShopItemDataSet.ShopItemData.ConsumableType.MILES && !FlyerMilesValid(data[i].value))
                {
                    item = null;
                }
            }

            // Hidden when owned, out of tier, or without a store price.
            if (item == null || string.IsNullOrEmpty(prices[i]))
            {
                productDisplays[i].SetActive(false);
            }
            else
            {
                // Check for item groupings
                string groupID = item.ID.Split('.')[1];
                bool isCapsule = System.Array.Exists(IAPGroupDataset, data => data.ID == groupID);



                productDisplays[i].Fill(
                    item.ID,
                    isCapsule ? Translation.Format("fb." + groupID + ".value", item.value) : Translation.Format(item.ID, item.value),
                    item.icon,
                    item.iconPrefab,
                    prices[i],
                    item.mainColor,
                    item.secondaryColor);
            }
        }

        if (openToProduct != null)
        {
            // Focusing waits a frame so the refilled layout is in place. openToProduct is cleared
            // afterwards even if no display matches.
            StartCoroutine(ItemFocusWait());
        }
    }



    //-============-//
    //  Utilities //
    //-============-//

    // Get the miles boost in tiers
    public static int GetUsersFlyerMilesTier()
    {
        float[] tierValues = ShopItemDataSet.instance.flyerMileTiers;

        // Calculate the correct tier offset based on the miles user has spent
        float selectedMilesTotalPurchase = GameData.GetDistanceFromPurchase();
        // Recomputes only when the stored total differs. After the loop the stored value holds the
        // leftover, not the full total.
        if (selectedMilesTotalPurchase != milesPurchased)
        {
            milesPurchased = selectedMilesTotalPurchase;
            milesPurchasedTier = -1;

            // Each tier is a span of miles taken off in turn. With tiers {100, 200, 400} and 250
            // bought: 250 > 100 leaves 150, 150 <= 200 gives tier 1. A total that passes every
            // tier leaves the tier at -1.
            for (int i = 0; i < tierValues.Length; i++)
            {
                if (milesPurchased > tierValues[i])
                {
                    milesPurchased -= tierValues[i];
                }
                else
                {
                    milesPurchasedTier = i;
                    break;
                }
            }
        }

        return milesPurchasedTier;
    }

    // Limit the amount of users miles purchases to what our flyers are restricted to. Otherwise users jump miles range unintentionally.
    private bool FlyerMilesValid(int value)
    {
        float[] tierValues = ShopItemDataSet.instance.flyerMileTiers;
        // Once the user has travelled the furthest map distance, every miles item is hidden.
        if (GameData.GetTravelledDistanceTotal() >= ThemeMapDatabase.instance.GetFurthestDistance())
        {
            return false; // Hide all the miles stuff after the user has reached the furthest distance
        }

        // Check if the user has purchased this particular range
        int moneySelectedTier = -1;
        // A pack falls in the first tier whose size is at least its value, boundary included. With
        // tiers {100, 200, 400}, 150 and 200 both give tier 1.
        for (int i = 0; i < tierValues.Length; i++)
        {
            if (value <= tierValues[i])
            {
                moneySelectedTier = i;
                break;
            }
        }
        if (moneySelectedTier < 0)
        {
            return false; // Not found
        }

        // Get the user's current spent tier
        int userSpentTier = GetUsersFlyerMilesTier();

        // If the user has purchased range is inside the next tier range, validate it
        return (userSpentTier + 1) == moneySelectedTier;
    }



    //-============-//
    //   Methods  //
    //-============-//

    IEnumerator ItemFocusWait()
    {
        //Wait a frame before sorting out deeplinking
        yield return null;

        //Pull that product display
        ProductDisplay product = System.Array.Find(productDisplays, display => openToProduct == display.ID);

        if (product != null)
        {
            //Punch the item
            product.transform.Get<TweenScale>().Play();

            //Focus onto the product
            scrollview.CenterOn(product.transform.position);
        }

        //Complete the deeplink handling
        openToProduct = null;
    }



    void Back()
    {
        //Play SFX
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back, false, false, null);

        //Get last screen (if it's the start screen, show the vehicle)
        HUDManager.Screen lastScreen = HUDManager.instance.GetLastScreen();
        if (lastScreen == HUDManager.Screen.Start) GameManager.instance.ShowVehicle();

        //Go somewhere else
        HUDManager.instance.GoToScreen(lastScreen);
    }



    /// <summary>
    /// The CanvasGroup is fetched on first use and must sit on this object.
    /// </summary>
    void EnableInteraction(bool on)
    {
        //We need this...
        if (cg == null) cg = GetComponent<CanvasGroup>();

        cg.interactable = on;
    }
}
