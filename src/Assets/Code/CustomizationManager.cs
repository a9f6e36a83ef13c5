/*
 * Runs the customization scene: it shows one setup screen with its props, eases the camera toward
 * that setup's portrait or landscape target, fits the field of view to the screen shape, and fades
 * out to load the next scene on exit. Awake wires the canvas and tabs, then Start prepares each
 * screen and opens the one named in the static openTo.
 */
using System;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class CustomizationManager : MonoBehaviour
{
	public static bool exiting;
	public static CustomizationManager instance;

	public enum State
	{
		Costumes,
		Vehicles,
		Themes
	}
	public static State openTo;

	[Serializable]
	public struct Setup
	{
		public GameObject screen;
		public GameObject props;
		public Transform portraitTarget;
		public Transform landscapeTarget;
		public Animator tab;

		/// <summary>
		/// Hides the tab of the screen being shown and shows the tab for each other screen.
		/// </summary>
		public void SetActive(bool on)
		{
			screen.SetActive(on);
			props.SetActive(on);
			if (tab != null) tab.gameObject.SetActive(!on);
		}
	}

	public Setup[] setups;
	Setup setup;

	Transform currentCameraTarget;
	public Transform cameraRoot;
	[NonSerialized]
	public Camera cameraObj;
	public float transitionSpeed;
	float cameraProgression;
	CanvasGroup canvasGroup;
	Text coinsLabel;
	public UnityEvent onSetup;
	public CostumeScreen costumeScreen;
	public VehicleScreen vehicleScreen;
	public ThemeScreen themeScreen;
	public CarSelection carSelection;
	public RectTransform[] tabAnchors;

	public float landscapeFOVReference = 70;
	public float portraitFOVReference = 90;

	void Awake ()
	{
		instance = this;

		Transform canvasTransform = ((Canvas)FindObjectOfType(typeof(Canvas))).transform;

		canvasTransform.Find("Main/Home").GetComponent<Button>().onClick.AddListener(()=> { Exit(false); });
		coinsLabel = canvasTransform.Find("Main/Coins/Text").GetComponent<Text>();

		canvasGroup = canvasTransform.GetComponent<CanvasGroup>();

		cameraObj = cameraRoot.GetComponent<Camera>();

		// All tabs start on the first anchor at zero offset and the themes tab (index 2) is
		// hidden; ResetTabs later spreads the visible tabs over both anchors. This needs at least
		// three setups.
		for (int i = 0; i < setups.Length; i++)
		{
			setups[i].tab.transform.parent = tabAnchors[0];
			setups[i].tab.GetComponent<RectTransform>().localPosition = Vector3.zero;
		}
		setups[2].tab.gameObject.SetActive(false);
	}

	void OnEnable()
	{
		DeviceOrientation.onOrientationChanged += OnOrientationChanged;
		exiting = false;

		StoreManager.TransactionUpdateEvent += OnTransactionUpdate;

		// Only players who have never bought anything see the banner, and a completed purchase
		// removes it right away in OnTransactionUpdate.
		if(!GameData.HasInAppPurchasedAnything())
		{
			BannerAd.ShowBanner(BannerAd.TYPE_STANDARD, BannerAd.POSITION_TOP);
		}
	}

	void OnDisable()
	{
		DeviceOrientation.onOrientationChanged -= OnOrientationChanged;

		StoreManager.TransactionUpdateEvent -= OnTransactionUpdate;

		if(!GameData.HasInAppPurchasedAnything())
		{
			BannerAd.RemoveBanner();
		}
	}

	protected void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
	{
		if (state == StoreManager.SKPaymentTransactionState.Purchased && GameData.HasInAppPurchasedAnything())
		{
			BannerAd.RemoveBanner();
		}
	}

	void Start()
	{
		themeScreen.Setup();
		costumeScreen.Setup();
		vehicleScreen.Setup();
		carSelection.SetFXActive(false);
		SetState(openTo);

		Fader.instance.FadeIn(0.25f, true);
	}

	public void SetState(State screen)
	{
		SetState((int)screen);
	}

	public void SetState(int screenIndex)
	{
		// The loop stops at index 2, so the themes setup is never switched on or off here, though
		// SetState(2) still makes it the camera setup.
		for (int i = 0; i < setups.Length; i++)
		{
			if (i == 2) break;

			setups[i].SetActive(i == screenIndex);
		}
		setup = setups[screenIndex];
		OnOrientationChanged(DeviceOrientation.GetCurrentOrientation());
		Analytics.OpenScreen(((State)screenIndex).ToString() + " customization");
	}

	/// <summary>
	/// Only LandscapeLeft counts as landscape. Resetting cameraProgression restarts the camera ease
	/// in Update.
	/// </summary>
	void OnOrientationChanged(ScreenOrientation orientation)
	{
		cameraProgression = 0;
		currentCameraTarget = orientation == ScreenOrientation.LandscapeLeft ? setup.landscapeTarget : setup.portraitTarget;
	}

	void Update()
	{
		float screenWidth = Screen.width;
		float screenHeight = Screen.height;

		bool isLandscape = screenWidth > screenHeight;

		// Landscape 1920x1080: 1 - 1080/1920 = 0.4375, times 70 gives about 30.6 degrees. Portrait
		// 1080x1920: 0.5625/2 = 0.28, raised to the 0.4 floor, times 90 gives 36.
		float fovMultForRatio = Mathf.Max(0.4f, isLandscape ? 1f - (screenHeight / screenWidth) : (screenWidth / screenHeight) / 2f);

		cameraObj.fieldOfView = fovMultForRatio * (isLandscape ? landscapeFOVReference : portraitFOVReference);

		// The ease runs for about 1/transitionSpeed seconds. Each frame moves the fraction
		// transitionSpeed of the remaining gap, not scaled by time, and because the lerps are
		// unclamped a value above 1 overshoots.
		if (cameraProgression > 1 || currentCameraTarget == null) return;
		cameraProgression += Time.deltaTime * transitionSpeed;
		cameraRoot.position = Vector3.LerpUnclamped(cameraRoot.position, currentCameraTarget.position, transitionSpeed);
		cameraRoot.rotation = Quaternion.LerpUnclamped(cameraRoot.rotation, currentCameraTarget.rotation, transitionSpeed);
	}

	/// <summary>
	/// Input is blocked and exiting is set before the fade, and everything else waits for the fade
	/// callback. With 512 MB of memory or less, the skybox and theme section meshes are unloaded;
	/// otherwise the skybox is loaded from resources. Build index 1 is then loaded.
	/// </summary>
	public void Exit(bool quickStart)
	{
		EnableInteraction(false);
		exiting = true;
		Fader.instance.FadeOut(0.15f, true, () =>
		{
			GameManager.ConfigureNextScene(true);

			int skyboxIndex = ThemeInfo.currentIndex;
			if (SystemInfo.systemMemorySize <= 512) //Only dump the skybox resources if we're running on iPod 5th Gen or Earlier. Only skyboxes > 1024 need it to keep above the 30MB mark on Device
			{
				SkyboxRenderer.Unload(skyboxIndex);
				//Unload the Skyboxs as required.
				WorldBuilder.ThemeTearDown();
				WorldBuilder.UnloadSectionMeshes(ThemeInfo.currentIndex);
			}
			else //@Limit the number of times this thing has to hit disk to load the 512px skybox while we've been in Customization
			{
				SkyboxRenderer.LoadFromResources(skyboxIndex, true);
			}

			StartScreen.quickStart = quickStart;
			SceneManager.LoadScene(1);
		});
	}

	public void EnableInteraction(bool on)
	{
		canvasGroup.interactable = on;
	}

	public void UpdateCoins()
	{
		coinsLabel.text = GameData.GetTotalCoinCount().ToString();
	}

	/// <summary>
	/// The first tab active in the hierarchy goes to the first anchor and each later one to the
	/// second. The scan stops at the first setup with no tab.
	/// </summary>
	public void ResetTabs()
	{
		bool foundActive = false;
		for (int i = 0; i < setups.Length; i++)
		{
			if (setups[i].tab == null) break;

			if (setups[i].tab.gameObject.activeInHierarchy)
			{
				if (!foundActive)
				{
					setups[i].tab.transform.parent = tabAnchors[0];
					setups[i].tab.GetComponent<RectTransform>().localPosition = Vector3.zero;
					foundActive = true;
				}
				else
				{
					setups[i].tab.transform.parent = tabAnchors[1];
					setups[i].tab.GetComponent<RectTransform>().localPosition = Vector3.zero;
				}
			}
		}
	}
}
