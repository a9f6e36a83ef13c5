/*
 * Runs the costume screen on top of TabSelectionScreen. It groups the costumes GameData reports as
 * available into one set per theme, plus one set for costumes whose set lies past the theme list,
 * and builds a tab for each set. GenerateData, reached through CreateSets, rebuilds costumeSets
 * and the parallel name, icon and color arrays. ChangeSet then picks setIndex and itemIndex, and
 * UpdateState redraws the labels, action buttons, info notes, driver model and props. Purchases go
 * through the store (StartTransaction, then OnTransactionUpdate) or through a delayed coin
 * transaction. Both paths save the costume to GameData and redraw.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class CostumeScreen : TabSelectionScreen
{
    /// <summary>
    /// A one-shot request for which costume to show, set by the deep link handler. -1 means no
    /// request. FindSetAndIndex clears it after reading it.
    /// </summary>
    public static int showThisCostume = -1;
    /// <summary>
    /// Translation keys indexed by (int)specialAbility - 1. They are only read when that value is
    /// above 0.
    /// </summary>
    private static string[] crashEffectNoteStrings = new string[4] { "costumes.hamster", "costumes.gravity", "costumes.rocket", "costumes.bomb" };
    public Sprite[] objectTrails;
    public Sprite wardrobeIcon;
    public Sprite defaultWardrobeIcon;
    public CostumeInfoSet costumeSet;
    /// <summary>
    /// One sorted costume array per shown set, parallel to costumeBookmarks; setIndex and itemIndex
    /// index into it.
    /// </summary>
    private CostumeItemInfo[][] costumeSets;
    public Animator[] driverModels;
    private Costume[] costumeDolls;
    private Pivot plinth;
    private float plinthDefaultY;
    public CostumePropManager costumeProps;
    /// <summary>
    /// Costume index the doll currently wears, so UpdateCostumeDoll can skip reloading the same
    /// costume.
    /// </summary>
    private int lastCostume = -1;
    private List<Animator> setTabAnimators = new List<Animator>();
    public Button baseTab;
    private bool tabsSetup;
    /// <summary>
    /// Position last shown by UpdateState. GenerateData uses it to keep the same costume selected
    /// after a rebuild.
    /// </summary>
    private int lastSet = -1;
    private int lastItem = -1;
    private struct CostumeSet
    {
        public string name;
        public Sprite icon;
        public CostumeItemInfo[] costumes;
        public Color color;
        public int setID;
    }
    private List<CostumeSet> costumeBookmarks = new List<CostumeSet>();

    protected override void Awake()
    {
        // Must be loaded before GenerateData reads costumeSet.data.
        costumeSet = Resources.Load<CostumeInfoSet>(Global.ResourceRoot + "/CostumeSet");
        base.Awake();
        // Doll slots follow driverModels order, which is the driver number used in
        // UpdateCostumeDoll.
        costumeDolls = new Costume[2] { driverModels[0].GetComponent<Costume>(), driverModels[1].GetComponent<Costume>() };
        plinth = driverModels[0].GetComponentInParent<Pivot>();
        // Remembered so OnDisable can turn the plinth back to this yaw.
        plinthDefaultY = plinth.transform.eulerAngles.y;
    }

    protected override void OnEnable()
    {
        plinth.interactable = true;
        base.OnEnable();
        // costumeSets stays null until the first GenerateData. Later enables reselect the
        // requested or worn costume.
        if (costumeSets != null)
        {
            FindSetAndIndex();
            ChangeSet(setIndex, itemIndex);
            UpdateState();
        }
    }

    // Finds the costume shown (else the one asked for or worn); one not listed shows the first of its set, or of the first set.
    private void FindSetAndIndex(int shownCostume = -1)
    {
        int seekIndex = shownCostume > -1 ? shownCostume : (showThisCostume != -1 ? showThisCostume : GameData.GetCostume(GameData.GetDriver()));
        CostumeItemInfo seekCostume = costumeSet.GetData(seekIndex);
        setIndex = Mathf.Max(0, costumeBookmarks.FindIndex(x => x.setID == seekCostume.set));
        // Cleared once read, so a request affects only one showing.
        showThisCostume = -1;
        itemIndex = Mathf.Max(0, Array.FindIndex(costumeSets[setIndex], x => x.index == seekIndex));
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // While CustomizationManager is exiting, the plinth is left as it is.
        if (CustomizationManager.exiting)
        {
            return;
        }
        plinth.interactable = false;
        plinth.RotateTo(new Vector2(0f, plinthDefaultY), 1f);
    }

    public void GenerateData()
    {
        // The costume's identity (data index) is captured before the rebuild, because its set and
        // position can shift once availability changes.
        int shownCostume = lastSet > -1 && lastItem > -1 ? costumeSets[lastSet][lastItem].index : -1;
        scrollFocus.ResetItems();
        setTabAnimators.Clear(); // the tabs went with the focus items: set up again for the new sets
        tabsSetup = false;
        costumeBookmarks.Clear();

        CostumeItemInfo[] ownedCostumes = Array.FindAll(costumeSet.data, costume => GameData.GetCostumeAvailable(costume.index));

        // Theme index i doubles as the setID that costumes carry.
        for (int i = 0; i < ThemeMapDatabase.instance.content.Length; i++)
        {
            CostumeItemInfo[] setCostumes = Array.FindAll(ownedCostumes, costume => costume.set == i);
            setCostumes = SortSet(setCostumes);
            CostumeItemInfo[] set = Array.FindAll(setCostumes, (costume) => GameData.GetCostumeAvailable(costume.index));

            // Themes with no available costumes get no tab, so setIndex can differ from setID. For
            // example, if theme 1 is empty, theme 2 sits at setIndex 1.
            if (setCostumes.Length > 0)
            {
                costumeBookmarks.Add(new CostumeSet()
                {
                    name = Translation.Get(ThemeMapDatabase.instance.content[i].theme.themeUIname),
                    icon = ThemeMapDatabase.instance.content[i].theme.themeIcon,
                    costumes = setCostumes,
                    color = ThemeMapDatabase.instance.content[i].theme.themeIconBGColor,
                    setID = i
                });
            }
        }

        // Every costume whose set is at or past the theme count goes into one extra set. Its setID
        // is the theme count.
        CostumeItemInfo[] packageSet = Array.FindAll(ownedCostumes, (costume) => costume.set >= ThemeMapDatabase.instance.content.Length);
        if (packageSet.Length > 0)
        {
            costumeBookmarks.Add(new CostumeSet()
            {
                name = Translation.Get("costumes.owned"),
                icon = wardrobeIcon,
                costumes = SortSet(packageSet),
                color = ownedTab,
                setID = ThemeMapDatabase.instance.content.Length
            });
        }

        int costumeSetCount = costumeBookmarks.Count;

        // All four arrays are rebuilt to stay index-aligned with costumeBookmarks.
        costumeSets = new CostumeItemInfo[costumeSetCount][];
        setNames = new string[costumeSetCount];
        setIcons = new Sprite[costumeSetCount];
        setColors = new Color[costumeSetCount];

        for (int i = 0; i < costumeSetCount; ++i)
        {
            setNames[i] = costumeBookmarks[i].name;
            setIcons[i] = costumeBookmarks[i].icon;
            costumeSets[i] = costumeBookmarks[i].costumes;
            setColors[i] = costumeBookmarks[i].color;
        }

        // tabsSetup was just cleared above, so tabs are rebuilt on every GenerateData.
        if (!tabsSetup)
        {
            SetupTabs();
        }

        // Keep the previously shown costume if there was one; otherwise select what the current
        // driver wears.
        if (lastSet > -1 && lastItem > -1)
        {
            FindSetAndIndex(shownCostume);
            ChangeSet(setIndex, itemIndex);
        }
        else
        {
            setIndex = costumeBookmarks.FindIndex(x => x.setID == costumeSet.data[GameData.GetCostume(GameData.GetDriver())].set);
            itemIndex = Array.FindIndex(costumeSets[setIndex], x => x.index == GameData.GetCostume(GameData.GetDriver()));
            ChangeSet(setIndex, itemIndex);
        }
        UpdateState();
    }

    /// <summary>
    /// Orders costumes by tier (plain 0, premium 1, special ability 2), then by index within each
    /// tier. Example: 2(ability), 7(plain), 4(premium), 3(plain) becomes 3, 7, 4, 2.
    /// </summary>
    private CostumeItemInfo[] SortSet(CostumeItemInfo[] set)
    {
        List<CostumeItemInfo> sortedList = new List<CostumeItemInfo>();
        for (int tier = 0; tier < 3; ++tier)
        {
            CostumeItemInfo[] tierSet = Array.FindAll(set, data => TierIndexOf(data) == tier);
            Array.Sort(tierSet, (a, b) => a.index.CompareTo(b.index));
            sortedList.AddRange(tierSet);
        }

        return sortedList.ToArray();
    }

    private int TierIndexOf(CostumeItemInfo data)
    {
        // A special ability outranks premium, so a premium costume with an ability falls in tier
        // 2.
        return data.specialAbility > CrashEffect.Effect.None ? 2 : (data.premium ? 1 : 0);
    }

    protected override void CreateSets()
    {
        GenerateData();
    }

    protected override int LengthOfSet(int setIndex)
    {
        return costumeSets[setIndex].Length;
    }

    protected override int SetCount()
    {
        return costumeSets.Length;
    }

    protected override void RequestPrices()
    {
        CostumeInfoSet costumes = CostumeInfoSet.instance;
        string[] storePrices = new string[costumes.data.Length]; // prices stays null (loading) until the store answers
        // A costume bundled with a vehicle is priced under the vehicle's product id; otherwise its
        // own id is used.
        string[] productArray = Array.ConvertAll(costumes.data, costume =>
        {
            if (costume.bundledVehicle != null)
            {
                return costume.bundledVehicle.id;
            }
            else
            {
                return costume.GetId();
            }
        });

        StoreManager.GetStoreProducts(productArray, (Dictionary<string, StoreProduct> products) =>
        {
            // Unity's destroyed-object check. The store callback can arrive after this screen is
            // gone.
            if (this == null)
            {
                return;
            }

            CostumeItemInfo[] costumeData = costumes.data;
            for (int i = 0; i < costumeData.Length; ++i)
            {
                CostumeItemInfo costume = costumeData[i];
                string productId = costume.bundledVehicle != null ? costume.bundledVehicle.id : costume.GetId();
                StoreProduct product;
                // Products the store did not return leave a null price, which UpdateActionState
                // shows as Unavailable.
                if (products.TryGetValue(productId, out product))
                {
                    storePrices[i] = product.price;
                }
            }
            prices = storePrices;

            // Only redraw when a costume is selected.
            if (itemIndex > -1)
            {
                UpdateState();
            }
        });
    }

    public override void RefreshData()
    {
        CostumeItemInfo before = currentCostume;
        CreateSets();
        loadItemsComplete = false;
    }

    private CostumeItemInfo currentCostume
    {
        get
        {
            // Requires costumeSets to be built and both indices in range; otherwise the array
            // access throws.
            return costumeSets[setIndex][itemIndex];
        }
    }

    protected override void UpdateState()
    {
        CustomizationManager.instance.UpdateCoins();

        CostumeItemInfo data = currentCostume;
        int dataIndex = data.index;
        string dataID = data.GetId();

        itemLabel.text = data.label;

        // Costumes from the extra set always get the owned label and wardrobe icon.
        if (data.set < ThemeMapDatabase.instance.content.Length)
        {
            setLabel.text = setNames[setIndex];
            setIcon.sprite = setIcons[setIndex];
        }
        else
        {
            setLabel.text = Translation.Get("costumes.owned");
            setIcon.sprite = wardrobeIcon;
        }

        // One-based position, e.g. the third of eight shows "3/8".
        indexLabel.text = (itemIndex + 1) + "/" + costumeSets[setIndex].Length;

        for (int i = 0; i < itemTiers.Length; ++i)
        {
            // Only the badge for this costume's tier stays active.
            itemTiers[i].SetActive(i == TierIndexOf(data));
        }

        UpdateActionState();

        UpdateInfoNotes(data);

        UpdateCostumeDoll(data);

        costumeProps.UpdateState(data.specialAbility, data.objectTrail);

        purchaseStatus.SetActive(false);

        bool costumeOwned = GameData.GetCostumeAvailable(dataIndex);
        // The deferred-purchase note appears only for costumes not yet available.
        if (!costumeOwned && StoreManager.IsTransactionDeferred(dataID))
        {
            purchaseStatus.Show(Translation.Get("iap.transactiondeferred"));
        }

        // Recorded for GenerateData's reselection.
        lastSet = setIndex;
        lastItem = itemIndex;

        // Keeps the tab scroll focused on the current set.
        scrollFocus.SetIndex(setIndex, false);
    }

    private void UpdateActionState()
    {
        HideActions();

        CostumeItemInfo data = currentCostume;
        if (GameData.GetCostumeAvailable(data.index))
        {
            // Play only when this is the current driver's costume. Otherwise Equip, which also
            // switches to this costume's driver.
            if (GameData.GetCostume(GameData.GetDriver()) == data.index)
            {
                ShowAction(Action.Play);
            }
            else
            {
                ShowAction(Action.Equip);
            }
        }
        else
        {
            string price = null;

            // Prices are null until RequestPrices hears back from the store, so buying waits
            // behind Loading.
            if (prices == null)
            {
                ShowAction(Action.Loading);
                return;
            }
            else
            {
                price = prices[data.index];
            }

            if (string.IsNullOrEmpty(price))
            {
                ShowAction(Action.Unavailable);
                return;
            }

            cashBuyLabel.text = price;
            ShowAction(Action.CashBuy);

            if (data.GetCanPurchaseWithCoins())
            {
                int coinsCost = data.GetCoinsCost();
                // Red only when the cost exceeds the coin total; an exact match shows white.
                coinBuyLabel.color = coinsCost > GameData.GetTotalCoinCount() ? Color.red : Color.white;
                coinBuyLabel.text = coinsCost.ToString();
                ShowAction(Action.CoinBuy);
            }
        }
    }

    private void UpdateInfoNotes(CostumeItemInfo data)
    {
        // FillTab advances tabCount through ref. Notes appear in the order of the checks below,
        // and the final count goes to the base class.
        int tabCount = 0;
        VehicleInfo vehicle = data.bundledVehicle;

        if (vehicle != null)
        {
            string noteTxt = Translation.Format("common.comeswith.car", vehicle.label);
            FillTab(ref tabCount, null, noteTxt, delegate
            {
                // The vehicle screen reads this static to preselect the bundled vehicle.
                VehicleScreen.showThisVehicle = vehicle.index;
                CustomizationManager.instance.SetState(CustomizationManager.State.Vehicles);
            }, viewPack);
        }
        if (data.bonusCoins > 0)
        {
            FillTab(ref tabCount, bonusCoins, Translation.Format("costumes.coins", data.bonusCoins), null, null);
        }
        int specialAbilityIndex = (int)data.specialAbility;
        if (specialAbilityIndex > 0)
        {
            string specialAbilityText = data.specialAbility.ToString();
            // Value 0 has no note, hence the -1. For example, value 3 reads the third key.
            string noteTxt = Translation.Get(crashEffectNoteStrings[specialAbilityIndex - 1]);
            FillTab(ref tabCount, specialAbilities[specialAbilityIndex - 1], noteTxt, delegate
            {
                infoPopup.Show(noteTxt + ". " + Translation.Get("costumes.effectdoubler"));
            }, null);
        }
        int objectTrail = (int)data.objectTrail;
        // A negative trail means none. Otherwise it indexes the objectTrails sprites.
        if (objectTrail > -1)
        {
            string noteTxt = Translation.Format("costumes.trailnote", data.objectTrail.ToString());
            FillTab(ref tabCount, objectTrails[objectTrail], noteTxt, delegate
            {
                infoPopup.Show(noteTxt + ". " + Translation.Get("costumes.activatesoncrash"));
            }, null);
        }
        // Empty means the costume belongs to no pack, and no pack note is added.
        currentPackID = packManager.GetPackID(data.GetId());
        if (!string.IsNullOrEmpty(currentPackID))
        {
            FillTab(ref tabCount, null, Translation.Format("pack.partof", packManager.GetPackName(currentPackID)), GoToPack, viewPack);
        }


        base.UpdateInfoNotes(tabCount);
    }

    private void UpdateCostumeDoll(CostumeItemInfo data)
    {
        int costumeIndex = data.index;

        // Skipping an unchanged costume avoids refiring the OnNewCostume trigger on every
        // UpdateState.
        if (costumeIndex == lastCostume)
        {
            return;
        }

        // The costume's driver number picks the one visible model; the other models are hidden.
        int driver = data.driver;

        for (int i = 0; i < driverModels.Length; ++i)
        {
            driverModels[i].gameObject.SetActive(driver == i);
        }

        costumeDolls[driver].SetCostume(costumeIndex);

        // The controller is loaded from Resources only when its name differs from the costume's
        // animName.
        if (driverModels[driver].runtimeAnimatorController.name != data.animName)
        {
            driverModels[driver].runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(data.GetAnimationPath());
        }

        driverModels[driver].SetTrigger("OnNewCostume");

        lastCostume = costumeIndex;
    }

    protected override void OnPlayClicked()
    {
        // Equips first, so Play both saves the costume and leaves the screen.
        OnEquipClicked();
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        OnExit();
    }

    protected override void OnEquipClicked()
    {
        CostumeItemInfo data = currentCostume;

        if (!GameData.GetCostumeAvailable(data.index))
        {
            return;
        }

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

        // Stores the costume for its own driver and makes that driver current before saving.
        GameData.SetCostume(data.driver, data.index);
        GameData.SetDriver(data.driver);
        GameData.Save();

        UpdateState();
    }

    protected override void OnCashBuyClicked()
    {
        CostumeItemInfo data = currentCostume;
        int id = data.index;

        if (GameData.GetCostumeAvailable(id))
        {
            return;
        }

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        // Uses the same product id rule as RequestPrices.
        string productID = currentCostume.bundledVehicle != null ? currentCostume.bundledVehicle.id : data.GetId();
        StartTransaction(productID);
    }

    protected override void OnCoinBuyClicked()
    {
        CostumeItemInfo data = currentCostume;
        int id = data.index;

        if (GameData.GetCostumeAvailable(id) || !data.GetCanPurchaseWithCoins())
        {
            return;
        }

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        bool canAfford = data.GetCoinsCost() < GameData.GetTotalCoinCount();
        // Whether the player can afford it is decided after the delay in
        // CoinsForProductTransaction.
        CoinsForProductTransaction(id);
    }

    protected override void OnUnavaliableClicked()
    {
        if (prices == null)
        {
            return;
        }
    }

    protected override void OnExit()
    {
        // Set before disabling, so a pending coin transaction's callback keeps interaction off.
        inTransition = true;
        EnableInteraction(false);
        CustomizationManager.instance.Exit(true);
    }

    #region Transactions
    private void CoinsForProductTransaction(int costumeIndex)
    {
        // Interaction stays disabled for the whole wait, so the selection cannot change before the
        // callback.
        isTransacting = true;
        EnableInteraction(false);

        purchaseStatus.Show(Translation.Get("iap.purchasing"));

        // After three seconds the coin balance is checked again, and then coins are spent.
        Global.After(new WaitForSeconds(3), () =>
        {
            isTransacting = false;
            EnableInteraction(!inTransition);

            CostumeItemInfo costume = costumeSet.data[costumeIndex];

            // A cost equal to the coin total is allowed.
            if (costume.GetCoinsCost() > GameData.GetTotalCoinCount())
            {
                TimedTransactionStatus(Translation.Get("coinsforcars.notenough"), 2);
            }
            else
            {
                TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2);

                GameData.SpendCoinsOnProduct(costume.GetCoinsCost());

                // A bundled costume unlocks its vehicle rather than the costume flag.
                if (costume.bundledVehicle != null)
                {
                    GameData.SetVehicleUnlocked(costume.bundledVehicle.index);
                }
                else
                {
                    GameData.SetCostumeUnlocked(costumeIndex);
                }
                GameData.SetCostume(currentCostume.driver, currentCostume.index);
                GameData.SetDriver(currentCostume.driver);
                GameData.Save();

                Analytics.CoinsForProductEvent("Purchased", costume.GetId());
            }

            UpdateState();
        });
    }
    #endregion

    protected override void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
    {
        string desiredProduct = currentCostume.bundledVehicle != null ? currentCostume.bundledVehicle.id : currentCostume.GetId();
        // Any Purchased update rebuilds this screen and the vehicle screen before the product
        // check, since either may show newly unlocked items.
        if (state == StoreManager.SKPaymentTransactionState.Purchased)
        {
            RefreshData();
            CustomizationManager.instance.vehicleScreen.GenerateData();
        }
        // All other updates for other products stop here.
        if (productIdentifier != desiredProduct)
        {
            return;
        }

        // Purchasing keeps interaction blocked and only shows status.
        if (state == StoreManager.SKPaymentTransactionState.Purchasing)
        {
            purchaseStatus.Show(Translation.Get("iap.purchasing"));
            return;
        }
        else
        {
            isTransacting = false;
            // Interaction comes back unless the screen is leaving.
            EnableInteraction(inTransition ? false : !isTransacting);
            UpdateState();
        }

        // Deferred ends after the redraw, which shows the deferred note.
        if (state == StoreManager.SKPaymentTransactionState.Deferred)
        {
            return;
        }

        if (state == StoreManager.SKPaymentTransactionState.Purchased)
        {
            GameData.SetCostume(currentCostume.driver, currentCostume.index);
            GameData.SetDriver(currentCostume.driver);
            GameData.Save();
            UpdateState();
            TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2);
            IAPHintObj.SetActive(false);
        }
        else if (state == StoreManager.SKPaymentTransactionState.Failed)
        {
            TimedTransactionStatus(Translation.Get("iap.transactionfailed"), 2);
        }
        else if (state == StoreManager.SKPaymentTransactionState.Canceled)
        {
        }
    }

    public static void RegisterDeeplinkHandlers()
    {
        DeepLinks.RegisterDeeplinkHandler("costume", (path, args) =>
        {
            string id = path;
            int index = 0;
            // A numeric path such as 12 is used as the index directly; anything else is looked up
            // as an id. Out-of-range results are ignored.
            if (!int.TryParse(id, out index))
            {
                index = CostumeInfoSet.instance.GetIndex(id);
            }

            if (index >= 0 && index < CostumeInfoSet.instance.data.Length)
            {
                showThisCostume = index;
                GameManager.instance.LoadCostumeSelectionScene(false);
            }
        });
    }

    #region UIListeners
    public void MoveIndex(bool increase)
    {
        if (increase)
        {
            itemIndex++;
        }
        else
        {
            itemIndex--;
        }

        // Wraps around: with five items, forward from 4 gives 0 and back from 0 gives 4.
        if (itemIndex >= costumeSets[setIndex].Length)
        {
            itemIndex = 0;
        }
        else if (itemIndex < 0)
        {
            itemIndex = costumeSets[setIndex].Length - 1;
        }
        UpdateState();
    }

    public void animateSetTab(int index)
    {
        // Highlights one tab without changing the selection.
        for (int i = 0; i < setTabAnimators.Count; ++i)
        {
            if (index == i)
            {
                setTabAnimators[i].SetBool("Active", true);
                setTabAnimators[i].Play("Active");
            }
            else
            {
                setTabAnimators[i].SetBool("Active", false);
                setTabAnimators[i].Play("Inactive");
            }
        }
    }

    public void ChangeSet(int newSetIndex, int newItemIndex = 0)
    {
        for (int i = 0; i < setTabAnimators.Count; ++i)
        {
            if (i == newSetIndex)
            {
                setTabAnimators[i].SetBool("Active", true);
                setTabAnimators[i].Play("Active");
            }
            else
            {
                setTabAnimators[i].SetBool("Active", false);
                setTabAnimators[i].Play("Inactive");
            }
        }
        setIndex = newSetIndex;
        // A tab click passes no item, so it shows the first costume of the set.
        itemIndex = newItemIndex;
        UpdateState();
    }

    private void SetupTabs()
    {
        for (int i=0; i < setNames.Length; ++i)
        {
            // A per-iteration copy, so each listener captures its own set index.
            int buttonIndexCall = i;
            // baseTab stays as an unchanged template; each clone goes under the same parent.
            var tab = Instantiate(baseTab.gameObject, Vector3.zero, baseTab.transform.rotation, baseTab.transform.parent);
            tab.transform.Find("BG").GetComponent<Image>().color = setColors[i];
            tab.transform.Find("BG/Icon").GetComponent<Image>().sprite = setIcons[i];
            tab.transform.Find("BG/Text").GetComponent<Text>().text = setNames[i];
            tab.GetComponent<Button>().onClick.AddListener(delegate ()
            {
                ChangeSet(buttonIndexCall);
            });
            tab.gameObject.SetActive(true);
            // Animators are added in set order, so tab index equals setIndex in ChangeSet and
            // animateSetTab.
            setTabAnimators.Add(tab.GetComponent<Animator>());

            scrollFocus.AddItem(tab.transform, true);
        }


        tabsSetup = true;
    }
    #endregion
}
