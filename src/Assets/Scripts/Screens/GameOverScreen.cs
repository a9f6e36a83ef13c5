using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

// The end-of-run screen (HUDManager's "GameOverScreen" child). Showing it tells whoever listens that
// the run is over: props fall silent, the costume trail stops, the score animates.
public class GameOverScreen : MonoBehaviour
{
	public static event Action onDisplayed;

	void Awake()
	{
		BindButtons();
		BindBanners();
		// The dialog is a sibling under the HUD, not a child of this screen.
		popupDialog = new DynamicDialog(transform.parent.Find("DynamicDialog"));
	}

	void OnEnable()
	{
		// The first time the screen shows in a run (a new run reloads the scene, and this screen with it).
		if (!runApplied)
		{
			runApplied = true;
			// A watched replay (one downloaded through its link) is not the player's run.
			watched = BrakesReplayManager.currentReplay != null && BrakesReplayManager.currentReplay.WasDownloaded;
			if (!watched)
			{
				ApplyRun();
				OfferPopup();
			}
			// Banners are filled even after a watched replay.
			bannerSystem.FillComplete();
		}
		ShowRunResult();
		if (onDisplayed != null)
		{
			onDisplayed();
		}
	}

	// The game-over screen's part in the run: the first time it shows in a run (not a watched replay) it adds
	// the run to the save game's stats (GameData.ApplySessionStats), sets the achievements from them and
	// reports the best distance (in millimetres) to the leaderboard while a player is signed in, saves, and
	// shows the world map (as for miles from a purchase) when the totals reach a milestone or a location.
	// It shows the distance ("Distance"), the best ("Best") and whether this run beat it ("NewBest").
	// "RestartButton" starts a new run, "MenuButton" goes back to the start screen, "ReviveButton" (shown when
	// the player has the coins, not after a watched replay) spends REVIVE_COST coins
	// to go on with this run: the run's distance is taken back out of the totals (GameData.Revive), the game
	// scene reloads with the run's world, and the HUD opens on the revive countdown; the run goes on from the
	// last respawn point the vehicle passed.
	public const int REVIVE_COST = 100;

	Text distanceText;
	Text bestText;
	GameObject newBest;
	Button restartButton;
	Button menuButton;
	Button reviveButton;
	Button shareButton;
	bool runApplied;
	bool watched;

	void BindButtons()
	{
		distanceText = transform.Find("Distance").GetComponent<Text>();
		bestText = transform.Find("Best").GetComponent<Text>();
		newBest = transform.Find("NewBest").gameObject;
		restartButton = transform.Find("RestartButton").GetComponent<Button>();
		menuButton = transform.Find("MenuButton").GetComponent<Button>();
		reviveButton = transform.Find("ReviveButton").GetComponent<Button>();
		shareButton = transform.Find("ShareButton").GetComponent<Button>();

		restartButton.onClick.AddListener(OnRestartClicked);
		menuButton.onClick.AddListener(OnMenuClicked);
		reviveButton.onClick.AddListener(OnReviveClicked);
		shareButton.onClick.AddListener(OnShareClicked);
	}

	void ApplyRun()
	{
		GameData.ApplySessionStats();
		GameData.ApplyAchievements();
		GameCenter_GPGSConfig.Leaderboard board;
		if (Social.localUser.authenticated && GameCenter_GPGSConfig.instance.leaderboards.TryGetValue("failyleaderboard", out board))
			Social.ReportScore((long)(GameData.GetTravelledDistanceMax() * 1000f), board.gpgsID, null);
		// Saved only after the stats and achievements have both been applied.
		GameData.Save();
		if (ThemeMapDatabase.instance.ThemeUnlockReady() || MapMilestoneInfoSet.instance.MileStoneUnlockReady())
			WorldMap.instance.ShowDistanceFromPurchase(GameData.travelledDistance);
	}

	void ShowRunResult()
	{
		float best = GameData.GetTravelledDistanceMax();
		distanceText.text = GameData.travelledDistance.ToString("F0");
		bestText.text = best.ToString("F0");
		// Compared with the best as it was at scene start, because by now the stored best already
		// includes this run.
		newBest.SetActive(GameManager.instance != null && GameData.travelledDistance > GameManager.instance.bestDistanceAtStart);
		reviveButton.gameObject.SetActive(!watched && GameData.GetTotalCoinCount() >= REVIVE_COST);
		shareButton.gameObject.SetActive(!watched && BrakesReplayManager.currentReplay != null);
		Gamepad.SetFirstButtonForNavigation(restartButton);
	}

	void OnRestartClicked()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		GameManager.instance.Restart(removeUI: false, removeVehicle: true, removeVehicleChaches: false);
	}

	void OnMenuClicked()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		GameManager.instance.Restart(removeUI: true, removeVehicle: true, removeVehicleChaches: false);
	}

	void OnReviveClicked()
	{
		// Checked again at the tap, because the coin count can change while the screen is up.
		if (GameData.GetTotalCoinCount() < REVIVE_COST)
			return;
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		GameData.SpendCoinsOnRevive(REVIVE_COST);
		// The run's other stats are in the totals already: the revived part counts its own.
		float distance = GameData.travelledDistance;
		GameData.ResetSessionStats();
		GameData.Revive(distance);
		GameData.Save();

		// The revived part is not recorded as a replay.
		BrakesReplayManager.DisableRecordingNextRun();
		GameManager.reviving = true;
		// Read before Restart, because the reloaded scene's Start resets the respawn points.
		GameManager.revivePosition = RespawnPoint.GetLastPosition();
		GameManager.reviveRotation = RespawnPoint.GetLastRotation();
		HUDManager.goToScreen = HUDManager.Screen.ReviveStart;
		GameManager.instance.Restart(removeUI: false, removeVehicle: true, removeVehicleChaches: false);
	}

	// "ShareButton" (shown when the run was recorded) shares it as a challenge: its replay is put on the game's
	// server at the replay submit address under a new id, then the link that opens it (ChallengeScreen's
	// "replay" deep link) goes to the phone's share sheet.
	const string CHALLENGE_LINK = "brakes://replay/";

	void OnShareClicked()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		// Taken at tap time, before the config fetch and the upload.
		byte[] data = BrakesReplayManager.currentReplay.SaveDataToMemory();
		// The "N" format gives 32 hex digits with no hyphens, so the id fits a URL and a deep link
		// as it is.
		string id = Guid.NewGuid().ToString("N");
		Transform anchor = shareButton.transform;
		CloudConfig.GetCurrent(config =>
		{
			if (string.IsNullOrEmpty(config.replaySubmitUri))
				return;
			// The address's "{0}" is filled with the id; the link below uses the same id.
			UnityWebRequest put = UnityWebRequest.Put(config.replaySubmitUri.Replace("{0}", id), data);
			Global.After(put.SendWebRequest(), () =>
			{
				if (put.result == UnityWebRequest.Result.Success)
					ChallengeScreen.GenerateAndShareLink(CHALLENGE_LINK + id, Translation.Get("onlinereplays.share.subject"), Translation.Get("onlinereplays.share.message"), anchor);
				// The request is disposed whether or not it succeeded.
				put.Dispose();
			});
		});
	}

	// The game-over screen's banner slots: its "BannerSystem" child. The first time the screen shows in a run
	// the system is filled (BannerSystem.FillComplete): the banners of the server's messages
	// (DraranorMessages.GetBanners) are made from the system's "Templates" by their template's handler and the
	// eligible ones go into the slots. A "Promo" banner taps through to its message's action, takes the
	// message's "background" colour and shows its "icon" image, fetched from the server.
	static bool templateHandlersAdded;

	BannerSystem bannerSystem;

	void BindBanners()
	{
		bannerSystem = transform.Find("BannerSystem").GetComponent<BannerSystem>();
		// The child wakes after this screen's OnEnable, which fills it: set it up first.
		bannerSystem.Awake();
		// Static, so the handler is added once per app session even though this screen comes back
		// with every scene load.
		if (!templateHandlersAdded)
		{
			templateHandlersAdded = true;
			BannerSystem.AddTemplateHandler("Promo", AddPromoBanner);
		}
	}

	static BannerSystem.Banner AddPromoBanner(DraranorMessages.Banner message, BannerSystem system)
	{
		BannerSystem.Banner banner = system.AddBanner(BannerSystem.BannerType.Promo, message.id, message.action);
		Color background;
		if (message.colors.TryGetValue("background", out background))
			banner.SetBannerColor(background);
		DraranorMessages.ImageInfo icon;
		if (message.images.TryGetValue("icon", out icon) && !string.IsNullOrEmpty(icon.url))
		{
			DraranorMessages.imageCache.FetchSprite(icon.url, sprite =>
			{
				// The banner may already be destroyed by the time the image arrives.
				if (sprite != null && banner.root != null)
					banner.SetButtonIcon(sprite, icon.color);
			});
		}
		return banner;
	}

	// The post-run popup (PopUpBannerDatabase): the first time the screen shows in a run, the popup that the
	// database finds due after this run is offered in the HUD's "DynamicDialog" while a rewarded video is
	// available. Its rewards are an ad's (coins by ad, the run's distance again, power-ups for the next run):
	// watching the video grants them.
	DynamicDialog popupDialog;

	void OfferPopup()
	{
		PopUpBannerDatabase database = PopUpBannerDatabase.instance;
		if (database == null)
			return;
		PopUpBannerDatabase.PopupBanner banner = database.GetEligiblePopup(GameData.travelledDistance);
		// No popup is offered unless there is a video to watch for its reward.
		if (banner == null || !AdMediation.IsRewardedVideoAvailable())
			return;

		DraranorMessages.Popup popup = new DraranorMessages.Popup();
		popup.head = banner.title; // picks the text; description follows it
		popup.body = banner.description;
		popup.icon.url = banner.iconURL;
		popup.buttons = new DraranorMessages.Popup.ButtonInfo[] {
			new DraranorMessages.Popup.ButtonInfo("t9n:startscreen.xPromotion.no"),
			new DraranorMessages.Popup.ButtonInfo("t9n:popup.watchvideo", () => WatchPopupVideo(database, banner)),
		};
		popupDialog.Show(popup);
	}

	static void WatchPopupVideo(PopUpBannerDatabase database, PopUpBannerDatabase.PopupBanner banner)
	{
		// Checked again at the tap, because the video offered earlier may no longer be loaded.
		if (!AdMediation.IsRewardedVideoAvailable())
			return;
		// The game stays silent during the video; UnmuteGame, passed as the close callback,
		// restores the volume.
		GameManager.MuteGame();
		AdMediation.ShowRewardedVideo((name, amount) =>
		{
			// A video that gives no reward grants nothing and saves nothing.
			if (amount <= 0)
				return;
			database.ProcessReward(banner);
			GameData.Save();
		}, GameManager.UnmuteGame, null, banner.label, 1);
	}
}
