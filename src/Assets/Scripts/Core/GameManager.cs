using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

// The heart of the game scene: places the player's vehicle (GameData's selection) at the spawn point,
// keeps it in attract mode until the intro starts the run, launches it from startPos, measures the run
// into GameData's session stats (distance travelled, the driver's throw: distance and height) and ends
// the run once the thrown driver has come to rest.
public class GameManager : MonoBehaviour
{
	/// <summary>
	/// Set in Awake and cleared in OnDestroy only while it is still this object, so a newer
	/// GameManager's registration survives.
	/// </summary>
	public static GameManager instance;

	/// <summary>
	/// These statics outlive a scene reload, so Awake, Restart, GoToScene and ConfigureNextScene
	/// reset them by hand.
	/// </summary>
	public static bool gameStarted;
	public static bool gameOver;
	public static bool reviving;
	// Where a revived run goes on: the last respawn point the vehicle passed before its crash.
	public static Vector3 revivePosition;
	public static Quaternion reviveRotation;
	public static bool introMode;

	// Runs left until each post-run popup may show again (PopUpBannerDatabase).
	public static int[] popupTracker;

	public static event Action onGameStarted;
	public static event Action onStartCutScene;
	public static event Action onPaused;
	public static event Action onUnPaused;
	public static event Action onScreenShotToggled;
	public static event Action onOrientationChanged;

	/// <summary>
	/// Seconds of real time between interstitials: one shown at 100 s allows the next from 280 s.
	/// </summary>
	const float INTERSTITIAL_DELAY = 180f;
	/// <summary>
	/// A run ends at most this many seconds after the crash, even if the driver never comes to
	/// rest.
	/// </summary>
	const float MAX_THROW_TIME = 10f;
	static float interstitialAllowedAt;
	/// <summary>
	/// -1 means not muted; otherwise it holds the volume to restore.
	/// </summary>
	static float mutedVolume = -1f;

	// Where a run starts (distance 0) and where the vehicle waits in attract mode before it.
	public Vector3 startPos = new Vector3(0f, 0f, -2000f);
	/// <summary>
	/// 30 units behind startPos, so the launch starts from a standstill out of view of the run.
	/// </summary>
	public Vector3 spawnPos = new Vector3(0f, 0f, -2030f);
	// Where the trial screen shows its vehicle.
	public Transform uiVehiclePosition;

	[NonSerialized]
	public Vehicle playerVehicle;
	[NonSerialized]
	public bool paused;
	[NonSerialized]
	public bool screenshotMode;
	[NonSerialized]
	public ScreenOrientation orientation;
	[NonSerialized]
	public float bestDistanceAtStart;
	[NonSerialized]
	public CrashEffect.Effect currentCrashEffect = CrashEffect.Effect.None;

	GameObject uiVehicle;
	int shownCostume;
	Vector3 crashPos;
	float crashTime;

	void Awake()
	{
		instance = this;
		gameStarted = false;
		gameOver = false;
		introMode = true;
		// Recorded so that Update raises onOrientationChanged only on a real change.
		orientation = CurrentOrientation();
		// Placed at once: the scene's other objects (the cutscene) find it as they come alive.
		ShowVehicle();
		// A replay to race or watch next is run in the theme it was recorded in.
		int replayTheme = BrakesReplayManager.GetThemeForGhost();
		if (replayTheme >= 0)
			ThemeInfo.SetTheme(replayTheme);
	}

	void OnEnable()
	{
		Vehicle.onVehicleCrashed += OnVehicleCrashed;
		Vehicle.onVehicleCliffed += OnVehicleCrashed;
		Driver.onDriverRested += OnDriverRested;
		Cutscene.onCutSceneEnded += StartGame;
		ReviveStartScreen.onCompleted += OnReviveCompleted;
	}

	void OnDisable()
	{
		Vehicle.onVehicleCrashed -= OnVehicleCrashed;
		Vehicle.onVehicleCliffed -= OnVehicleCrashed;
		Driver.onDriverRested -= OnDriverRested;
		Cutscene.onCutSceneEnded -= StartGame;
		ReviveStartScreen.onCompleted -= OnReviveCompleted;
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	void Start()
	{
		bestDistanceAtStart = GameData.GetTravelledDistanceMax();
		RespawnPoint.ResetRespawn();
		// A revived run keeps the session stats that the revive set up.
		if (!reviving)
			GameData.ResetSessionStats();

		if (WorldBuilder.instance != null)
			WorldBuilder.instance.target = playerVehicle.rBody.transform;

		if (StartScreen.quickStart || StartScreen.quickRestart)
		{
			// Cleared at once so that a later reload does not start a run on its own.
			StartScreen.quickStart = false;
			StartScreen.quickRestart = false;
			StartCoroutine(QuickStart());
		}
	}

	// The run starts once every object of the scene has started.
	IEnumerator QuickStart()
	{
		// Waits one frame.
		yield return null;
		StartGameIntro();
	}

	static ScreenOrientation CurrentOrientation()
	{
		// Only two values: wider than tall counts as LandscapeRight, anything else (a square
		// screen too) as Portrait.
		return Screen.width > Screen.height ? ScreenOrientation.LandscapeRight : ScreenOrientation.Portrait;
	}

	// The player's vehicle, with the selected driver and costume, waiting at the spawn point. Another selection
	// (made in a shop or the garage) comes with the game scene loaded again, as a run's does.
	public void ShowVehicle()
	{
		if (playerVehicle != null)
		{
			// A changed vehicle, driver or costume is not swapped in place: the scene is reloaded
			// and builds it anew.
			if (playerVehicle.vehicleInfo.index != GameData.GetVehicle() || playerVehicle.GetDriverIndex() != GameData.GetDriver()
				|| shownCostume != GameData.GetCostume(GameData.GetDriver()))
				GoToScene(1, false, true, false);
			else
				playerVehicle.gameObject.SetActive(true);
			return;
		}

		VehicleInfo info = VehicleInfoSet.instance.data[GameData.GetVehicle()];
		var vehicleObj = Instantiate(info.LoadPrefab(), spawnPos, Quaternion.identity);
		playerVehicle = vehicleObj.GetComponent<Vehicle>();
		playerVehicle.vehicleInfo = info;
		playerVehicle.SetDriverIndex(GameData.GetDriver());
		playerVehicle.MoveVehicle(spawnPos, Quaternion.identity);

		shownCostume = GameData.GetCostume(GameData.GetDriver());
		CostumeItemInfo costume = CostumeInfoSet.instance.GetCostume(shownCostume);
		// A costume brings its special ability as the run's crash effect; no costume means no
		// effect.
		currentCrashEffect = costume != null ? costume.specialAbility : CrashEffect.Effect.None;
	}

	// The intro: the cutscene if one listens (it starts the run when it ends), else the run at once.
	public void StartGameIntro()
	{
		// Repeated calls, for example from a second start button, do nothing once the run is under
		// way.
		if (gameStarted)
			return;
		// Record this run, or play back or race the replay chosen for it (its ghost waits at the start).
		BrakesReplayManager.StartRun();
		if (onStartCutScene != null)
			onStartCutScene();
		else
			StartGame();
	}

	void StartGame()
	{
		// Reached from the cutscene's end, the revive and StartGameIntro; only the first call
		// counts.
		if (gameStarted || playerVehicle == null)
			return;

		introMode = false;
		gameStarted = true;
		gameOver = false;

		// Only a vehicle still waiting in attract mode is moved and launched.
		if (playerVehicle.attractMode)
		{
			playerVehicle.attractMode = false;
			if (reviving)
				playerVehicle.MoveVehicle(revivePosition, reviveRotation);
			else
				playerVehicle.MoveVehicle(startPos, Quaternion.identity);
			// The launch is along the vehicle's own forward axis, at its startVelocity.
			playerVehicle.rBody.velocity = playerVehicle.transform.forward * playerVehicle.startVelocity;
		}
		playerVehicle.GameStarted();

		if (MissionsSystem.instance != null && MissionsSystem.Allowed() && !BrakesReplayManager.PlayingReplay())
			MissionsSystem.StartRound();

		// Cleared only after MoveVehicle has used revivePosition.
		reviving = false;

		// A replay being watched shows the crash screen (StartRun). The game screen is up before the
		// listeners hear of the start (CommonScreen shows a worn crash effect on it).
		if (HUDManager.instance != null && !BrakesReplayManager.PlayingReplay())
			HUDManager.instance.GoToScreen(HUDManager.Screen.Game);
		if (onGameStarted != null)
			onGameStarted();
	}

	// The revive countdown is over: the run goes on without the intro (which would put the menu camera away).
	void OnReviveCompleted()
	{
		if (Cutscene.instance != null)
			Cutscene.instance.frontendCamera.SetActive(false);
		BrakesReplayManager.StartRun();
		StartGame();
	}

	void Update()
	{
		ScreenOrientation current = CurrentOrientation();
		if (current != orientation)
		{
			orientation = current;
			if (onOrientationChanged != null)
				onOrientationChanged();
		}

		// Orientation is tracked in the menus too; everything below runs only during a live run.
		if (!gameStarted || gameOver || playerVehicle == null)
			return;

		// A crashed run cannot be paused.
		if (Gamepad.GetButtonDown(Gamepad.Button.BACK) && !playerVehicle.crashed)
			SetPaused(!paused);

		MeasureRun();

		// Fallback when the driver never rests, for example when stuck or still sliding.
		if ((playerVehicle.crashed || playerVehicle.cliffed) && Time.time - crashTime > MAX_THROW_TIME)
			EndRun();
	}

	void OnApplicationPause(bool pause)
	{
		// Losing focus pauses the run; coming back never unpauses it.
		if (pause && gameStarted && !gameOver && playerVehicle != null && !playerVehicle.crashed)
			SetPaused(true);
	}

	public void SetPaused(bool pause)
	{
		// onPaused and onUnPaused fire only on a change of state.
		if (paused == pause)
			return;
		paused = pause;
		if (paused && onPaused != null)
			onPaused();
		else if (!paused && onUnPaused != null)
			onUnPaused();
	}

	// Distance travelled is how far down the road the run got: the vehicle's, then its thrown driver's.
	void MeasureRun()
	{
		Vector3 pos = playerVehicle.rBody.position;
		if (playerVehicle.crashed && playerVehicle.myDriver != null && playerVehicle.myDriver.pelvis != null)
		{
			pos = playerVehicle.myDriver.pelvis.position;
			// Measured from the crash point and kept at its maximum: a crash at z 500 with the
			// pelvis reaching z 540 gives 40.
			GameData.thrownDistance = Mathf.Max(GameData.thrownDistance, pos.z - crashPos.z);
			GameData.thrownHeight = Mathf.Max(GameData.thrownHeight, pos.y - crashPos.y);
		}
		// Never decreases: startPos.z -2000 with the vehicle at z -1500 gives 500.
		GameData.travelledDistance = Mathf.Max(GameData.travelledDistance, pos.z - startPos.z);
	}

	// A tree's hit zone (MessageTrigger) touched by the vehicle or its driver during the run.
	void HitTree()
	{
		if (gameStarted && !gameOver)
			GameData.HitTree();
	}

	// A cliff edge's zone (MessageTrigger) entered by the vehicle: it has gone over the edge.
	void Cliffed()
	{
		if (gameStarted && !gameOver)
			playerVehicle.Cliffed();
	}

	// A crash, or the vehicle going over a cliff with the driver in it: the end of the run is near.
	void OnVehicleCrashed()
	{
		if (!gameStarted || gameOver)
			return;
		// crashPos anchors the throw measurements, and crashTime starts the MAX_THROW_TIME
		// countdown.
		crashPos = playerVehicle.rBody.position;
		crashTime = Time.time;
		GameData.travelledDistance = Mathf.Max(GameData.travelledDistance, crashPos.z - startPos.z);
	}

	void OnDriverRested()
	{
		// A rest without a crash or cliff, for example in attract mode, does not end the run.
		if (gameStarted && !gameOver && playerVehicle != null && (playerVehicle.crashed || playerVehicle.cliffed))
			EndRun();
	}

	void EndRun()
	{
		// The last measurement is taken before gameOver stops Update's.
		MeasureRun();
		// Set first, so that Update and OnDriverRested cannot end the same run twice.
		gameOver = true;
		BrakesReplayManager.NotifyOnGameEnd();
		if (HUDManager.instance != null)
			HUDManager.instance.ShowDelayedGameOverScreen();

		// Players who paid see no interstitial; others see one at most every INTERSTITIAL_DELAY
		// seconds, and only if one is loaded.
		if (!GameData.HasPaidToRemoveAds() && Time.realtimeSinceStartup >= interstitialAllowedAt && InterstitialAd.IsReady())
		{
			InterstitialAd.Show();
			DelayInterstitialAd();
		}
	}

	public void ScreenshotMode()
	{
		screenshotMode = !screenshotMode;
		if (onScreenShotToggled != null)
			onScreenShotToggled();
	}

	// A new run in a freshly loaded game scene; removeUI sends the player back to the start screen.
	public void Restart(bool removeUI, bool removeVehicle, bool removeVehicleChaches)
	{
		if (removeVehicle && playerVehicle != null)
		{
			Destroy(playerVehicle.gameObject);
			playerVehicle = null;
		}
		if (removeVehicleChaches)
		{
			// Prefabs can't go by UnloadAsset (it takes no GameObject): those no longer held go with the unused assets.
			Resources.UnloadUnusedAssets();
		}
		HideUIVehicle();
		gameStarted = false;
		gameOver = false;
		// A revived run is started by the revive countdown.
		StartScreen.quickRestart = !removeUI && !reviving;
		SceneManager.LoadScene(1);
	}

	public void GoToScene(int scene, bool fade, bool removeVehicle, bool quickStart)
	{
		if (removeVehicle && playerVehicle != null)
			playerVehicle.gameObject.SetActive(false);
		// Read by the next scene's Start.
		StartScreen.quickStart = quickStart;
		gameStarted = false;
		if (fade)
			Fader.instance.FadeOut(0.25f, true, () => SceneManager.LoadScene(scene));
		else
			SceneManager.LoadScene(scene);
	}

	// The next game scene is entered from a menu scene; when the theme may have changed its props go.
	public static void ConfigureNextScene(bool themeChanged = false)
	{
		gameStarted = false;
		gameOver = false;
		reviving = false;
		if (themeChanged)
			WorldBuilder.ThemeTearDown();
	}

	public GameObject CreateGhost(GameObject vehiclePrefab)
	{
		var ghost = Instantiate(vehiclePrefab, startPos, Quaternion.identity);
		ghost.GetComponent<Vehicle>().bGhost = true;
		return ghost;
	}

	// The trial screen's vehicle, shown at uiVehiclePosition while the player's own is hidden.
	public void CreatUIVehicle(int vehicleIndex, bool withDriver)
	{
		HideUIVehicle();
		// Without a marker the vehicle appears at the GameManager's own position.
		Transform at = uiVehiclePosition != null ? uiVehiclePosition : transform;
		uiVehicle = Instantiate(VehicleInfoSet.instance.data[vehicleIndex].LoadPrefab(), at.position, at.rotation);
		var vehicle = uiVehicle.GetComponent<Vehicle>();
		vehicle.testSteering = true;
		if (withDriver)
			vehicle.SetDriverIndex(GameData.GetDriver());
	}

	public void HideUIVehicle()
	{
		if (uiVehicle != null)
		{
			Destroy(uiVehicle);
			uiVehicle = null;
		}
	}

	// The theme a vehicle unlocks: the theme of the map location that gives it away, or -1.
	public static int GetThemeOverrideForVehicle(int vehicleIndex)
	{
		string id = VehicleInfoSet.instance.data[vehicleIndex].id;
		foreach (var location in ThemeMapDatabase.instance.content)
		{
			if (location.freeVehicleID == id && location.theme != null)
				return Array.IndexOf(ThemeInfoSet.instance.data, location.theme);
		}
		return -1;
	}

	public static void MuteGame()
	{
		// A second MuteGame keeps the first saved volume instead of saving 0.
		if (mutedVolume < 0f)
		{
			mutedVolume = AudioListener.volume;
			AudioListener.volume = 0f;
		}
	}

	public static void UnmuteGame()
	{
		if (mutedVolume >= 0f)
		{
			AudioListener.volume = mutedVolume;
			mutedVolume = -1f;
		}
	}

	// No interstitial for a while (after a rewarded video, or one just shown).
	public static void DelayInterstitialAd()
	{
		// Real time is used, so the delay runs on while the game is paused.
		interstitialAllowedAt = Time.realtimeSinceStartup + INTERSTITIAL_DELAY;
	}

	// GameManager's ways out of the game scene to the menus: the shop hub, on the world map's theme, and the
	// customisation scene on its vehicle or costume page.
	const int CUSTOMIZATION_SCENE = 2;

	public WorldMap worldMap;

	public void LoadShop(ShopManager.State state)
	{
		// A deep link's item (any location's) opens as ShopManager.OpenPackItem opens one: on its location, theme restored on back
		int item = state == ShopManager.State.Vehicles ? VehicleShopUI.showThisVehicle : state == ShopManager.State.Costume ? CostumeShopUI.showThisCostume : -1;
		// The pack index is 0 for vehicles and 1 for costumes.
		if (item > -1)
			ShopManager.OpenPackItem(state == ShopManager.State.Vehicles ? 0 : 1, item, null, true);
		else
		{
			ShopManager.state = state;
			HUDManager.instance.GoToScreen(HUDManager.Screen.ShopPanel);
		}
		if (playerVehicle != null)
			playerVehicle.gameObject.SetActive(false);
	}

	public void LoadVehicleSelectionScene(bool fade, bool quickStart)
	{
		LoadCustomization(CustomizationManager.State.Vehicles, fade, quickStart);
	}

	public void LoadCostumeSelectionScene(bool fade)
	{
		LoadCustomization(CustomizationManager.State.Costumes, fade, false);
	}

	void LoadCustomization(CustomizationManager.State page, bool fade, bool quickStart)
	{
		CustomizationManager.openTo = page;
		GoToScene(CUSTOMIZATION_SCENE, fade, true, quickStart);
	}
}
