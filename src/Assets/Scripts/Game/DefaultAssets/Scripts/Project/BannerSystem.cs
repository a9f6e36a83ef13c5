/*
 * Fills three UI slots with banners drawn from three rotating pools, then plays a staggered entry
 * animation. Callers register banners with AddBanner, each bound to a pre-built child of the
 * "Banners" object, and then call FillComplete. FillComplete first runs registered template
 * handlers for cloud banners, then takes at most one Earn banner and at most one Spend banner, and
 * lets Promo banners fill what is left. The pools are static and keep their shuffled order and
 * cursor, so successive fills rotate through banners. RefreshControllerNavigation then chains the
 * filled slots' buttons between the top and bottom bars for controller input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BannerSystem : MonoBehaviour {
    private const int NUM_BANNER_SLOTS = 3;
    public enum BannerType {
        Earn,
        Spend,
        Promo
    }
    private Transform[] bannerSlots = new Transform[3];
    private Transform coinAdBlingRoot;
    public float bannerSequenceDelay = 0.15f;
    /// <summary>
    /// Static, so the last BannerSystem to run Awake decides where every Banner constructor looks
    /// for its ID and where removed banners go back to.
    /// </summary>
    private static Transform bannerRoot;
    private static Transform templateRoot;
    List<Banner> earn = new List<Banner>();
    List<Banner> spend = new List<Banner>();
    List<Banner> promo = new List<Banner>();
    private static Dictionary<string, Banner> banners; // indexed by ID
    /// <summary>
    /// These groups are static, so they keep their shuffled order and cursor across fills and
    /// across BannerSystem instances.
    /// </summary>
    static BannerGroup earnBannerGroup = new BannerGroup();
    static BannerGroup spendBannerGroup = new BannerGroup();
    static BannerGroup promoBannerGroup = new BannerGroup();
    public Action onRefresh;
    bool setup;
    bool filled;
    Action<string> onBannerAdded;
    bool entryAnimationComplete;

    public void Awake () {
        if ( setup ) return;

        // The first three children of this object are the slots, and their hierarchy order is the
        // fill and navigation order.
        for ( int i = 0; i < NUM_BANNER_SLOTS; i++ )
            bannerSlots[i] = transform.GetChild( i );
        bannerRoot = transform.Find( "Banners" );
        templateRoot = transform.Find( "Templates" );
        banners = new Dictionary<string, Banner>();
        setup = true;
    }

    /// <summary>
    /// Needs a child named ID under the "Banners" object, which the Banner constructor looks up.
    /// The banner is only registered here; FillComplete may place it in a slot later.
    /// </summary>
    public Banner AddBanner (BannerType type, string ID, Action onClick = null, Func<Banner, bool> isEligible = null) {
        Banner banner = new Banner( ID, onClick, isEligible );
        switch ( type ) {
        case BannerType.Earn:
            earn.Add( banner );
            break;
        case BannerType.Spend:
            spend.Add( banner );
            break;
        case BannerType.Promo:
            promo.Add( banner );
            break;
        }
        banners[ID] = banner;
        return banner;
    }

    /// <summary>
    /// onAdded is given each banner ID as it is placed, and it is cleared before returning, so only
    /// placements made during this call are reported.
    /// </summary>
    public void FillComplete (Action<string> onAdded = null) {
        AddAllBannersFromCloud();

        onBannerAdded = onAdded;
        earnBannerGroup.Setup( earn.ToArray() );
        spendBannerGroup.Setup( spend.ToArray() );
        promoBannerGroup.Setup( promo.ToArray() );
        int slotsFilled = 0;
        // All three groups share slotsFilled, so Earn and Spend get at most one slot each before
        // Promo. For Promo, -1 never reaches 0 when decremented, so it is limited only by free
        // slots and one lap; e.g. with no eligible Earn banner, Spend takes one slot and Promo may
        // fill the other two.
        earnBannerGroup.Evaluate( ref slotsFilled, AddBanner, 1 );
        spendBannerGroup.Evaluate( ref slotsFilled, AddBanner, 1 );
        promoBannerGroup.Evaluate( ref slotsFilled, AddBanner, -1 );
        filled = true;

        // Coroutines cannot start on an inactive object, so in that case SetActive starts the
        // animation later.
        if ( gameObject.activeInHierarchy ) StartCoroutine( AnimateEntry() );
        if ( onRefresh != null ) onRefresh();
        onBannerAdded = null;
    }

    public void SetActive (bool on) {
        gameObject.SetActive( on );
        // Starts the entry animation after a fill if no run has finished yet, including a run cut
        // off by deactivation.
        if ( on && filled && !entryAnimationComplete ) StartCoroutine( AnimateEntry() );
    }

    void AddBanner (Banner banner) {
        // Takes the first empty slot; when all slots are full, the banner stays where it is and
        // onBannerAdded is not called.
        for ( int i = 0; i < NUM_BANNER_SLOTS; i++ ) {
            if ( bannerSlots[i].childCount == 0 ) {
                banner.root.SetParent( bannerSlots[i], false );
                banner.SetActive( true );
                if ( onBannerAdded != null ) onBannerAdded( banner.ID );
                return;
            }
        }
    }

    // should be called when a banner is no longer relevant
    public void RemoveBanner (Banner banner) {
        banner.SetActive( false );
        // Moving the banner back under the "Banners" object is what makes Banner.active false.
        banner.root.SetParent( bannerRoot, false );
    }

    IEnumerator AnimateEntry () {
        for ( int i = 0; i < bannerSlots.Length; i++ ) {
            // First hides the banner in each slot holding one, and hides other slots entirely. The
            // second loop then skips hidden slots and reveals banners one by one,
            // bannerSequenceDelay seconds apart.
            if ( bannerSlots[i].childCount == 1 ) bannerSlots[i].GetChild( 0 ).gameObject.SetActive( false );
            else bannerSlots[i].gameObject.SetActive( false );
        }
        for ( int i = 0; i < bannerSlots.Length; i++ ) {
            if ( !bannerSlots[i].gameObject.activeSelf ) continue;

            AudioManager.instance.PlaySoundEffect( AudioManager.SoundType.UI_WooshIn );
            bannerSlots[i].GetChild( 0 ).gameObject.SetActive( true );
            yield return new WaitForSeconds( bannerSequenceDelay );
        }
        entryAnimationComplete = true;
    }

    Button[] GetValidButtons (Button[] buttons) {
        List<Button> newButtons = new List<Button>( buttons.Length );
        for ( int i = 0; i < buttons.Length; i++ ) {
            Button button = buttons[i];
            if ( !button.gameObject.activeSelf ) continue;

            newButtons.Add( button );
        }
        return newButtons.ToArray();
    }

    // create automatic navigation for buttons
    // should be called after all banners have been filled (calling this assumes all banner slots filled)
    public void RefreshControllerNavigation (Button[] topButtonsAll, Button[] bottomButtonsAll) {
        // create refresh button navigation references
        Navigation[] refreshButtonNav = null;
        Button[] refreshButtons = null;
        Button[] topButtons = GetValidButtons( topButtonsAll );
        Button[] bottomButtons = GetValidButtons( bottomButtonsAll );
        // Slots fill from the first, so the index of the first empty slot equals the number of
        // filled ones; e.g. slots 0 and 1 filled give two.
        int refreshButtonCount = bannerSlots.Length;
        for ( int i = 0; i < bannerSlots.Length; i++ ) {
            if ( bannerSlots[i].childCount == 0 ) {
                refreshButtonCount = i;
                break;
            }
        }
        refreshButtons = new Button[refreshButtonCount];
        refreshButtonNav = new Navigation[refreshButtonCount];
        if ( refreshButtons.Length == 0 ) return;

        // cache the first and last refresh buttons and their navigation references
        for ( int i = 0; i < refreshButtons.Length; i++ ) {
            // Searches inactive children too; a slot without an interactable button is left null
            // and skipped in the chain.
            refreshButtons[i] = bannerSlots[i].GetComponentInChildren<Button>( true );
            if ( refreshButtons[i] != null ) {
                if ( !refreshButtons[i].interactable ) {
                    refreshButtons[i] = null;
                }
                else {
                    refreshButtonNav[i] = refreshButtons[i].navigation;
                    // Explicit mode makes Unity use the selectOnUp and selectOnDown targets set
                    // below.
                    refreshButtonNav[i].mode = Navigation.Mode.Explicit;

                }
            }
        }

        // setup navigation
        Button firstRefreshButton = null;
        Button finalRefreshButton = null;
        for ( int i = 0; i < refreshButtons.Length; i++ ) {
            if ( refreshButtons[i] == null ) continue;

            // setup up navigation
            if ( firstRefreshButton == null ) {
                firstRefreshButton = refreshButtons[i];
                // The first usable button points up to the middle top button, e.g. index 2 of
                // either five or four buttons; topButtons must not be empty once inactive buttons
                // are removed.
                refreshButtonNav[i].selectOnUp = topButtons[topButtons.Length / 2];
            }

            // setup down navigation
            int j = i;
            // Finds the next non-null button so gaps are skipped: with buttons only in slots 0 and
            // 2, slot 0 links down to slot 2 and slot 2 links back up.
            while ( ++j < refreshButtons.Length ) {
                if ( refreshButtons[j] != null ) break;
            }
            if ( j < refreshButtons.Length ) {
                refreshButtonNav[i].selectOnDown = refreshButtons[j];
                refreshButtonNav[j].selectOnUp = refreshButtons[i];
            }
            else {
                finalRefreshButton = refreshButtons[i];
                // The last usable button points down to the middle bottom button, and the loop
                // ends.
                refreshButtonNav[i].selectOnDown = bottomButtons[bottomButtons.Length / 2];
                break;
            }
        }

        // submit refresh button navigation references
        for ( int i = 0; i < refreshButtons.Length; i++ )
            if ( refreshButtons[i] != null ) refreshButtons[i].navigation = refreshButtonNav[i];

        // take on topbar button navigations
        for ( int i = 0; i < topButtons.Length; i++ ) {
            // Every interactable top button selects down to the first refresh button, and every
            // interactable bottom button selects up to the last one. Both targets are null when no
            // slot had an interactable button.
            if ( !topButtons[i].interactable ) continue;
            Navigation nav = topButtons[i].navigation;
            nav.selectOnDown = firstRefreshButton;
            topButtons[i].navigation = nav;
        }

        // take on bottombar button navigations
        for ( int i = 0; i < bottomButtons.Length; i++ ) {
            if ( !bottomButtons[i].interactable ) continue;
            Navigation nav = bottomButtons[i].navigation;
            nav.selectOnUp = finalRefreshButton;
            bottomButtons[i].navigation = nav;
        }
    }

    public class Banner {
        public string ID { get; private set; }
        public Transform root;
        public Action onClick;
        public Func<Banner, bool> eligibilityCheck;
        GameObject onAppear;
        GameObject onConsume;
        Text onAppearTxt;
        Text onConsumeTxt;
        Button button;
        /// <summary>
        /// The banner's object must be a child of the "Banners" object named ID, with an "OnAppear"
        /// child that holds a "Text" child; "OnConsume" is optional.
        /// </summary>
        public Banner (string ID, Action onClick = null, Func<Banner, bool> eligibilityCheck = null) {
            this.ID = ID;
            root = bannerRoot.Find( ID );
            button = root.GetComponent<Button>();
            this.onClick = onClick;
            button.onClick.AddListener( OnClick );
            onAppear = root.Find( "OnAppear" ).gameObject;
            onAppearTxt = onAppear.transform.Find( "Text" ).GetComponent<Text>();
            Transform onConsumeCheck = root.Find( "OnConsume" );
            if ( onConsumeCheck != null ) {
                onConsume = onConsumeCheck.gameObject;
                onConsumeTxt = onConsume.transform.Find( "Text" ).GetComponent<Text>();
            }
            this.eligibilityCheck = eligibilityCheck;
        }

        public bool eligible {
            // Needs CloudSettings to give true for "gameover-banner-" plus the lower-cased ID, and
            // any custom check to pass; e.g. ID "Video" reads "gameover-banner-video".
            get { return CloudSettings.GetBoolean( "gameover-banner-" + ID.ToLower(), true ) && ( eligibilityCheck == null || eligibilityCheck( this ) ); }
        }
        /// <summary>
        /// True once the banner has left the "Banners" object, e.g. after AddBanner moves it into a
        /// slot.
        /// </summary>
        public bool active { get { return root.parent != bannerRoot; } }

        public void SetFillState (string onAppearMessage = null, string onConsumeMessage = null) {
            // A null message hides its section; an empty string shows it but keeps the current
            // text, and any other text replaces it. The button is clickable only while OnAppear is
            // shown.
            bool doAppear = null != onAppearMessage;
            bool doConsume = null != onConsumeMessage;

            onAppear.SetActive( doAppear );
            if ( doAppear && onAppearMessage != null && onAppearMessage != string.Empty )
                onAppearTxt.text = onAppearMessage;
            if ( onConsume != null ) {
                onConsume.SetActive( doConsume );
                if ( onConsumeMessage != null && onConsumeMessage != string.Empty )
                    onConsumeTxt.text = onConsumeMessage;
            }
            button.interactable = doAppear;
        }

        public void SetVisibleState (bool showOnAppear) {

            onAppear.SetActive( showOnAppear );
            if ( onConsume != null ) onConsume.SetActive( !showOnAppear );
            button.interactable = showOnAppear;
        }

        public void Flash () {
            if ( !active ) return;

            // Turning the object off and on runs its components' disable and enable again; banners
            // still under the "Banners" object are left as they are.
            SetActive( false );
            SetActive( true );
        }

        public void SetActive (bool on) {
            root.gameObject.SetActive( on );
        }

        void OnClick () {
            if ( onClick != null ) onClick();
            button.animator.SetTrigger( "Normal" );
        }

        public void SetBannerColor (Color color) {
            var image = root.GetComponent<Image>();
            if ( image != null ) {
                image.color = color;
            }
        }

        public void SetButtonImage (Sprite sprite) {
            var image = onAppear.transform.Find("Button").GetComponent<Image>();
            if (image != null)
                image.sprite = sprite;
        }

        public void SetButtonIcon (Sprite sprite, Color color) {
            var icon = onAppear.transform.Find("Button");
            // Looks under OnAppear for Button/Image. The icon is shown, and its colour cycle, if
            // present, ends on the same colour that tints the button background.
            var image = icon.Find( "Image" ).GetComponent<SdfImage>();
            if (image != null) {
                image.sprite = sprite;
                image.gameObject.SetActive( true );
                var imageColourCycle = image.GetComponent<ImageColourCycle>();
                if ( imageColourCycle != null ) imageColourCycle.colorEnd = color;
            }
            var background = icon.GetComponent<Image>();
            if ( background != null ) background.color = color;
        }
    }

    /// <summary>
    /// Holds one pool's banners, a shuffled permutation of their indices, and a cursor into that
    /// permutation that persists between Evaluate calls.
    /// </summary>
    private class BannerGroup {
        Banner[] banners;
        int[] indices;
        int lastBannerIndex;

        public void Setup (Banner[] banners) {
            this.banners = banners;
            // Reshuffles only when the banner count changes, so a refill with the same number of
            // banners keeps the order and cursor.
            if ( indices == null || indices.Length != banners.Length ) {
                indices = Enumerable.Range( 0, banners.Length ).ToArray();
                Shuffle();
            }
        }

        public void Evaluate (ref int bannerTally, Action<Banner> addBanner, int requestedAmount = -1) {
            if ( banners.Length == 0 ) return;

            // This local copy marks where the pass started, so the loop stops after one full
            // circle even if no banner is eligible.
            int lastBannerIndex = this.lastBannerIndex;
            bool lapped = false;
            // Example with four banners, the cursor at 2 and requestedAmount 1: an ineligible
            // banner at position 2 moves the cursor to 3. An eligible banner there is added, the
            // cursor wraps to 0 and sets lapped, and the loop ends with one banner taken.
            while ( bannerTally < NUM_BANNER_SLOTS ) {
                var banner = banners[indices[this.lastBannerIndex]];
                if ( banner.eligible ) {
                    addBanner( banner );
                    bannerTally++;
                    requestedAmount--;
                }
                this.lastBannerIndex = ( this.lastBannerIndex + 1 ) % banners.Length;
                if ( this.lastBannerIndex == 0 ) lapped = true;
                if ( requestedAmount == 0 ) break;
                if ( this.lastBannerIndex == lastBannerIndex ) break;
            }
            if ( lapped ) Shuffle(); // not mid-lap: the rest of a lap begun past 0 keeps its order
        }

        void Shuffle () {
            // You cannot get three random elements if the array is smaller than 3
            if ( banners.Length < 3 )
                return;
            // Each call seeds a new generator and swaps every position with a random one, changing
            // which banners come first after a wrap.
            System.Random rand = new System.Random();
            for ( int i = 0; i < indices.Length; i++ ) {
                int p = rand.Next( 0, indices.Length );
                int swap = indices[i];
                indices[i] = indices[p];
                indices[p] = swap;
            }
        }
    }

    #region Banner template handler

    private static Dictionary<string, Func<DraranorMessages.Banner, BannerSystem, Banner>> templateHandlers;
    /// <summary>
    /// Handlers are keyed by template name, matching a child of the "Templates" object;
    /// Dictionary.Add throws if the key is already registered.
    /// </summary>
    public static void AddTemplateHandler(string key, Func<DraranorMessages.Banner, BannerSystem, Banner> func) {
        if (templateHandlers == null) {
            templateHandlers = new Dictionary<string, Func<DraranorMessages.Banner, BannerSystem, Banner>>(1);
        }
        templateHandlers.Add(key, func);
    }

    /// <summary>
    /// Pull and add all the banners from the cloud.
    /// </summary>
    void AddAllBannersFromCloud() {
        // Does nothing until Awake has found the Templates object and at least one handler has
        // been added.
        if ( templateRoot == null || templateHandlers == null ) return;
        DraranorMessages.Banner[] cloudBanners = DraranorMessages.GetBanners();
        if ( cloudBanners == null ) return;

        for ( int i = 0; i < cloudBanners.Length; ++i ) {
            DraranorMessages.Banner cloudBanner = cloudBanners[i];
            Func<DraranorMessages.Banner, BannerSystem, Banner> template = null;
            templateHandlers.TryGetValue( cloudBanner.template, out template );

            Transform templateBanner = templateRoot.Find( cloudBanner.template );
            // A cloud banner is built only when its template name has both a handler and a child
            // under Templates; any other is skipped.
            if ( templateBanner != null && template != null ) {
                GameObject goResult = Instantiate( templateBanner.gameObject );
                goResult.transform.SetParent( bannerRoot );
                // The clone is named with the cloud ID before the handler runs, so a Banner
                // created with that ID can find it under the "Banners" object.
                goResult.name = cloudBanner.id;

                Banner banner = template( cloudBanner, this );
            }
        }
    }
    #endregion
}
