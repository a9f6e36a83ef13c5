/*
 * Theme picker that pages through the unlocked themes, shows the chosen theme's diorama and
 * plinths, applies its lighting, and offers either Play or Equip. Awake instantiates every theme's
 * scenery once, and UpdateState only toggles which set is active. avaliableThemes lists theme
 * indices, while themeIndex is a position in that list. The static showThisTheme lets other code
 * request one theme for the next selection; SetEquipped uses it once and clears it. Leaving
 * without exiting the manager reselects the equipped theme.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System;

public class ThemeScreen : MonoBehaviour
{
    private const int STATUS_SELECTED    = 0;
    private const int STATUS_OWNED       = 1;
    private const int STATUS_LOCKED      = 2;

    public Light            mainLight;
    public Transform        dioramaRoot;
    public Transform        vehiclePlinthRoot;
    public Transform        costumePlinthRoot;

    private GameObject[]           themeDioramas;
    private GameObject[]           themeVehiclePlinths;
    /// <summary>
    /// Entries stay null for themes without a plinth.
    /// </summary>
    private GameObject[]           themeCostumePlinths; // an alternative plinth if vehicles are too tall

    public GameObject screenCard;

    public enum Action {
        Play,
        Equip,
        Unavailable,
    }
    protected GameObject[] actionObjs = new GameObject[3] { null, null, null };

    private List<int> avaliableThemes;
    private BrakesThemeInfo[] themeData;
    private int themeIndex;
    private Text themeLabel;

    private bool awake;

    public static int showThisTheme = -1;

    /// <summary>
    /// Guarded so that an early call from Setup is not repeated. Scenery is built for all themes,
    /// locked or not, and indexed by theme number.
    /// </summary>
    private void Awake()
    {
        if (awake) { return; }

        var actionRoot = transform.Find("Selection/Actions");
        for (int i = 0; i < actionObjs.Length; i++) {
            var actionTrans = actionRoot.Find(((Action)i).ToString());
            if (actionTrans == null) continue;

            actionObjs[i] = actionTrans.gameObject;
        }

        actionObjs[0].GetComponent<Button>().onClick.AddListener(OnPlay);
        actionObjs[1].GetComponent<Button>().onClick.AddListener(OnEquip);

        themeLabel = transform.Find("Item/Text").GetComponent<Text>();

        themeData     = Array.ConvertAll(ThemeInfoSet.instance.data, theme => theme as BrakesThemeInfo);
        themeDioramas = new GameObject[themeData.Length];
		themeVehiclePlinths = new GameObject[themeData.Length];
		themeCostumePlinths = new GameObject[themeData.Length];
        for (int i = 0; i < themeData.Length; i++)
        {
            themeDioramas[i] = Instantiate(themeData[i].diorama, dioramaRoot);

			if(themeData[i].plinth != null)
			{
				themeVehiclePlinths[i] = Instantiate(themeData[i].plinth, vehiclePlinthRoot);

				// The costume plinth uses the theme's override when set, and otherwise a second
				// copy of the vehicle plinth.
				var costumePlinth = themeData[i].costumePlinthOverride == null ? themeData[i].plinth : themeData[i].costumePlinthOverride;
				themeCostumePlinths[i] = Instantiate(costumePlinth, costumePlinthRoot);
			}
        }

        awake = true;
    }

    void Update()
    {
        if (!PopupDialog.anInstanceIsActive && Gamepad.GetButtonDown(Gamepad.Button.BACK)) {
            ToHome();
        }
    }

    void ToHome() {
        CustomizationManager.instance.Exit(false);
    }

    void OnEnable()
    {
        screenCard.SetActive(false);
        SetEquipped();
    }

    /// <summary>
    /// With a pending showThisTheme, Refresh is skipped, so the requested theme is left for
    /// SetEquipped to use.
    /// </summary>
    public void Setup()
    {
        if (!awake) { Awake(); }

        if (showThisTheme < 0) {
            Refresh();
        }
        UpdateState();
    }

    public void Refresh()
    {
        avaliableThemes = ThemeMapDatabase.instance.GetUnlockedThemes();
        SetEquipped();
    }

    /// <summary>
    /// Takes the pending showThisTheme once and resets it to -1; otherwise it takes the currently
    /// equipped theme.
    /// </summary>
    void SetEquipped()
    {
        int index = 0;
        if (showThisTheme > -1) {
            index = showThisTheme;
            showThisTheme = -1;
        } else {
            index = ThemeInfo.currentIndex;
        }
        SelectTheme(index);
    }

    /// <summary>
    /// Converts a theme number into its position in the unlocked list. Example: with unlocked [0,
    /// 2, 5], theme 5 gives 2. A theme that is not unlocked falls back to position 0.
    /// </summary>
    public void SelectTheme(int index)
    {
        if (avaliableThemes == null) {
            Refresh();
        }

        themeIndex = Array.FindIndex(avaliableThemes.ToArray(), theme => theme == index);
        if (themeIndex == -1) {
            themeIndex = 0;
        }

        UpdateState();

        //we also set the lighting on the index
        SetThemeLighting(themeIndex);
    }
    
    void SetThemeLighting(int themeIndex)
    {
        // The argument is a position in avaliableThemes, not a theme number.
        var theme = themeData[avaliableThemes[themeIndex]];

        mainLight.color     = theme.lightColor;
        mainLight.intensity = theme.lightIntensity;

        RenderSettings.ambientSkyColor = theme.ambientSkyColor;
        RenderSettings.ambientEquatorColor = theme.ambientEquatorColor;
        RenderSettings.ambientGroundColor = theme.ambientGroundColor;
    }

    /// <summary>
    /// Browsing without equipping is undone on leaving, unless the manager is exiting.
    /// </summary>
    void OnDisable()
    {
        if (CustomizationManager.exiting) {
            return;
        }
        SetEquipped();
    }

    void UpdateState()
    {
        var theme = themeData[avaliableThemes[themeIndex]];
        themeLabel.text = Translation.Get(theme.themeUIname);

        for (int i = 0; i < themeData.Length; i++) {
            // Activates only the scenery of the theme at the current position and hides every
            // other theme's objects.
            bool active = i == avaliableThemes[themeIndex];
            themeDioramas[i].SetActive(active);
			if(themeVehiclePlinths[i] != null){
				themeVehiclePlinths[i].SetActive(active);
				themeCostumePlinths[i].SetActive(active);
			}
        }

        HideActions();
        // The already equipped theme offers Play; any other theme offers Equip.
        ShowAction(avaliableThemes[themeIndex] == ThemeInfo.currentIndex ? Action.Play : Action.Equip);
    }

    protected void HideActions() {
        Array.ForEach(actionObjs, obj => {
            if (obj != null) { obj.SetActive(false); }
        });
    }

    protected void ShowAction(Action action) {
        actionObjs[(int)action].SetActive(true);
    }

    void OnEquip()
    {
        // Applies the theme and saves it as the preference. UpdateState then switches the button
        // to Play, because the current theme now matches.
        ThemeInfo.SetTheme(avaliableThemes[themeIndex]);
        ThemeInfo.SetThemePreference(avaliableThemes[themeIndex]);
        UpdateState();
    }

    void EnableInteraction(bool on)
    {
        CustomizationManager.instance.EnableInteraction(on);
    }

    void OnPlay()
    {
        EnableInteraction(false);
        CustomizationManager.instance.Exit(true);
    }

    /// <summary>
    /// Wraps at both ends: with 3 unlocked themes, stepping up from position 2 gives 0 and stepping
    /// down from 0 gives 2.
    /// </summary>
    public void moveIndex(bool increase)
    {
        if (increase) {
            themeIndex++;
        } else {
            themeIndex--;
        }

        if (themeIndex >= avaliableThemes.Count) {
            themeIndex = 0;
        } else if (themeIndex < 0) {
            themeIndex = avaliableThemes.Count-1;
        }

        UpdateState();

        //we also set the lighting on the index
        SetThemeLighting(themeIndex);
    }
}
