/*
 * Runs the vehicle customization screen. It groups the vehicles the player has available into
 * tabbed sets: one per theme that has any, then a garage set for vehicles whose set number is past
 * the theme count. It shows the selected vehicle on a rotating plinth and offers play, equip, cash
 * buy, coin buy or a rewarded-ad trial. GenerateData, reached through CreateSets, rebuilds
 * vehicleSets and the tab arrays, then FindSetAndIndex and ChangeSet pick the selection.
 * UpdateState refreshes labels, tier badge, scene car, actions and info notes, and records
 * lastSet/lastItem so the next rebuild can restore the same vehicle. Store prices arrive
 * asynchronously, and until they do the buy area shows Loading.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fills the base class's setNames, setIcons and setColors arrays and implements its hooks for set
/// sizes, prices, actions and transactions.
/// </summary>
public class VehicleScreen : TabSelectionScreen
{
    //CUSTOMIZATION SYSTEM 
    public Sprite garageIcon;
    public Sprite standardIcon;
    public Sprite premiumIcon;

    //PRIVATE
    private VehicleInfoSet dataSet;
    /// <summary>
    /// Indexed [setIndex][itemIndex] in the same order as vehicleBookmarks; null until GenerateData
    /// first runs, which OnEnable checks before restoring a selection.
    /// </summary>
    private VehicleInfo[][] vehicleSets;

    public CarSelection sceneVehicle;
    /// <summary>
    /// Pivot found above sceneVehicle in Awake; its starting Y rotation is kept so OnDisable can
    /// turn the plinth back over one second.
    /// </summary>
    private Pivot plinth;
    private float plinthDefaultY;

    //Tabs
    public Button baseTab;
    /// <summary>
    /// Cleared at the start of every GenerateData, so the tab buttons are rebuilt for each new set
    /// list.
    /// </summary>
    private bool tabsSetup;
    public Color premiumTab;

    //Trial
    private int lastTrialVehicle = -1;

    /// <summary>
    /// One animator per tab, in vehicleBookmarks order; ChangeSet switches exactly one of them to
    /// Active.
    /// </summary>
    private List<Animator> setTabAnimators = new List<Animator>();

    /// <summary>
    /// Selection recorded at the end of each UpdateState, -1 until the first one; GenerateData
    /// reads it before rebuilding so the same vehicle stays selected.
    /// </summary>
    private int lastSet = -1;
    private int lastItem = -1;

    /// <summary>
    /// Non-empty sets in display order, themes first in theme order, then the garage set; a
    /// position in this list is a setIndex.
    /// </summary>
    private List<VehicleSet> vehicleBookmarks = new List<VehicleSet>();

    /// <summary>
    /// setID is the theme index, or the theme count for the garage set; FindSetAndIndex matches it
    /// against VehicleInfo.set.
    /// </summary>
    private struct VehicleSet
    {
        public string name;
        public Sprite icon;
        public VehicleInfo[] vehicles;
        public Color color;
        public int setID;
    }

    #region Init

    /// <summary>
    /// The data set is loaded before base.Awake runs. The fifth action object is wired here as the
    /// trial button.
    /// </summary>
    protected override void Awake()
    {
        dataSet = Resources.Load<VehicleInfoSet>(Global.ResourceRoot + "/VehicleSet");

        base.Awake();

        actionObjs[4].GetComponent<Button>().onClick.AddListener(OnTrialVehicleClicked);

        plinth = sceneVehicle.GetComponentInParent<Pivot>();
        plinthDefaultY = plinth.transform.eulerAngles.y;
    }
    #endregion
    #region Enable / Disable

    /// <summary>
    /// Turns the plinth and car effects back on. The selection is restored only once vehicleSets
    /// exists, that is after the first GenerateData.
    /// </summary>
    protected override void OnEnable()
    {
        plinth.interactable = true;
        sceneVehicle.SetFXActive(true);

        base.OnEnable();

        if (vehicleSets != null)
        {
            // With no argument this seeks showThisVehicle if set, else the vehicle the player
            // drives.
            FindSetAndIndex();

            //only want showThisVehicle for the first time.
            showThisVehicle = -1;
            ChangeSet(setIndex, itemIndex);

            UpdateState();
        }
    }

    protected override void OnDisable()
    {
        //If player didnt exit from winning a trial, 
        //cancel the trial on player quitting this screen
        if (GameData.IsTrialComplete() && currentVehicle.index == lastTrialVehicle)
        {
            // Ending the trial falls back to vehicle 0 as the driven vehicle.
            GameData.ClearTrialVehicle();
            GameData.SetVehicle(0);
            lastTrialVehicle = -1;
        }

        base.OnDisable();

        // While the customization manager is exiting, the car effects and plinth are left as they
        // are.
        if (CustomizationManager.exiting)
        {
            return;
        }

        sceneVehicle.SetFXActive(false);

        plinth.interactable = false;
        plinth.RotateTo(new Vector2(0.0f, plinthDefaultY), 1f);
    }
    #endregion

    #region Data methods
    /// <summary>
    /// A vehicle counts as displayable when the player has it available or, failing that, when its
    /// active flag is set.
    /// </summary>
    private bool ShouldDisplayVehicle(VehicleInfo vehicle)
    {
        if (GameData.GetVehicleAvailable(vehicle.index))
        {
            return true;
        }

        //FREE TRIAL
        if (vehicle.active)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds every set from scratch, recreates the tab buttons and reselects a vehicle.
    /// </summary>
    public void GenerateData()
    {
        // Captures the vehicle index, not the position, before vehicleSets is replaced, so the
        // vehicle can be found again after reordering. Example: with lastSet 1 and lastItem 2
        // pointing at vehicle 17, FindSetAndIndex(17) later finds 17 wherever it now sits.
        int shownVehicle = lastSet > -1 && lastItem > -1 ? vehicleSets[lastSet][lastItem].index : -1;
        scrollFocus.ResetItems();
        setTabAnimators.Clear(); // the tabs went with the focus items: set up again for the new sets
        tabsSetup = false;
        vehicleBookmarks.Clear();

        // Only vehicles the player has available enter any set.
        VehicleInfo[] unlocked = System.Array.FindAll(dataSet.data, vehicle => GameData.GetVehicleAvailable(vehicle.index));

        // A theme with no available vehicles gets no set, so a setIndex can differ from its theme
        // index. Example: with themes 0 to 3 and nothing in theme 1, set 1 holds theme 2 and has
        // setID 2.
        for (int i = 0; i < ThemeMapDatabase.instance.content.Length; i++)
        {
            VehicleInfo[] themeVehicles = SortSet(System.Array.FindAll(unlocked, vehicle => vehicle.set == i));
            if (themeVehicles.Length > 0)
            {
                var theme = ThemeMapDatabase.instance.content[i].theme;
                vehicleBookmarks.Add(new VehicleSet
                {
                    name = Translation.Get(theme.themeUIname),
                    icon = theme.themeIcon,
                    vehicles = themeVehicles,
                    color = theme.themeIconBGColor,
                    setID = i
                });
            }
        }

        // Every vehicle whose set number is at or past the theme count goes into the single garage
        // set, whose setID equals the theme count.
        VehicleInfo[] garageVehicles = SortSet(System.Array.FindAll(unlocked, vehicle => vehicle.set >= ThemeMapDatabase.instance.content.Length));
        if (garageVehicles.Length > 0)
        {
            vehicleBookmarks.Add(new VehicleSet
            {
                name = Translation.Get("vehicles.mycars"),
                icon = garageIcon,
                vehicles = SortSet(garageVehicles),
                color = ownedTab,
                setID = ThemeMapDatabase.instance.content.Length
            });
        }

        // Copies the bookmarks into parallel arrays that the base class and SetupTabs read by
        // setIndex.
        int setCount = vehicleBookmarks.Count;
        vehicleSets = new VehicleInfo[setCount][];
        setNames = new string[setCount];
        setIcons = new Sprite[setCount];
        setColors = new Color[setCount];
        for (int i = 0; i < setCount; i++)
        {
            setNames[i] = vehicleBookmarks[i].name;
            setIcons[i] = vehicleBookmarks[i].icon;
            vehicleSets[i] = vehicleBookmarks[i].vehicles;
            setColors[i] = vehicleBookmarks[i].color;
        }

        // tabsSetup was cleared above, so this runs on every call.
        if (!tabsSetup)
        {
            SetupTabs();
        }

        // Restores the earlier vehicle by its index when there was a selection; otherwise falls
        // back to the requested or driven vehicle.
        if (lastSet > -1 && lastItem > -1)
        {
            FindSetAndIndex(shownVehicle);

            ChangeSet(setIndex, itemIndex);
        }
        else
        {
            FindSetAndIndex();

            ChangeSet(setIndex, itemIndex);
        }
    }

    /// <summary>
    /// Maps special to 3, premium to 2 and anything else to 1; special wins when both flags are
    /// set.
    /// </summary>
    int GetBikesSet(VehicleInfo info)
    {
        if (info.special)
        {
            return 3;
        }
        if (info.premium)
        {
            return 2;
        }
        return 1;
    }

    // Finds the vehicle shown (else the one asked for or driven); one not listed shows the first of its set, or of the first set.
    private void FindSetAndIndex(int shownVehicle = -1)
    {
        // Priority is the explicit argument, then the static showThisVehicle, then the driven
        // vehicle.
        int seekIndex = shownVehicle > -1 ? shownVehicle : ((showThisVehicle != -1) ? showThisVehicle : GameData.GetVehicle());

        VehicleInfo info = dataSet.GetData(seekIndex);
        // FindIndex yields -1 when no set carries the vehicle's set number, and the clamp turns
        // that into the first set. The item search below is clamped the same way.
        setIndex = Mathf.Max(0, vehicleBookmarks.FindIndex(x => x.setID == info.set));

        itemIndex = Mathf.Max(0, System.Array.FindIndex(vehicleSets[setIndex], x => x.index == seekIndex));

        // Keeps the tab strip focused on the chosen set.
        scrollFocus.SetIndex(setIndex, false);
    }

    #endregion

    #region Tabs
    /// <summary>
    /// Orders vehicles by tier (standard, premium, special), then by vehicle index within a tier.
    /// Example: 5 premium, 2 standard, 9 standard, 1 special becomes 2, 9, 5, 1.
    /// </summary>
    VehicleInfo[] SortSet(VehicleInfo[] set)
    {
        List<VehicleInfo> sortedSet = new List<VehicleInfo>();

        for (int i = 0; i < 3; i++)
        {
            var subset = System.Array.FindAll(set, data => TierIndexOf(data) == i);
            System.Array.Sort(subset, (a, b) => a.index.CompareTo(b.index));
            sortedSet.AddRange(subset);
        }

        return sortedSet.ToArray();
    }

    /// <summary>
    /// Special outranks premium. The value also selects which itemTiers object UpdateState shows.
    /// </summary>
    int TierIndexOf(VehicleInfo data)
    {
        return (data.special ? 2 : (data.premium ? 1 : 0));
    }

    #endregion

    protected override void CreateSets()
    {
        GenerateData();
    }

    protected override int LengthOfSet(int setIndex)
    {
        return vehicleSets[setIndex].Length;
    }

    protected override int SetCount()
    {
        return vehicleSets.Length;
    }

    protected override void RequestPrices()
    {
        // Prices are gathered for every vehicle in the data, not only the listed ones, indexed by
        // position in that data array.
        VehicleInfo[] vehicles = VehicleInfoSet.instance.data;
        int count = vehicles.Length;

        string[] storePrices = new string[count]; // prices stays null (loading) until the store answers

        string[] ids = new string[count];
        for (int i = 0; i < count; i++)
        {
            ids[i] = vehicles[i].id;
        }

        StoreManager.GetStoreProducts(ids, (Dictionary<string, StoreProduct> products) =>
        {
            // Unity's equality reports a destroyed object as null, so a callback that arrives
            // after the screen is gone does nothing.
            if (this == null)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                string pid = vehicles[i].id;
                // A vehicle the store does not return keeps a null price, which UpdateActionState
                // shows as Unavailable.
                if (products.ContainsKey(pid))
                {
                    storePrices[i] = products[pid].price;
                }
            }
            // prices is assigned only after the array is filled, so readers see either null (still
            // loading) or the finished set.
            prices = storePrices;

            if (itemIndex > -1)
            {
                UpdateState();
            }

        });
    }

    /// <summary>
    /// Rebuilds the sets and clears loadItemsComplete, which belongs to the base class.
    /// </summary>
    public override void RefreshData()
    {
        var curr = currentVehicle;
        CreateSets();
        loadItemsComplete = false;
    }

    /// <summary>
    /// Needs vehicleSets built and non-empty, with setIndex and itemIndex in range; an empty set
    /// list has no element 0.
    /// </summary>
    VehicleInfo currentVehicle
    {
        get
        {
            return vehicleSets[setIndex][itemIndex];
        }
    }

    /// <summary>
    /// Refreshes everything shown for the current vehicle. The last step records the selection that
    /// GenerateData restores.
    /// </summary>
    protected override void UpdateState()
    {
        CustomizationManager.instance.UpdateCoins();

        VehicleInfo vInfo = currentVehicle;

        int vehicleIndex = vInfo.index;

        UpdateLabel();

        // Exactly one tier object stays active: 0 for standard, 1 for premium, 2 for special.
        for (int i = 0; i < itemTiers.Length; i++)
        {
            itemTiers[i].SetActive(i == TierIndexOf(vInfo));
        }

        sceneVehicle.SetCar(vehicleIndex);

        UpdateActionState();
        UpdateInfoNotes(vInfo);

        purchaseStatus.SetActive(false);
        // The deferred notice shows only for a vehicle not yet available that has a pending
        // deferred store transaction.
        if (!GameData.GetVehicleAvailable(vehicleIndex) && StoreManager.IsTransactionDeferred(vInfo.id))
        {
            purchaseStatus.Show(Translation.Get("iap.transactiondeferred"));
        }

        lastSet = setIndex;
        lastItem = itemIndex;

    }

    void UpdateLabel()
    {
        VehicleInfo vInfo = currentVehicle;
        itemLabel.text = vInfo.label;

        // Theme sets use the theme's name and icon; anything past the theme count uses the garage
        // text and icon.
        if (vInfo.set < ThemeMapDatabase.instance.content.Length)
        {
            setLabel.text = Translation.Get(ThemeMapDatabase.instance.content[vInfo.set].theme.themeUIname);
            setIcon.sprite = ThemeMapDatabase.instance.content[vInfo.set].theme.themeIcon;
        }
        else
        {
            setLabel.text = Translation.Get("vehicles.mycars");
            setIcon.sprite = garageIcon;
        }

        // Position is shown 1-based: itemIndex 0 in a set of 7 reads "1/7".
        indexLabel.text = (itemIndex + 1) + "/" + vehicleSets[setIndex].Length;
    }

    /// <summary>
    /// Chooses the action buttons in priority order: owned, then running trial, then the purchase
    /// options.
    /// </summary>
    void UpdateActionState()
    {
        HideActions();

        VehicleInfo data = currentVehicle;
        int themeOverride = GameManager.GetThemeOverrideForVehicle(data.index);

        // An owned vehicle offers Play if it is already driven, else Equip.
        if (GameData.GetVehicleAvailable(data.index))
        {
            if (GameData.GetVehicle() == data.index)
            {
                ShowAction(Action.Play);
            }
            else
            {
                ShowAction(Action.Equip);
            }
        }
        else if (GameData.IsTrial() && lastTrialVehicle == data.index)
        {
            ShowAction(Action.Play);
        }
        else
        {
            string price = null;
            // Until the store answers, only Loading is shown and no purchase option is offered.
            if (prices == null)
            {
                ShowAction(Action.Loading);
                return;
            }

            price = prices[data.index];

            // A vehicle that is secret and not sold in the store cannot be bought.
            if (data.available_secret && !data.available_store)
            {
                ShowAction(Action.Unavailable);
                return;
            }

            if (string.IsNullOrEmpty(price))
            {
                ShowAction(Action.Unavailable);
                return;
            }

            // Cash buy is offered whenever a price exists. Coin buy is added when allowed, with
            // its cost shown in red when it exceeds the player's coins.
            cashBuyLabel.text = price;
            ShowAction(Action.CashBuy);

            if (data.GetCanPurchaseWithCoins())
            {
                int coinCost = data.GetCoinsCost();
                coinBuyLabel.color = (coinCost > GameData.GetTotalCoinCount() ? Color.red : Color.white);
                coinBuyLabel.text = coinCost.ToString();
                ShowAction(Action.CoinBuy);
            }

            // Trial is offered when a rewarded ad is ready and the vehicle is either not the last
            // trial vehicle or its trial runs are used up.
            if (AdMediation.IsRewardedVideoAvailable())
            {
                if (data.index != lastTrialVehicle || GameData.GetTrialRunsRemaining() < 1)
                {
                    ShowAction(Action.Trial);
                }
            }
        }
    }

    /// <summary>
    /// Fills note slots in order, each FillTab advancing fill. The final count goes to the base
    /// overload at the end.
    /// </summary>
    void UpdateInfoNotes(VehicleInfo data)
    {
        int fill = 0;

        if (data.available_secret)
        {
            FillTab(ref fill, null, Translation.Get("vehicles.unlockedbyseason"), null, null);
        }

        CostumeItemInfo bundledCostume = data.bundledCostume;
        if (bundledCostume != null)
        {
            string label = Translation.Format("common.comeswith.costume", bundledCostume.label);
            FillTab(ref fill, null, label, () =>
            {
                CostumeScreen.showThisCostume = bundledCostume.index;
                CustomizationManager.instance.SetState(CustomizationManager.State.Costumes);
            },
            viewPack);
        }

        // Trial runs alerts the player how many trails he has left
        if (data.index == lastTrialVehicle)
        {
            int trialsLeft = GameData.GetTrialRunsRemaining();
            string message = trialsLeft > 0 ? Translation.Format("common.trialrunsleft", trialsLeft) : Translation.Get("vehicles.trialover");
            FillTab(ref fill, null, message, null, null);
        }

        if (!GameData.GetVehicleAvailable(data.index) && data.bonusCoins > 0)
        {
            FillTab(ref fill, bonusCoins, Translation.Format("costumes.coins", data.bonusCoins), null, null);
        }

        // The enum value doubles as an index into specialAbilities icons; a value below 0 means
        // the vehicle has no ability.
        int index = (int) data.specialAbility;
        if (index > -1)
        {
            string title = string.Empty;
            string desc = string.Empty;
            switch (data.specialAbility)
            {
                case Vehicle.Ability.Money:
                    title = "vehicles.2xcredits";
                    desc = "vehicles.2xcreditsallcars";
                    break;
                case Vehicle.Ability.Missiles:
                    title = "vehicles.startsmissiles";
                    desc = "vehicles.longermissiles";
                    break;
                case Vehicle.Ability.Shield:
                    title = "vehicles.startsshield";
                    desc = "vehicles.longershield";
                    break;
                case Vehicle.Ability.Armor:
                    title = "vehicles.startsarmor";
                    desc = "vehicles.longerarmor";
                    break;
                case Vehicle.Ability.LMG:
                    title = "vehicles.startlmg";
                    desc = "vehicles.longerlmg";
                    break;
            }

            // Tapping the ability note shows the title and longer description together in the info
            // popup.
            FillTab(ref fill, specialAbilities[index], Translation.Get(title), () =>
            {
                infoPopup.Show(Translation.Get(title) + ". " + Translation.Get(desc));
            }, null);
        }

        int themeOverride = GameManager.GetThemeOverrideForVehicle(data.index);
        // A value above -1 is the index of a theme that this vehicle unlocks.
        if (themeOverride > -1)
        {
            BrakesThemeInfo themeData = ThemeInfoSet.instance.data[themeOverride] as BrakesThemeInfo;
            string themeName = Translation.Get(themeData.themeUIname);
            FillTab(ref fill, themeData.themeIcon, Translation.Format("common.themeunlock.short", themeName), () =>
            {
                //If this vehicle unlocks a theme
                //Go there to the theme screen 
                ThemeScreen.showThisTheme = themeOverride;
                CustomizationManager.instance.SetState(CustomizationManager.State.Themes);
            },
            null);
        }


        // The pack ID is kept in currentPackID, which the GoToPack action passed here relies on.
        currentPackID = packManager.GetPackID(data.id);
        if (!string.IsNullOrEmpty(currentPackID))
        {
            FillTab(ref fill, null, Translation.Format("pack.partof", packManager.GetPackName(currentPackID)), GoToPack, viewPack);
        }
        

        UpdateInfoNotes(fill);
    }

    /// <summary>
    /// Equips first, then leaves the screen with a select sound.
    /// </summary>
    protected override void OnPlayClicked()
    {
        OnEquipClicked();

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

        OnExit();
    }

    /// <summary>
    /// Does nothing for vehicles the player lacks. Equipping a different vehicle cancels a running
    /// trial, so the player confirms first; a result of 1 means confirm.
    /// </summary>
    protected override void OnEquipClicked()
    {
        VehicleInfo vehicle = currentVehicle;
        int index = vehicle.index;

        if (!GameData.GetVehicleAvailable(index))
        {
            return;
        }

        if (GameData.IsTrial() && index != GameData.GetTrialVehicle())
        {
            confirmPopup.Show(Translation.Get("vehicles.confirmcanceltrial"), (result) =>
            {
                if (result == 1)
                {
                    EquipVehicle(vehicle);
                }
            });
        }
        else
        {
            EquipVehicle(vehicle);
        }
    }

    /// <summary>
    /// GameData is written, saved and logged only when the vehicle actually changes; the state is
    /// refreshed either way.
    /// </summary>
    void EquipVehicle(VehicleInfo vehicle)
    {
        int current = GameData.GetVehicle();
        if (vehicle.index != current)
        {
            GameData.CancelTrial();

            GameData.SetVehicle(vehicle.index);
            GameData.Save(false);

            Analytics.VehicleSelected(vehicle.index);
        }

        UpdateState();

    }

    /// <summary>
    /// Already owned vehicles are ignored. StartTransaction begins a store purchase whose outcome
    /// arrives in OnTransactionUpdate.
    /// </summary>
    protected override void OnCashBuyClicked()
    {
        VehicleInfo vehicle = currentVehicle;
        if (GameData.GetVehicleAvailable(vehicle.index))
        {
            return;
        }

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        StartTransaction(vehicle.id);
    }

    /// <summary>
    /// Coins are checked before the confirm popup and checked again when the delayed transaction
    /// completes.
    /// </summary>
    protected override void OnCoinBuyClicked()
    {
        VehicleInfo vehicle = currentVehicle;
        if (GameData.GetVehicleAvailable(vehicle.index))
        {
            return;
        }

        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

        int coinCost = vehicle.GetCoinsCost();
        if (coinCost > GameData.GetTotalCoinCount())
        {
            infoPopup.Show(Translation.Get("coinsforcars.notenough"));
            return;
        }
        confirmPopup.Show(Translation.Format("common.buythisforcoins", vehicle.label, coinCost), (result) =>
        {
            if (result == 1)
            {
                CoinsForProductTransaction(vehicle.index);
            }
        });
    }

    protected override void OnUnavaliableClicked()
    {
        if (prices == null)
        {
            return;
        }
    }

    /// <summary>
    /// A completed trial is cleared and saved before leaving. inTransition keeps interaction off
    /// even if a coin transaction finishes afterwards.
    /// </summary>
    protected override void OnExit()
    {
        if (GameData.IsTrialComplete())
        {
            GameData.ClearTrialVehicle();
            GameData.Save(false);
        }

        inTransition = true;
        EnableInteraction(false);
        CustomizationManager.instance.Exit(true);
    }

    /// <summary>
    /// Blocks interaction for a three-second purchasing message, then settles the coin purchase.
    /// </summary>
    void CoinsForProductTransaction(int vehicleIndex)
    {
        isTransacting = true;
        EnableInteraction(false);
        purchaseStatus.Show(Translation.Get("iap.purchasing"));
        Global.After(new WaitForSeconds(3.0f), () =>
        {
            isTransacting = false;
            EnableInteraction(!inTransition);

            VehicleInfo data = dataSet.data[vehicleIndex];

            // Re-checks the cost because the coin total may have changed during the wait.
            if (data.GetCoinsCost() > GameData.GetTotalCoinCount())
            {
                TimedTransactionStatus(Translation.Get("coinsforcars.notenough"), 2f);
            }
            else
            {
                // On success: spend the coins, unlock the vehicle, add its bonus coins, make it
                // the driven vehicle and save.
                TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2f);
                GameData.SpendCoinsOnProduct(data.GetCoinsCost());
                GameData.SetVehicleUnlocked(vehicleIndex);
                GameData.AddCoinsByCoinsForCars(data.bonusCoins);
                GameData.SetVehicle(data.index);
                GameData.Save(false);
                Analytics.CoinsForProductEvent("Purchased", data.id);
            }

            UpdateState();

        });
    }

    protected override void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
    {
        // Any completed purchase, even of another product, rebuilds this screen's sets and the
        // costume screen's data.
        if (state == StoreManager.SKPaymentTransactionState.Purchased)
        {
            RefreshData();
            CustomizationManager.instance.costumeScreen.GenerateData();
        }

        // Status handling below applies only to the vehicle currently shown.
        if (productIdentifier != currentVehicle.id)
        {
            return;
        }

        // While purchasing, interaction stays disabled and only the status message changes.
        if (state == StoreManager.SKPaymentTransactionState.Purchasing)
        {
            purchaseStatus.Show(Translation.Get("iap.purchasing"));
            return;
        }

        isTransacting = false;
        EnableInteraction(!inTransition && !isTransacting);

        UpdateState();

        // For a deferred purchase, the UpdateState above has already shown the deferred notice.
        if (state == StoreManager.SKPaymentTransactionState.Deferred)
        {
            return;
        }

        // A completed purchase becomes the driven vehicle and is saved.
        if (state == StoreManager.SKPaymentTransactionState.Purchased)
        {
            TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2f);
            GameData.SetVehicle(currentVehicle.index);

            GameData.Save(false);
            UpdateState();
            IAPHintObj.SetActive(false);
        }

        else if (state == StoreManager.SKPaymentTransactionState.Failed)
        {
            TimedTransactionStatus(Translation.Get("iap.transactionfailed"), 2f);
        }

        else if (state == StoreManager.SKPaymentTransactionState.Canceled)
        {
            return;
        }
    }
   
    /// <summary>
    /// Starting a new trial replaces a running one, so the player is asked to confirm first.
    /// </summary>
    void OnTrialVehicleClicked()
    {
        // Play sound
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

        if (GameData.IsTrial())
        {
            confirmPopup.Show(Translation.Get("vehicles.confirmcanceltrial"), (result) =>
            {
                if (result == 1)
                {
                    WatchVehicleTrialAd();
                }
            });
        }
        else
        {
            WatchVehicleTrialAd();
        }
        
    }

    /// <summary>
    /// Does nothing when no rewarded video is ready.
    /// </summary>
    void WatchVehicleTrialAd()
    {
        
        // Play ad on free trial button clicked
        if (AdMediation.IsRewardedVideoAvailable())
        {
            
            // Disable interaction while the ad is shown
            GameManager.MuteGame();
            // Game audio stays muted until OnTrialAdClosed. Interaction comes back in
            // OnTrialAdReward when no reward is given; a rewarded ad leaves the screen instead.
            EnableInteraction(false);
            AdMediation.ShowRewardedVideo(OnTrialAdReward, OnTrialAdClosed, "IAP_Store", "Trial", 1);
        }
    }

    void OnTrialAdClosed()
    {
        GameManager.UnmuteGame();
    }

    /// <summary>
    /// A duration of zero or less is treated as no reward: interaction is restored and the screen
    /// refreshed.
    /// </summary>
    void OnTrialAdReward(string str, int duration)
    {
        
        if (duration <= 0)
        {
            EnableInteraction(true);
            UpdateState();
            return;
        }

        // On a reward the trial is activated for the vehicle shown, saved and logged, and the
        // screen exits.
        GameManager.DelayInterstitialAd();

        // Activate trial
        int trialVehicle = currentVehicle.index;
        GameData.ActivateTrial(trialVehicle);
        GameData.Save(false);

        // Analytics
        Analytics.FreeTrial(trialVehicle, true, true);

        // Exit screen
        OnExit();
    }
    
    /// <summary>
    /// Steps within the current set and wraps at both ends. Example: in a set of 4, stepping up
    /// from 3 gives 0, and stepping down from 0 gives 3.
    /// </summary>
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

        if (itemIndex >= vehicleSets[setIndex].Length)
        {
            itemIndex = 0;
        }
        else if (itemIndex < 0)
        {
            itemIndex = vehicleSets[setIndex].Length - 1;
        }

        UpdateState();
    }

    /// <summary>
    /// Highlights only the chosen tab, selects the item, refreshes the display and scrolls the tab
    /// strip to the set.
    /// </summary>
    public void ChangeSet(int newSetIndex, int newItemIndex = 0)
    {
        for (int i = 0; i < setTabAnimators.Count; i++)
        {
            if (newSetIndex == i)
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
        itemIndex = newItemIndex;

        UpdateState();

        scrollFocus.SetIndex(setIndex, false);
    }

    /// <summary>
    /// Clones baseTab once per set under the same parent and registers each clone with the scroll
    /// focus.
    /// </summary>
    void SetupTabs()
    {
        for (int i = 0; i < setNames.Length; i++)
        {
            // A per-iteration copy, so each button's click handler keeps its own set number.
            int buttonIndexCall = i;
            GameObject gm = Instantiate(baseTab.gameObject, Vector3.zero, baseTab.transform.rotation, baseTab.transform.parent);
            gm.transform.Find("BG").GetComponent<Image>().color = setColors[buttonIndexCall];
            gm.transform.Find("BG/Icon").GetComponent<Image>().sprite = setIcons[buttonIndexCall];
            gm.transform.Find("BG/Text").GetComponent<Text>().text = setNames[buttonIndexCall];

            gm.GetComponent<Button>().onClick.AddListener(() => { ChangeSet(buttonIndexCall, 0); });

            gm.gameObject.SetActive(true);
            setTabAnimators.Add(gm.GetComponent<Animator>());
            scrollFocus.AddItem(gm.transform, true);
        }

        // Assumes at least one set. The first tab starts active, and ChangeSet moves the highlight
        // afterwards.
        setTabAnimators[0].SetBool("Active", true);
        setTabAnimators[0].Play("Active");

        tabsSetup = true;
    }
    #region NavigationHelper
    /// <summary>
    /// The path is either a numeric vehicle index or a vehicle key looked up in the data.
    /// </summary>
    public static void RegisterDeeplinkHandlers()
    {
        DeepLinks.RegisterDeeplinkHandler("vehicle", (path, args) =>
        {
            string key = path;
            int index = 0;
            if (!int.TryParse(key, out index))
            {
                index = VehicleInfoSet.instance.GetIndex(key);
            }
            // Out-of-range or unknown values are ignored. Example: path "12" is accepted only when
            // the data holds more than 12 vehicles.
            if (index >= 0 && index < VehicleInfoSet.instance.data.Length)
            {
                showThisVehicle = index;
                GameManager.instance.LoadVehicleSelectionScene(false, false);
            }
        });
    }
    #endregion
    #region Vehicle Set Helper

    /// <summary>
    /// Static so a request survives until the screen is next enabled; -1 means none, and OnEnable
    /// clears it after its first use.
    /// </summary>
    public static int showThisVehicle = -1;

    #endregion
}
