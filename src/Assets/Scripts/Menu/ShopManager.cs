/*
 * Runs a shop screen with vehicle and costume tabs in front of a freshly generated diorama
 * backdrop. Awake wires up the buttons it finds under the parent canvas. OnEnable records the
 * current vehicle and costume and then enters the static state through SetState, which rebuilds
 * the diorama, shows one sub-shop and refreshes the tabs and the prize button. Static fields
 * (state, selectedTheme, returnToMain, originalTheme, onBack) let OpenPackItem preset the shop
 * before it switches to the shop panel, and Back or ExitShop use them when leaving. ExitShop
 * reloads a scene when the theme or the selection changed; otherwise it falls back to Back.
 */
using System;
using System.Collections.Generic;
using Stores;
using UnityEngine;
using UnityEngine.UI;

public class ShopManager : MonoBehaviour
{
    /// <summary>
    /// The numeric values matter: SetState(int) casts straight to this enum, and the tab logic
    /// compares tab index + 1 with the state, so Vehicles (1) hides tab 0, Costume (2) hides tab 1,
    /// and Neutral (0) hides neither.
    /// </summary>
    public enum State { Neutral, Vehicles, Costume};

    /// <summary>
    /// Decides in Back whether to show the vehicle on the main screen (true) or open the world map
    /// at selectedTheme (false); Back resets it to true after each exit.
    /// </summary>
    public static bool returnToMain = true;
    /// <summary>
    /// Theme index saved by OpenPackItem so Back can restore it; -1 means there is nothing to
    /// restore.
    /// </summary>
    private static int originalTheme = -1;
    /// <summary>
    /// Set true on every leaving path (Back, ExitShop, prize screen) and false again in OnEnable.
    /// </summary>
    public static bool exiting = false;
    public static ShopManager instance;

    /// <summary>
    /// Index into ThemeMapDatabase content, not into ThemeInfoSet, so it can differ from
    /// ThemeInfo.currentIndex.
    /// </summary>
    public static int selectedTheme;

    public static State state;

    [SerializeField]
    private CanvasGroup canvasGroup = null;

    public RectTransform screenControls;
    public VehicleShopUI vehicleShop;
    public CostumeShopUI costumeShop;
    public PackShopUI packShop;
    public GameObject[] tabButtons;
    public Transform[] tabAnchors;

    public GameObject dioramaRoot;
    GameObject sectionsRoot;
    GameObject sectionsRootCopy;

    GameObject prizeButtonObj;

    /// <summary>
    /// Snapshots taken in OnEnable; ExitShop compares them with the current selection to decide
    /// whether a scene reload is needed.
    /// </summary>
    private int currentVehicleID = -1;
    private int currentCostumeID = -1;

    private bool setup;

    public Material secretMaterial;

    public MeshRenderer SkyRing;

	/// <summary>
	/// Lets SwitchTheme reload the sky ring only on first use or after the theme changes.
	/// </summary>
	private int LastLoadedTheme = -1;

    private void Awake()
    {
        instance = this;

        // New controls setup
        Transform canvasTransform = GetComponentInParent<Canvas>().transform;

        // Find returns null for a missing path, so a renamed child in the canvas makes these
        // lookups throw here.
        screenControls = canvasTransform.Find("ShopPanel/Main/Screens").GetComponent<RectTransform>();

        screenControls.Find("Return").GetComponent<Button>().onClick.AddListener(() => { Back(); });

        GameObject vehiclesButton = screenControls.Find("Vehicles").gameObject;
        GameObject costumesButton = screenControls.Find("Costumes").gameObject;
        GameObject packsButton = screenControls.Find("Packs").gameObject;

        prizeButtonObj = canvasTransform.Find("ShopPanel/Main/PrizeWheelButton").gameObject;

        vehiclesButton.GetComponent<Button>().onClick.AddListener(() => { SetState(State.Vehicles); });
        costumesButton.GetComponent<Button>().onClick.AddListener(() => { SetState(State.Costume); });
        prizeButtonObj.GetComponent<Button>().onClick.AddListener(() => { GoToPrizeScreen(); });

        // Only two buttons go into the tab list, in this order, because tab index i maps to state
        // i + 1; the packs button is fetched but stays out of the tab logic.
        tabButtons = new GameObject[] { vehiclesButton, costumesButton };

        canvasGroup = canvasTransform.GetComponent<CanvasGroup>();

        // Setup modified dioramas
        sectionsRoot = dioramaRoot.transform.Find("DioramaSections").gameObject;
        // The original sections stay inactive as a template; SetUpDiorama only ever generates on a
        // copy.
        sectionsRoot.SetActive(false);
    }

    private void Start()
    {
        Setup();
    }

    private void Update()
    {
        // A popup dialog takes the back press first, so the shop does not also close under it.
        if (Gamepad.GetButtonDown(Gamepad.Button.BACK) && !PopupDialog.anInstanceIsActive)
            Back();
    }

    private void OnDestroy()
    {
        // Clears the static only if it still points here, so a newer shop instance is not
        // unregistered.
        if (instance == this)
        {
            instance = null;
        }

        CleanUp();
    }

    private void Setup()
    {
        if (setup) //only running once seems to help... forcing from OnEnable (don't want to keep loading every time for now)
            return;

        vehicleShop.Setup();
        costumeShop.Setup();

        setup = true;
    }

    void SwitchTheme()
    {
        SetUpDiorama();
        if (LastLoadedTheme == -1 || LastLoadedTheme != ThemeInfo.currentIndex)
        {
            SetupSkyring();
            LastLoadedTheme = ThemeInfo.currentIndex;
        }
        dioramaRoot.SetActive(true);
    }

    void SetUpDiorama()
    {
        // Tearing down the previous copy first ensures only one generated diorama exists at a
        // time.
        CleanUp();

        sectionsRootCopy = Instantiate(sectionsRoot, dioramaRoot.transform);

        WorldSection[] Sections = sectionsRootCopy.GetComponentsInChildren<WorldSection>();
        for (int i = 0; i < Sections.Length; i++)
        {
            // Each section gets a fresh random seed, so the diorama looks different on every state
            // change.
            Sections[i].Generate(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        }

        sectionsRootCopy.SetActive(true);
    }

    public void CleanUp()
    {
        if (sectionsRootCopy != null)
        {
            WorldSection[] Sections = sectionsRootCopy.GetComponentsInChildren<WorldSection>();
            for (int i = 0; i < Sections.Length; i++)
            {
                // Sections are torn down before the object is destroyed, so each WorldSection gets
                // its TearDown call.
                Sections[i].TearDown();
            }

            Destroy(sectionsRootCopy);
            sectionsRootCopy = null;
        }
    }

    void SetupSkyring()
    {
        // The backdrop is reloaded only while a material is present. The name comes from the theme
        // index; for example index 2 gives "Backdrop_Snow". ThemeInfo.currentIndex must be within
        // 0..13 for this array.
        if (SkyRing.sharedMaterial != null)
        {
            SkyRing.sharedMaterial = null;
            string[] Names = new string[] {"Forest", "Desert", "Snow", "Acid", "Apoc", "Halloween", "Xmas", "China", "Japan", "Noir", "Retro", "Indy", "July", "Outback" };
            DioramaBackgroundLoader bgLoader = SkyRing.GetComponent<DioramaBackgroundLoader>();
            bgLoader.OverrideImageName = "Backdrop_" + Names[ThemeInfo.currentIndex];
            bgLoader.Refresh();
        }

        SkyRing.gameObject.SetActive(true);

    }

    /// <summary>
    /// Keeps only the IDs whose costume data belongs to the given driver, in input order. Every ID
    /// must be a valid index into the loaded set's data. The set is loaded on each call.
    /// </summary>
    public int[] GetCostumesForDriver(int driver, int[] costumeIDs)
    {
        CostumeInfoSet set = Resources.Load<CostumeInfoSet>(Global.ResourceRoot + "/CostumeSet");

        List<int> costumes = new List<int>();

        foreach (int id in costumeIDs)
        {
            if (set.data[id].driver == driver)
                costumes.Add(id);
        }

        return costumes.ToArray();
    }

    /// <summary>
    /// Integer overload so UI events can pass a state; the value is cast directly to State.
    /// </summary>
    public void SetState(int newState)
    {
        SetState((State)newState);
    }

    /// <summary>
    /// Order matters: the diorama is rebuilt, all sub-shops and the frontend camera are turned off,
    /// and then only the chosen sub-shop is shown. Neutral shows none.
    /// </summary>
    private void SetState(State newState)
    {
        if (!setup)
            Setup();

        SwitchTheme();

        state = newState;

        PrepareStateChange(false);

        switch (newState)
        {
            case State.Vehicles:
                vehicleShop.gameObject.SetActive(true);
                break;
            case State.Costume:
                costumeShop.gameObject.SetActive(true);
                break;
        }

        ResetTabs();
        ChangePrizeWheelButtonState();

        Fader.instance.FadeIn(0.5f, true);

        Analytics.OpenScreen(state.ToString() + " shop");
    }

    // Used when called from the UI back button
    public void Back()
    {
        // The callback runs only on a return to main; OpenPackItem sets it so the pack is shown
        // again on the start screen.
        if (returnToMain)
        {
            if (onBack != null)
                onBack();
        }

        if (originalTheme > -1)
        {
            ThemeInfo.SetTheme(originalTheme);
            originalTheme = -1;
        }

        dioramaRoot.SetActive(false);

        CleanUp(); //probably not required, but can't hurt

        PrepareStateChange(true);
        exiting = true;

        Fader.instance.FadeIn(0.15f, true);
        HUDManager.instance.GoToScreen(HUDManager.Screen.Start);

        if (!returnToMain)
            WorldMap.instance.OpenMap(selectedTheme);
        else
            GameManager.instance.ShowVehicle();

        returnToMain = true;
    }

    public void ExitShop()
    {
        exiting = true;

        // If the world map was opened on another theme, the preference is stored and scene 1 is
        // reloaded. A changed vehicle or costume since OnEnable also forces the reload. Otherwise
        // the shop just goes Back.
        if (!returnToMain && GameManager.instance.worldMap.themeOnOpen != selectedTheme)
        {
            ThemeInfo.SetThemePreference(ThemeInfo.currentIndex); // Add theme to list of themes to load
            GameManager.instance.GoToScene(1, true, true, false);
        }
        else if (GameData.GetVehicle() != currentVehicleID || GameData.GetCostume(GameData.GetDriver()) != currentCostumeID)
        {
            GameManager.instance.GoToScene(1, true, true, false);
        }
        else
        {
            Back();
        }
    }

    public void ShowCommonUI(bool show)
    {
        screenControls.gameObject.SetActive(show);

        // This runs after screenControls is toggled because the prize-button check reads its
        // activeInHierarchy.
        ChangePrizeWheelButtonState();

        if (show == true)
            ResetTabs();
        else
        {
            foreach (var go in tabButtons)
                go.SetActive(false);
        }
    }

    public void EnableInteraction(bool on)
    {
        canvasGroup.interactable = on;
    }

    /// <summary>
    /// Returns the position of the current theme in ThemeMapDatabase, or 0 when it is not listed.
    /// </summary>
    int GetCurrentThemeIndex()
    {
        for (int i = 0; i < ThemeMapDatabase.instance.content.Length; i++)
        {
            if (ThemeMapDatabase.instance.content[i].theme == ThemeInfo.current)
            {
                return i;
            }
        }

        return 0;
    }

    void OnEnable()
    {
        CommonScreen.instance.ToggleDistances(false);

        selectedTheme = GetCurrentThemeIndex();

        exiting = false;

        if(!GameData.HasInAppPurchasedAnything())
            BannerAd.ShowBanner(BannerAd.TYPE_STANDARD, BannerAd.POSITION_TOP);

        currentVehicleID = GameData.GetVehicle();
        currentCostumeID = GameData.GetCostume(GameData.GetDriver());

        // Uses the static state, which OpenPackItem may have set before the panel opened.
        SetState(state);
    }

    private void OnDisable()
    {
        if (!GameData.HasInAppPurchasedAnything())
            BannerAd.RemoveBanner();

        // Clearing the callback here limits a pack return to the visit that set it.
        onBack = null;
    }

    private void SwitchTabs()
    {
        for (int i = 0; i < tabButtons.Length; i++)
            tabButtons[i].SetActive(i + 1 != (int)state);
    }

    /// <summary>
    /// The first visible tab is moved to the left anchor and any later visible tab to the right.
    /// With Neutral, vehicles goes left and costumes right; with Costume, only vehicles is shown,
    /// on the left.
    /// </summary>
    private void ResetTabs()
    {
        //Reset all active state GameObjects
        for (int i = 0; i < tabButtons.Length; i++)
            tabButtons[i].SetActive(i + 1 != (int)state);

        //Reset Left/Right tabs
        bool left = false;

        for (int i = 0; i < tabButtons.Length; i++)
        {
            if (tabButtons[i].gameObject.activeInHierarchy == true)
            {
                if (!left)
                {
                    tabButtons[i].transform.SetParent(tabAnchors[0]);
                    tabButtons[i].GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                    left = true;
                }
                else
                {
                    tabButtons[i].transform.SetParent(tabAnchors[1]);
                    tabButtons[i].GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                }
            }
        }

    }

    private static Action onBack;

    /// <summary>
    /// Every sub-shop is hidden; the frontend camera comes back on only when leaving the shop (true
    /// from Back).
    /// </summary>
    void PrepareStateChange(bool frontEndOn)
    {
        vehicleShop.gameObject.SetActive(false);
        costumeShop.gameObject.SetActive(false);
        packShop.gameObject.SetActive(false);

        Cutscene.instance.frontendCamera.SetActive(frontEndOn);
    }

    void GoToPrizeScreen()
    {
        PrepareStateChange(false); //I think this is actually redundant, but it sets these things up where they should be

        exiting = true;

        Fader.instance.FadeIn(0.15f, true);
        HUDManager.instance.GoToScreen(HUDManager.Screen.Prize);
    }

    void ChangePrizeWheelButtonState()
    {
        bool shouldShowButton = false;
        // The button stays hidden below 200 coins or while the screen controls are inactive.
        // Otherwise it shows only if the current tab has eligible prizes, and Neutral keeps it
        // hidden.
        if (GameData.GetTotalCoinCount() < 200)
        {
            prizeButtonObj.SetActive(shouldShowButton);
            return;
        }

        if (!screenControls.gameObject.activeInHierarchy)
        {
            prizeButtonObj.SetActive(shouldShowButton); //don't do the following if we dunno if the shop is open
            return;
        }
        switch (state)
        {
            case State.Vehicles:
                shouldShowButton = GameData.GetEligiblePrizeCars().Length > 0;
                break;
            case State.Costume:
                shouldShowButton = GameData.GetEligiblePrizeCostumes().Length > 0;
                break;
        }

        prizeButtonObj.SetActive(shouldShowButton);
    }

    /// <summary>
    /// Opens the shop on one pack item. A negative index does nothing. shopState 0 means vehicles
    /// and any other value means costumes. The current theme is saved first so Back can restore it.
    /// </summary>
    public static void OpenPackItem(int shopState, int itemIndex, string packID, bool returnToMainMenu = false)
    {
        if (itemIndex < 0)
            return;

        originalTheme = ThemeInfo.currentIndex;

        // Need to fade out and change state
        Fader.instance.FadeOut(0f, true, () =>
        {
            returnToMain = returnToMainMenu;

            var targetShopState = (shopState == 0) ? State.Vehicles : State.Costume;

            int set = -1;
            // This local shadows the static field, so the assignment below is qualified with the
            // class name.
            State state;
            if (targetShopState == State.Vehicles)
            {
                VehicleShopUI.showThisVehicle = itemIndex;
                set = VehicleInfoSet.instance.data[itemIndex].set;
                state = State.Vehicles;
            }
            else
            {
                CostumeShopUI.showThisCostume = itemIndex;
                set = CostumeInfoSet.instance.data[itemIndex].set;
                state = State.Costume;
            }

            // Find which index contains this theme
            selectedTheme = set;
            // The item's set indexes ThemeMapDatabase, and its theme is then searched in
            // ThemeInfoSet. For example, set 3 whose theme is entry 5 there leads to SetTheme(5),
            // unless that theme is already current.
            var theme = ThemeMapDatabase.instance.content[set].theme;
            int themeIndex = Array.FindIndex(ThemeInfoSet.instance.data, (data) => { return data == theme; } );
            if (ThemeInfo.currentIndex != themeIndex)
                ThemeInfo.SetTheme(themeIndex);

            ShopManager.state = state;

            HUDManager.instance.GoToScreen(HUDManager.Screen.ShopPanel);
            onBack = () =>
            {
                StartScreen.bShowPackOnOpen = true;
                StartScreen.showThisPackOnOpen = packID;
            };
        });
    }
}
