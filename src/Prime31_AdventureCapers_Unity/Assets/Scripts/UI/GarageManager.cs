/*
 * Coordinates the garage. Awake wires the tab buttons and the Home button under the first Canvas
 * found, and Start sets up both garages once. SetState turns both garages off and then shows only
 * the one for the chosen State, hiding that state's tab. The static state survives disabling, so
 * OnEnable reopens the last garage. Banner ads show while the garage is enabled for players who
 * have bought nothing in-app.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class GarageManager : MonoBehaviour
{
    /// <summary>
    /// Cleared in OnEnable and set by Exit or the costume garage's OnExit. CostumeGarage.OnDisable
    /// reads it.
    /// </summary>
    public static bool exiting;

    /// <summary>
    /// Assigned in Awake, and the garages read it for shared UI and extra-set values.
    /// </summary>
    public static GarageManager instance;
    public static State state;

    CanvasGroup canvasGroup;
    public RectTransform screenControls;
    Text coinsLabel;
    public VehicleGarage vehicleGarage;
    public CostumeGarage costumeGarage;
    
    /// <summary>
    /// SwitchTabs relies on Vehicles and Costumes being 1 and 2, one more than their tab positions.
    /// </summary>
    public enum State { Neutral = 0, Vehicles = 1, Costumes = 2 } // For sake of using buttons to change state

    public Sprite extraSetIcon;
    public Color extraSetColor;

    GameObject[] tabButtons;

    bool setup;

    void Awake()
    {
        // For letting garage scripts access GarageManager's public parameters.
        instance = this;

        // All the paths below must exist under this first Canvas found.
        Transform canvasHandle = FindObjectOfType<Canvas>().transform;

        screenControls = canvasHandle.Find("GaragePanel/Main/Screens").GetComponent<RectTransform>();
        screenControls.Find("Home").GetComponent<Button>().onClick.AddListener(() => Exit(false));
        coinsLabel = canvasHandle.Find("GaragePanel/Main/Coins/Text").GetComponent<Text>();

        canvasGroup = canvasHandle.GetComponent<CanvasGroup>();

		GameObject vehicles = screenControls.Find("Vehicles").gameObject;
        vehicles.GetComponent<Button>().onClick.AddListener(() => SetState(State.Vehicles));
		GameObject costumes = screenControls.Find("Costumes").gameObject;
		costumes.GetComponent<Button>().onClick.AddListener(() => SetState(State.Costumes));

		tabButtons = new GameObject[] { vehicles, costumes };
    }

    void Start()
    {
        Setup();
    }

    void Setup()
    {
        if (setup)
            return;

        vehicleGarage.Setup();
        costumeGarage.Setup();

        setup = true;
    }

    /// <summary>
    /// Casts the raw int. A value that matches neither garage leaves both inactive.
    /// </summary>
    public void SetState(int newState)
    {
        SetState((State)newState);
    }

	/// <summary>
	/// Disabling both garages first means the chosen one's OnEnable runs again on every switch.
	/// Neutral activates neither.
	/// </summary>
	void SetState(State newState)
    {
        state = newState;
        PrepareStateChange(false);

        switch (newState)
        {
		case State.Vehicles:
                vehicleGarage.gameObject.SetActive(true);
                break;
            case State.Costumes:
                costumeGarage.gameObject.SetActive(true);
                break;
        }

        SwitchTabs();
        Fader.instance.FadeIn(0.5f, true);

        Analytics.OpenScreen(newState.ToString() + " garage");
    }

    public void Exit(bool quickStart)
    {
        // The garages are disabled before exiting is set, so unless it was already set, their
        // OnDisable still tears down the previews.
        PrepareStateChange(true);
        exiting = true;

        Fader.instance.FadeIn(0.15f, true);

        HUDManager.instance.GoToScreen(HUDManager.Screen.Start);
        GameManager.instance.ShowVehicle();
    }

    /// <summary>
    /// Hiding hides every tab, while showing restores them through SwitchTabs, so the current
    /// state's tab stays hidden.
    /// </summary>
    public void ShowCommonUI(bool show)
    {
		screenControls.gameObject.SetActive(show);
		coinsLabel.transform.parent.gameObject.SetActive(show);
		if (show)
		{
			SwitchTabs();
		}
		else
		{
			for (int i = 0; i < tabButtons.Length; i++)
			{
				tabButtons[i].SetActive(false);
			}
		}
    }

	void SwitchTabs()
	{
		for(int i = 0; i < tabButtons.Length; i++)
		{
			// Tab i belongs to state i + 1. With Costumes (2) the costume tab is hidden and the
			// vehicle tab shown, and Neutral shows both.
			tabButtons[i].SetActive((i + 1) != (int)state);
		}
	}

    public void EnableInteraction(bool on)
    {
        canvasGroup.interactable = on;
    }

    public void UpdateCoins()
    {
        coinsLabel.text = GameData.GetTotalCoinCount().ToString();
    }

    private void OnEnable()
    {
        exiting = false;

        if (!GameData.HasInAppPurchasedAnything())
            BannerAd.ShowBanner(BannerAd.TYPE_STANDARD, BannerAd.POSITION_TOP);

        // Reopens whichever garage state was stored last.
        SetState(state);
    }

    private void OnDisable()
    {
        if (!GameData.HasInAppPurchasedAnything())
            BannerAd.RemoveBanner();
    }

    void PrepareStateChange(bool frontEndOn)
    {
        vehicleGarage.gameObject.SetActive(false);
        costumeGarage.gameObject.SetActive(false);
        // The front-end camera is on only when leaving the garage.
        Cutscene.instance.frontendCamera.SetActive(frontEndOn);
    }
}
