/*
 * Runs the prize screen, where the player spends 200 coins to win a car, a costume or both. Each
 * OnEnable spawns a UIPrizeSystem object from Resources, hooks PrizeScreenCameraController's
 * reveal and select events, and hands it matched lists of candidate cars and costumes.
 * OnBackPressed destroys that object and leaves the screen. CollectPrize unlocks the selected
 * prize, takes the coins and saves. The reveal event shows the name and Use button, and UsePrize
 * equips the prize and restarts the game. PrizeInfo carries the chosen costume and vehicle between
 * these steps.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Linq;

public class PrizeScreen : MonoBehaviour
{
	/// <summary>
	/// Static hooks raised with no arguments; each is null-checked before it is invoked.
	/// </summary>
	public static Action onCoinsChanged = null;
	public static Action onPrizeScreenOpened = null;
	public static Action onPrizeScreenClosed = null;

	GameObject prizeScreenSystem;

	Button useButton;
	Button backButton;

	GameObject labelBanner;
	GameObject text_pick;
	Text text_carName;
	Text coinsLabel;

	bool prizeCollected = false;

	PrizeInfo prizeWon;

	void Awake ()
	{
		Transform tf = transform;

		backButton = tf.Find("Back").GetComponent<Button>();
		backButton.onClick.AddListener(() => OnBackPressed());

		useButton = tf.Find("Use").GetComponent<Button>();
		useButton.onClick.AddListener(() => UsePrize());

		coinsLabel = transform.Find("Coin/Text").GetComponent<Text>();
		coinsLabel.text = GameData.GetTotalCoinCount().ToString();

		labelBanner = tf.Find("BG").gameObject;
		text_pick = tf.Find("BG/Text_Pick").gameObject;
		text_carName = tf.Find("BG/Text_CarName").GetComponent<Text>();

		// Hides Back when the overall travelled distance is no more than this run's distance, e.g.
		// a total of 500 with 500 this run.
		if (GameData.GetTravelledDistanceTotal() - GameData.travelledDistance <= 0.0f)
		{
			backButton.gameObject.SetActive(false);
		}
	}

	void OnEnable ()
	{
		prizeCollected = false;

		PrizeScreenCameraController.onPrizeRevealed += DisplayText;
		PrizeScreenCameraController.onPrizeSelected += CollectPrize;

		// A fresh prize system is created on every enable; OnBackPressed is what destroys it.
		prizeScreenSystem = (GameObject)Instantiate(Resources.Load(Global.ResourceRoot + "/UIPrizeSystem"), Vector3.zero, Quaternion.identity);

		labelBanner.SetActive(true);
		text_pick.SetActive(true);
		text_pick.GetComponent<Text>().text = Translation.Get ("prizescreen.pickacar");
		text_carName.gameObject.SetActive(false);
		useButton.gameObject.SetActive(false);

		if (onPrizeScreenOpened != null)
		{
			onPrizeScreenOpened();
		}

		CommonScreen.instance.ToggleDistances(false);

		if (!GameData.HasInAppPurchasedAnything())
		{
			BannerAd.ShowBanner(BannerAd.TYPE_STANDARD, BannerAd.POSITION_TOP);
		}

		ShowPrizes();
	}

	void ShowPrizes ()
	{
		VehicleInfo[] vehicles = GameData.GetEligiblePrizeCars();
		vehicles.Shuffle();

		var vehicleList = new System.Collections.Generic.List<VehicleInfo>();
		// Up to three random cars, fewer if fewer are eligible.
		for (int i = 0; i < Mathf.Min(vehicles.Length, 3); i++)
		{
			vehicleList.Add(vehicles[i]);
		}

		CostumeItemInfo[] parts = GameData.GetEligiblePrizeCostumes();
		parts.Shuffle();

		var costumeList = new System.Collections.Generic.List<CostumeItemInfo>();
		for (int i = 0; i < Mathf.Min(parts.Length, 3); i++)
		{
			costumeList.Add(parts[i]);
		}

		// Pads the shorter list with random picks from the other pool, which may repeat, so both
		// lists reach the same count: 3 cars and 1 costume gives 2 more costumes. If the shorter
		// list's pool is empty, the lists stay uneven.
		if (vehicleList.Count > costumeList.Count)
		{
			if (parts.Length > 0)
			{
				for (int i = costumeList.Count; i < vehicleList.Count; i++)
				{
					costumeList.Add(parts.RandomElement());
				}
			}
		}
		else if (costumeList.Count > vehicleList.Count)
		{
			if (vehicles.Length > 0)
			{
				for (int i = vehicleList.Count; i < costumeList.Count; i++)
				{
					vehicleList.Add(vehicles.RandomElement());
				}
			}
		}

		// If we've accidentally somehow won with less than 200 coins, or there's no prizes left at all, just go back to game over
		if (GameData.GetTotalCoinCount() < 200 || costumeList.Count + vehicleList.Count == 0)
		{
			OnBackPressed();
			return;
		}

		// Init only receives the padded arrays after the coin and empty checks above have passed.
		prizeScreenSystem.GetComponent<PrizeScreenCameraController>().Init(vehicleList.ToArray(), costumeList.ToArray());
	}

	void OnDisable ()
	{
		prizeCollected = false;

		PrizeScreenCameraController.onPrizeRevealed -= DisplayText;
		PrizeScreenCameraController.onPrizeSelected -= CollectPrize;

		if (onPrizeScreenClosed != null)
		{
			onPrizeScreenClosed();
		}

		if (!GameData.HasInAppPurchasedAnything())
		{
			BannerAd.RemoveBanner();
		}
	}

	void Update ()
	{
		if (Gamepad.GetButtonDown(Gamepad.Button.BACK))
		{
			OnBackPressed();
		}
	}

	void OnBackPressed ()
	{
		Destroy (prizeScreenSystem);

		labelBanner.SetActive(false);

		text_pick.SetActive(true);

		text_carName.gameObject.SetActive(false);
		useButton.gameObject.SetActive(false);

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
		AudioManager.instance.DipMusic();

		GameManager.instance.HideUIVehicle();

		if (prizeCollected)
		{
			prizeCollected = false;
		}

		// Mid-game exits return to GameOver; otherwise the screen goes back to whichever screen
		// HUDManager last recorded.
		if (GameManager.gameStarted)
		{
			HUDManager.instance.GoToScreen(HUDManager.Screen.GameOver);
		}
		else
		{
			HUDManager.instance.GoToScreen(HUDManager.instance.GetLastScreen());
		}
	}

	void CollectPrize (PrizeInfo prize)
	{
		text_pick.SetActive(false);

		bool hasCostume = prize.costume != null;
		bool hasVehicle = prize.vehicle != null;

		// Builds e.g. "Won HAT and TRUCK"; when only one part is present, the other part and the "
		// and " are left out.
		text_carName.text = "Won " + (hasCostume ? prize.costume.label.ToUpper() : string.Empty) + (hasCostume && hasVehicle ? " and " : string.Empty) + (hasVehicle ? prize.vehicle.label.ToUpper() : string.Empty);

		if (hasVehicle)
		{
			GameData.SetVehicleUnlocked(prize.vehicle.index);
		}

		if (hasCostume)
		{
			GameData.SetCostumeUnlocked(prize.costume.index);
		}

		// The 200-coin price matches the minimum checked in ShowPrizes.
		GameData.SpendCoinsOnPrize(200);
		GameData.AddPrizeCollected();

		// The unlocks and the coin spend are saved before listeners run and before the coin label
		// refreshes.
		GameData.Save();

		if (onCoinsChanged != null)
		{
			onCoinsChanged();
		}

		UpdateCoinDisplay();
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.CoinPickup);
		AudioManager.instance.DipMusic();

		// Puts gamepad focus on Use so a controller can equip the prize straight away.
		Gamepad.SetFirstButtonForNavigation(useButton);

		prizeWon = prize;

		prizeCollected = true;
	}

	void DisplayText ()
	{
		text_carName.gameObject.SetActive(true);
		useButton.gameObject.SetActive(true);
	}

	void EnableInteraction (bool enable)
	{
		useButton.interactable = enable;
		backButton.interactable = enable;
	}

	void UpdateCoinDisplay ()
	{
		coinsLabel.text = GameData.GetTotalCoinCount().ToString();
	}

	void UsePrize ()
	{
		if (prizeWon.vehicle != null)
		{
			GameData.CancelTrial();
			GameData.SetVehicle(prizeWon.vehicle.index);

			Analytics.VehicleSelected(prizeWon.vehicle.index);
			Analytics.PrizeAwarded(prizeWon.vehicle.index, true);
		}

		if (prizeWon.costume != null)
		{
			// The costume's own driver is selected too, so the next run uses the driver that owns
			// the costume.
			int driver = prizeWon.costume.driver;
			GameData.SetCostume(driver, prizeWon.costume.index);
			GameData.SetDriver(driver);

			Analytics.CostumeSelected(prizeWon.costume.index);
			Analytics.PrizeCostumeAwarded(prizeWon.costume.index, true);
		}

		GameData.Save();

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		// Both buttons stay disabled while Restart rebuilds the game.
		EnableInteraction(false);

		GameManager.instance.Restart(removeUI: false, removeVehicle: true, removeVehicleChaches: false);
	}
}

/// <summary>
/// Pairs an optional costume and vehicle for one prize; either may be null, and meshes is not set
/// by this constructor.
/// </summary>
public class PrizeInfo
{
	public CostumeItemInfo costume;
	public VehicleInfo vehicle;

	public MeshRenderer[] meshes;

	public PrizeInfo (CostumeItemInfo costume, VehicleInfo vehicle)
	{
		this.costume = costume;
		this.vehicle = vehicle;
	}
}
