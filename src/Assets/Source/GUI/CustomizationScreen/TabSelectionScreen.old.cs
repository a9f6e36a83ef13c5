/*
 * Base behaviour for a customization screen that browses items grouped into sets, with one action
 * button (play, equip, buy with cash or coins, unavailable) shown for the current selection.
 * Derived screens supply the data (sets, set lengths, prices) and the click handlers, and this
 * class wires them to UI children found by path in Awake. Setup must run before the screen is
 * used: it forces Awake, then calls CreateSets, RequestPrices and Equip. While enabled, the screen
 * listens for store transaction updates. It also provides pooled tabs and info notes, a timed
 * purchase-status banner, and back-button handling.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Purchasing;
using System;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using Object = UnityEngine.Object;
using Stopwatch = System.Diagnostics.Stopwatch;

/// <summary>
/// Derived screens call SelectionUpdate and the helper methods, and override UpdateState to decide
/// which action and notes to show for itemIndex and setIndex.
/// </summary>
public abstract class TabSelectionScreen : MonoBehaviour {
    protected UnityEngine.UI.Text itemLabel;
    protected UnityEngine.UI.Text setLabel;
    protected UnityEngine.UI.Text indexLabel;
    protected UnityEngine.UI.Image setIcon;
    public GameObject screenCard;
    private PackScreen packScreen;
    protected AllPacksScreen packManager;
    public ScrollItemFocus scrollFocus;
    protected string[] setNames;
    protected Sprite[] setIcons;
    protected Color[] setColors;
    
    public enum Action {
        Play,
        Equip,
        CashBuy,
        CoinBuy,
        Trial,
        Unavailable,
        Loading,
    }
    /// <summary>
    /// Holds the three rarity badges found under Item/Rarity; Awake fills slots 0 to 2 and labels
    /// them with tiers 1 to 3.
    /// </summary>
    protected GameObject[] itemTiers = new GameObject[3] {
        null,
        null,
        null,
    };

    /// <summary>
    /// Both indices stay at -1 until something is selected, and OnDisable resets them to -1.
    /// </summary>
    public int setIndex = -1;
    public int itemIndex = -1;

    private float itemWidth;
    private float itemsOnScreen;

    /// <summary>
    /// Indexed by the Action enum value, so its seven slots match the enum's seven members; a slot
    /// stays null when no child of that name exists.
    /// </summary>
    protected GameObject[] actionObjs = new GameObject[7];

    private bool awake;
    private bool setup;
    private bool equipped;
    protected bool loadItemsComplete;
    public float autoLoadPreviewsInterval = 1.0f;

    protected abstract void CreateSets();
    protected abstract int LengthOfSet(int setIndex);
    protected abstract int SetCount();

    protected abstract void UpdateState();
    protected abstract void OnPlayClicked();
    protected abstract void OnEquipClicked();
    protected abstract void OnCashBuyClicked();
    protected abstract void OnCoinBuyClicked();
    protected abstract void OnUnavaliableClicked();

    protected abstract void OnExit();
    public abstract void RefreshData();

    protected Text cashBuyLabel;
    protected Text coinBuyLabel;
    /// <summary>
    /// Wraps a button whose Animator has an "Active" bool and "Active"/"Inactive" states. It keeps
    /// the active flag separately, so the flag survives while the GameObject is hidden.
    /// </summary>
    public class Tab
    {
        public Transform root;
        private Animator animator;
        public Image iconImg;

        public enum State
        {
            Active,
            Inactive,
            Enabled,
            Disabled
        };
        private static int activeHash = Animator.StringToHash("Active");
        private static int enabledHash = Animator.StringToHash("Enabled");

        private bool active;

        public Tab(Transform root, UnityEngine.Events.UnityAction onClick)
        {
            this.root = root;
            this.animator = root.GetComponent<Animator>();
            this.iconImg = root.Find("BG/Icon").GetComponent<Image>();

            root.GetComponent<Button>().onClick.AddListener(onClick);
        }

        public Sprite icon {
            set {
                iconImg.enabled = true;
                iconImg.sprite = value;
            }
            get {
                return iconImg.sprite;
            }
        }

        /// <summary>
        /// Active/Inactive only record the flag and push it to the animator if the object is shown.
        /// Enabled/Disabled show or hide the object. On enabling they also jump the animator
        /// straight to the matching state, because a freshly activated animator would otherwise
        /// start from its default state.
        /// </summary>
        public void SetState(State state)
        {
            switch (state)
            {
                case State.Active:
                case State.Inactive:
                    active = state == State.Active;
                    break;
                case State.Enabled:
                case State.Disabled:
                    var enabled = state == State.Enabled;
                    root.gameObject.SetActive(enabled);
                    if (enabled) {
                        animator.SetBool(activeHash, active);
                        animator.Play(active ? "Active" : "Inactive");
                    }
                    return;
            };

            // change animator state
            if (root.gameObject.activeSelf)
            {
                // Skipped while the object is hidden; the flag is applied later, when Enabled
                // re-shows the tab.
                animator.SetBool(activeHash, active);
            }
        }
    }

    public class Set : Tab
    {
        public string name;
        public int startIndex;

        public Set(Transform root, UnityEngine.Events.UnityAction onClick) : base(root, onClick)
        {
        }

        /// <summary>
        /// Besides the name and icon, it keeps the position of the set's first item and tints the
        /// BG child with the set colour.
        /// </summary>
        public void Fill(string name, Sprite icon, int startIndex, Color color)
        {
            this.name = name;
            this.icon = icon;
            this.startIndex = startIndex;
            root.Find("BG").GetComponent<Image>().color = color;
        }
    }

    public class Item : Tab
    {
        public int set;
        public int item;
        public bool setIcon;

        public GameObject[] states;
        public GameObject[] tiers;

        /// <summary>
        /// Caches the children of the optional Status and Tier nodes in order, so a child's
        /// position is the value that SetOwnership or SetTier selects. When a node is absent its
        /// array stays null.
        /// </summary>
        public Item(Transform root, UnityEngine.Events.UnityAction onClick) : base(root, onClick)
        {
            Transform statusRoot = root.Find("Status");
            if (statusRoot != null) {
                states = new GameObject[statusRoot.childCount];
                for (int i = 0; i < states.Length; i++) {
                    states[i] = statusRoot.GetChild(i).gameObject;
                }
            }

            Transform tierRoot = root.Find("Tier");
            if (tierRoot != null) {
                tiers = new GameObject[tierRoot.childCount];
                for (int i = 0; i < tiers.Length; i++) {
                    tiers[i] = tierRoot.GetChild(i).gameObject;
                }
            }
        }

        public void Fill(int set, int item)
        {
            this.set = set;
            this.item = item;
            setIcon = false;
        }
        
        /// <summary>
        /// Shows only the status child whose position equals ownership. A value outside the range
        /// hides them all, for example 3 with three children.
        /// </summary>
        public void SetOwnership(int ownership)
        {
            for (int i = 0; i < states.Length; i++) {
                states[i].SetActive(i == ownership);
            }
        }

        /// <summary>
        /// Works like SetOwnership but over the Tier children.
        /// </summary>
        public void SetTier(int tier)
        {
            for (int i = 0; i < tiers.Length; i++) {
                tiers[i].SetActive(i == tier);
            }
        }
    }

    /// <summary>
    /// Pool of clones of one Transform, reused across refills: call Reset, then Get once per entry
    /// needed. Because this is a struct, it must be used through the field itself; a copy would
    /// advance its own poolIndex but share the same list.
    /// </summary>
    protected struct Template
    {
        public Transform obj;
        public List<Transform> pool;
        private int poolIndex;

        public Template(Transform obj)
        {
            this.obj = obj;
            // The original template is the first pooled entry, so the first Get returns the
            // template itself and clones are only made beyond it.
            this.pool = new List<Transform>() { obj };
            this.poolIndex = 0;
        }

        /// <summary>
        /// Returns the next unused entry. When every pooled entry is already handed out, it first
        /// adds a new clone under the template's parent.
        /// </summary>
        public Transform Get()
        {
            if (poolIndex == pool.Count) {
                pool.Add(Instantiate(obj, obj.parent));
            }
            var inst = pool[poolIndex];
            poolIndex++;
            return inst;
        }

        /// <summary>
        /// Only rewinds the cursor: entries that are not handed out again keep their last content
        /// and active state.
        /// </summary>
        public void Reset()
        {
            poolIndex = 0;
        }
    }   // Template

    protected Template setTemplate;
    protected Template itemTemplate;
    
    protected string[] prices;
    protected string currentPackID;

    protected bool inTransition;
    protected bool isTransacting;

    protected GameObject IAPHintObj;

    protected class PurchaseStatus {
        private GameObject obj;
        private Text label;

        public PurchaseStatus(Transform root) {
            this.label = root.GetComponentInChildren<Text>(true);
            this.obj = root.gameObject;
        }

        public void Show(string message)
        {
            SetActive(true);
            label.text = message;
        }

        public void SetActive(bool on)
        {
            obj.SetActive(on);
        }
    }
    protected PurchaseStatus purchaseStatus;

    /// <summary>
    /// Null slots from children missing in Awake are skipped.
    /// </summary>
    protected void HideActions() {
        Array.ForEach(actionObjs, obj => {
            if (obj != null) { obj.SetActive(false); }
        });
    }

    /// <summary>
    /// Expects the slot for this action to be filled; it is not checked for null, unlike in
    /// HideActions.
    /// </summary>
    protected void ShowAction(Action action) {
        actionObjs[(int)action].SetActive(true);
    }

    public class InfoNote
    {
        private GameObject obj;
        private GameObject infoObj;
        private Image               icon;
        private Image               infoIcon;
        private SdfImage            iconSdf;
        private Sprite              defaultInfoIconSprite;
        private Text                label;

  		private System.Action onTap;

        public InfoNote(Transform root)
        {
            this.obj       = root.gameObject;
            this.icon      = root.Find("Image")  .GetComponent<Image>();
            this.iconSdf   = root.Find("SDFImage").GetComponent<SdfImage>();
            this.label     = root.Find("Text")   .GetComponent<Text>();
            this.infoObj   = root.Find("Button").gameObject;
            this.infoIcon  = this.infoObj.transform.Find("Icon").GetComponent<Image>();
            this.defaultInfoIconSprite = infoIcon.sprite;

            this.onTap     = null;

            root.GetComponent<Button>().onClick.AddListener(OnTap);
        }

        /// <summary>
        /// A sprite whose name contains "SDF" goes to the SdfImage, and the plain Image gets null;
        /// any other sprite goes to the plain Image. The info button appears only when a tap action
        /// is given. Its icon falls back to the sprite captured in the constructor.
        /// </summary>
        public void Fill(Sprite sprite, string text, System.Action onTapAction, Sprite onTapIcon)
        {
            var sdf = sprite == null ? false : sprite.name.Contains("SDF");

            icon   .SetActiveContent(  sdf ? null    : sprite);
            iconSdf.SetActiveContent(  sdf ? sprite  : null);
            label  .SetActiveContent(  text );

            this.infoIcon.sprite = onTapIcon ?? this.defaultInfoIconSprite;

			this.onTap = onTapAction;
			this.infoObj.SetActive(this.onTap != null);

            SetActive(true);
        }

        public void SetActive(bool on)
        {
            obj.SetActive(on);
        }

		private void OnTap() {
			if(this.onTap != null) this.onTap();
		}
    }

	private List<InfoNote> infoNotes = new List<InfoNote>();

    /// <summary>
    /// Call after the FillTab calls with the number filled. Example: with 3 notes built and
    /// noteCount 1, notes 1 and 2 are hidden; with 0, the whole Info root is hidden.
    /// </summary>
    protected void UpdateInfoNotes(int noteCount) {
        noteRoot.gameObject.SetActive(noteCount > 0);
        for (int i = noteCount; i < infoNotes.Count; i++) {
            infoNotes[i].SetActive(false);
        }
    }

    private Transform noteRoot;
    private Transform noteTemplate;

    public Sprite bonusCoins;
    public Sprite viewPack;
    public Sprite specialTabIcon;
    public Sprite[] specialAbilities;

    public Color defaultTab;
    public Color ownedTab;
    public Color specialTab;

    /// <summary>
    /// Fills note number index and advances it, so callers start at 0 and call this once per note
    /// in order. A note is only created when index equals the current count. Note 0 reuses the
    /// template object itself, and later ones are clones under noteRoot.
    /// </summary>
    protected void FillTab(ref int index, Sprite sprite, string text, System.Action onTap, Sprite onTapIcon) {
        if (index == infoNotes.Count) {
            var inst = index > 0 ? Instantiate(noteTemplate, noteRoot) : noteTemplate;
            infoNotes.Add(new InfoNote(inst));
        }
        infoNotes[index].Fill(sprite, text, onTap, onTapIcon);
        index++;
    }

    private IEnumerator TimedTransactionStatusDismiss(float duration) {
        yield return new WaitForSeconds(duration);

        if (purchaseStatus != null) {
            purchaseStatus.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the banner now and hides it after duration seconds of scaled time. OnDisable's
    /// StopAllCoroutines cancels a pending hide unless the manager is exiting.
    /// </summary>
    protected void TimedTransactionStatus(string message, float duration) {
        purchaseStatus.Show(message);
        StartCoroutine(TimedTransactionStatusDismiss(duration));
    }

    protected abstract void RequestPrices();
    protected abstract void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state);

    protected class InfoPopup {
        private PopupDialog popup;
        private Text messageTxt;

        public InfoPopup(Transform root)
        {
            this.popup = root.GetComponent<PopupDialog>();
            this.messageTxt = root.Find("Dialog/Message").GetComponent<Text>();
        }

        public void Show(string message, Action<int> onResult = null)
        {
            messageTxt.text = message;
            popup.Show(onResult);
        }
    }
    protected InfoPopup infoPopup;
    protected InfoPopup confirmPopup;
    
    /// <summary>
    /// Guarded by the awake flag because Setup may call it before Unity does; the second call then
    /// returns at once.
    /// </summary>
    protected virtual void Awake()
    {
        if (awake) { return; }

        var actionRoot = transform.Find("Selection/Actions");
        // Finds each action by the enum member's name under Selection/Actions, such as "CashBuy"
        // for slot 2.
        for (int i = 0; i < actionObjs.Length; i++) {
            var actionTrans = actionRoot.Find(((Action)i).ToString());
            if (actionTrans == null) continue;

            actionObjs[i] = actionTrans.gameObject;
        }

        // Only Play, Equip, CashBuy, CoinBuy and Unavailable get click handlers, so those five
        // children must exist. Trial and Loading are only shown or hidden.
        actionObjs[0].GetComponent<Button>().onClick.AddListener(OnPlayClicked);
        actionObjs[1].GetComponent<Button>().onClick.AddListener(OnEquipClicked);
        actionObjs[2].GetComponent<Button>().onClick.AddListener(OnCashBuyClicked);
        actionObjs[3].GetComponent<Button>().onClick.AddListener(OnCoinBuyClicked);
        actionObjs[5].GetComponent<Button>().onClick.AddListener(OnUnavaliableClicked);
        cashBuyLabel = actionObjs[2].GetComponentInChildren<Text>();
        coinBuyLabel = actionObjs[3].GetComponentInChildren<Text>();

        purchaseStatus = new PurchaseStatus(transform.Find("TransactionStatus"));

        this.packScreen = transform.parent.GetComponentInChildren<PackScreen>(true);
        this.packManager = transform.parent.Find("AllPacksScreen").GetComponent<AllPacksScreen>();

        noteRoot = transform.Find("Info");
        noteTemplate = noteRoot.Find("Note");

        infoPopup    = new InfoPopup(transform.parent.Find("InfoPopup"));
        confirmPopup = new InfoPopup(transform.parent.Find("ConfirmPopup"));

        var selection = transform.Find("Item");
        this.itemLabel  = selection.Find("Text").GetComponent<Text>();
        this.setLabel   = selection.Find("Set/Text").GetComponent<Text>();
        this.setIcon    = selection.Find("Set/Icon").GetComponent<Image>();
        this.indexLabel = selection.Find("IndexText").GetComponent<Text>();

        for (int i = 0; i < itemTiers.Length; i++) {
            this.itemTiers[i] = selection.Find("Rarity").GetChild(i).gameObject;
            var itemTier = this.itemTiers[i].transform.Find("Text").GetComponent<Text>();
            // The key ends in the tier number: for i = 0, "F0" formats 1 as "1", giving
            // "common.rarity.tier.1".
            itemTier.text = Translation.Get("common.rarity.tier." + (i + 1).ToString("F0"));
        }

        IAPHintObj = transform.Find("PurchaseNote").gameObject;
        awake = true;
    }

    /// <summary>
    /// Subscribes here and unsubscribes in OnDisable, so transaction updates only reach the screen
    /// while it is enabled. Equip runs only after Setup has been called once.
    /// </summary>
    protected virtual void OnEnable()
    {
        StoreManager.TransactionUpdateEvent += OnTransactionUpdate;

        screenCard.SetActive(true);
        if (setup) {
            Equip();
        }
    }

    void Start()
    {
        if (GameData.HasInAppPurchasedAnything()) { IAPHintObj.SetActive(false); }
    }

    void Update()
    {
        // Back leaves the screen only when nothing else owns input: no transition, no pending
        // purchase, no pack screen and no popup.
        if (!inTransition && !isTransacting && !packScreen.gameObject.activeSelf && !PopupDialog.anInstanceIsActive && Gamepad.GetButtonDown(Gamepad.Button.BACK)) {
            ToHome();
        }
    }

    protected virtual void OnDisable()
    {
        StoreManager.TransactionUpdateEvent -= OnTransactionUpdate;

        // When the manager is exiting, coroutines and the selection are left as they are.
        if (CustomizationManager.exiting) {
            return;
        }
        StopAllCoroutines();

        equipped = false;
        itemIndex = setIndex = -1;
    }

    /// <summary>
    /// Sets are created before prices are requested, and the derived RequestPrices may rely on that
    /// order.
    /// </summary>
    public void Setup()
    {
        if (!awake) { Awake(); }

        setup = true;

        CreateSets();
        RequestPrices();
        Equip();
    }

    /// <summary>
    /// Runs its body once between disables, because OnDisable clears the flag.
    /// </summary>
    private void Equip()
    {
        if (equipped) { return; }

        equipped = true;
    }

    /// <summary>
    /// An argument of -1 (the default) leaves that index unchanged. The set label and icon are
    /// rewritten only when the set actually changes. UpdateState runs in every case.
    /// </summary>
    private void SelectionUpdate(int item = -1, int set = -1)
    {
        if (item > -1 && item != itemIndex) {
            itemIndex = item;
        }

        if (set > -1 && set != setIndex) {
            this.setLabel.text = setNames[set];
            this.setIcon.sprite = setIcons[set];
            setIndex = set;
        }

        UpdateState();
    }

    protected void GoToPack() {
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        this.packManager.GoToPack(currentPackID);
    }


    /// <summary>
    /// Sets a static flag on StartScreen before exiting the customization manager with false.
    /// </summary>
    protected void ToHome() {
        StartScreen.bShowPackOnOpen = true;
        CustomizationManager.instance.Exit(false);
    }

    protected void EnableInteraction(bool on) {
        CustomizationManager.instance.EnableInteraction(on);
    }

    /// <summary>
    /// isTransacting also blocks the back button in Update, and interaction stays disabled from
    /// here on.
    /// </summary>
    protected void StartTransaction(string product) {
        isTransacting = true;
        EnableInteraction(false);
        StoreManager.RequestProductPayment(product);
    }
}
