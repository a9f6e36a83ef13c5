using System.Collections.Generic;
using System.IO;
using System.Linq;
using GoogleMobileAds.Api;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The outside services as the game's code meets them: IronSource rewarded video through
	// AdMediation, AdMob banners through BannerAd, the ad policy through AdConfiguration and RemoteSettings,
	// the phone through AndroidFramework's wrappers, and Google Play Games sign-in.
	public class AdsAndServicesTests : EngineTest
	{
		public AdsAndServicesTests()
		{
			// The services keep static state across tests, so each test starts from reset ad,
			// banner and sign-in state.
			IronSource.ResetTestState();
			BannerView.MakeBannersLoad(false);
			PlayGamesPlatform.ResetTestState();
			// Gives Global.instance to the tests that destroy it before reloading scene 0.
			new GameObject("Global").AddComponent<Global>();
		}

		// A test user let in stays on the stand-in's phone: leave none for later tests.
		public override void Dispose()
		{
			PlayGamesPlatform.ResetTestState();
			base.Dispose();
		}

		[Fact]
		public void RewardedVideoIsRefusedUntilOneIsAvailableThenOpensRewardsAndCloses()
		{
			var seen = new List<string>();
			System.Action opened = () => seen.Add("opened");
			IronSourceEvents.onRewardedVideoAdOpenedEvent += opened;
			AdMediation.onVideoAvailabilityChanged = available => seen.Add("available:" + available);
			try
			{
				// A fresh start of the app: scene 0's Global sets the key and its AdMediation starts the SDK.
				AdMediation.bSupersonicStarted = false;
				// Destroying Global comes before the load, so scene 0 makes a new one.
				Object.DestroyImmediate(Global.instance.gameObject);
				UnityEngine.SceneManagement.SceneManager.LoadScene(0);
				Engine.Steps(2);
				Assert.True(IronSource.Agent.initialized);

				// None available: the show is refused and the 8 s time-out closes it without a reward.
				Assert.False(AdMediation.IsRewardedVideoAvailable());
				AdMediation.ShowRewardedVideo((name, amount) => seen.Add("reward:" + name + ":" + amount), () => seen.Add("closed"), "IAP_Store", "Trial", 1);
				// 40 steps of 0.25 s is 10 s, past the 8 s time-out.
				Engine.Steps(40, 0.25f);
				// The close is heard before the no-reward callback.
				Assert.Equal(new[] { "closed", "reward:NoReward:0" }, seen);
				seen.Clear();

				// The test makes one available: it opens, rewards the placement's amount and closes.
				IronSource.MakeVideoAvailable("Trial", 1);
				Engine.Step();
				Assert.Equal(new[] { "available:True" }, seen);
				Assert.True(AdMediation.IsRewardedVideoAvailable());
				Assert.Equal(1, AdMediation.GetRewardAmount("IAP_Store"));
				seen.Clear();

				AdMediation.ShowRewardedVideo((name, amount) => seen.Add("reward:" + name + ":" + amount), () => seen.Add("closed"), "IAP_Store", "Trial", 1);
				Engine.Step();
				// Availability turns False as soon as the video opens, before any reward.
				Assert.Equal(new[] { "opened", "available:False" }, seen);
				// 50 steps of 0.25 s is 12.5 s, enough for the video to finish.
				Engine.Steps(50, 0.25f);
				Assert.Equal(new[] { "opened", "available:False", "reward:Trial:1", "closed" }, seen);
				Assert.False(AdMediation.IsRewardedVideoAvailable());
				Assert.Contains(UnityEngine.Analytics.Analytics.events, e => e.name == "RewardAdSuccess");
				NoExceptionsLogged();
			}
			finally
			{
				IronSourceEvents.onRewardedVideoAdOpenedEvent -= opened;
				AdMediation.onVideoAvailabilityChanged = null;
			}
		}

		[Fact]
		public void BannerFailsToLoadAndRetriesUntilBannersLoad()
		{
			// A fresh process: BannerAd has made no banner yet.
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
			// These statics outlive a test. The names must match BannerAd's private fields, or
			// GetField gives null and the SetValue call throws.
			typeof(BannerAd).GetField("bannerView", flags).SetValue(null, null);
			typeof(BannerAd).GetField("bActive", flags).SetValue(null, false);
			typeof(BannerAd).GetField("position", flags).SetValue(null, -1);
			AdConfiguration.banners = true;
			BannerAd.admobBannerAdUnit = "test-banner-unit";
			BannerAd.ShowBanner(BannerAd.TYPE_STANDARD, BannerAd.POSITION_BOTTOM);
			var banner = BannerView.lastCreated;
			Assert.Equal(AdPosition.Bottom, banner.position);
			Assert.False(banner.visible);
			Assert.Contains("Log: HandleFailedToReceiveAd event received with message: No fill", Engine.log);

			// BannerAd asks again 30 s later; once the test lets banners load, it is on screen.
			BannerView.MakeBannersLoad(true);
			// 125 steps of 0.25 s is 31.25 s, just past the 30 s retry.
			Engine.Steps(125, 0.25f);
			// The two requests are the first failed load and the single retry.
			Assert.Equal(2, banner.loadRequests);
			Assert.True(banner.visible);

			BannerAd.RemoveBanner();
			Assert.False(banner.visible);
		}

		[Fact]
		public void AdPolicyComesFromTheRemoteSettingsFile()
		{
			// No file: every setting keeps its default.
			AdConfiguration.minimumGames = 5;
			AdConfiguration.Setup();
			Assert.Equal(5, AdConfiguration.minimumGames);
			Assert.Equal(7, RemoteSettings.GetInt("missing", 7));

			File.WriteAllText(Path.Combine(dataFolder, "remote-settings.json"),
				"{\"ads-banners\": false, \"ads-minimum_games\": 3, \"ads-maximum_seconds\": 240, \"ads-russian_ad_network_allowed\": false}");
			RemoteSettings.ForceUpdate();
			Assert.False(AdConfiguration.banners);
			Assert.Equal(3, AdConfiguration.minimumGames);
			Assert.Equal(240, AdConfiguration.maximumSeconds);
			Assert.False(AdConfiguration.russianAdNetworkAllowed);

			// With banners off, BannerAd shows none.
			var before = BannerView.lastCreated;
			BannerAd.ShowBanner(BannerAd.TYPE_STANDARD, BannerAd.POSITION_TOP);
			Assert.Same(before, BannerView.lastCreated);
			// AdConfiguration is static; banners go back on for later tests.
			AdConfiguration.banners = true;
		}

		[Fact]
		public void AndroidWrappersAnswerFromThePhone()
		{
			var activity = android.app.Activity.current;
			Assert.Equal(Path.Combine(dataFolder, "files"), activity.getFilesDir());
			Assert.True(Directory.Exists(activity.getFilesDir()));
			Assert.Equal(Application.temporaryCachePath, activity.getCacheDir());
			Assert.Equal(Application.identifier, activity.getPackageName());
			Assert.Equal(28, android.os.Build.GetSdkVersion());
			Assert.Equal("mounted", android.os.Environment.getExternalStorageState());
			var country = activity.jo.Call<AndroidJavaObject>("getResources").Call<AndroidJavaObject>("getConfiguration").Get<AndroidJavaObject>("locale").Call<string>("getCountry");
			Assert.Equal(AndroidPhone.country, country);
			// The country is a two-letter code.
			Assert.Equal(2, country.Length);

			// FileCache keeps its files in the phone's cache dir.
			var cache = new FileCache("missions", "v2");
			using (var stream = cache.OpenWrite("list.json"))
				stream.WriteByte(42);
			Assert.True(File.Exists(Path.Combine(activity.getCacheDir(), "missions", "v2", "list.json")));

			android.widget.Toast.showText("Saved!");
			Assert.Contains("Log: Toast: Saved!", Engine.log);

			// A bundle goes through a parcel and back.
			var bundle = new android.os.Bundle();
			bundle.putStringArrayList("ITEM_ID_LIST", new[] { "coins_1", "coins_2" });
			var parcel = android.os.Parcel.obtain();
			bundle.writeToParcel(parcel, 0);
			var copy = android.os.Bundle.createFromParcel(parcel);
			Assert.True(copy.containsKey("ITEM_ID_LIST"));
			Assert.Equal(new[] { "coins_1", "coins_2" }, copy.getStringArrayList("ITEM_ID_LIST"));
			Assert.Equal(0, copy.getResponseCode());

			// No other app's service is on the phone; an unknown call warns and answers the default.
			Assert.False(new android.content.ServiceConnection().Bind(activity.jo, "com.android.vending.billing.InAppBillingService.BIND", "com.android.vending"));
			// An unknown static call answers the type's default, here 0.
			Assert.Equal(0L, new AndroidJavaClass("android.os.SystemClock").CallStatic<long>("uptimeMillis"));
			Assert.Contains(Engine.log, line => line.StartsWith("Warning: AndroidJavaObject: the phone has no answer for android.os.SystemClock.uptimeMillis"));
		}

		[Fact]
		public void PlayGamesSignInIsRefusedUntilATestUserSignsIn()
		{
			var config = new PlayGamesClientConfiguration.Builder().EnableSavedGames().Build();
			PlayGamesPlatform.InitializeInstance(config);
			PlayGamesPlatform.Activate();
			bool? result = null;
			PlayGamesPlatform.Instance.Authenticate(ok => result = ok, true);
			// The callback runs before Authenticate returns, so the result is set by the next
			// line.
			Assert.False(result);
			Social.localUser.Authenticate(ok => result = ok);
			Assert.False(result);
			Assert.False(Social.localUser.authenticated);
			UIStatus status = UIStatus.Valid;
			PlayGamesPlatform.Instance.ShowAchievementsUI(s => status = s);
			Assert.Equal(UIStatus.NotAuthorized, status);
			Social.ReportProgress("runbronze", 50.0, ok => result = ok);
			Assert.False(result);
			// Progress reported while signed out is refused and not recorded.
			Assert.Empty(PlayGamesPlatform.reportedProgress);

			PlayGamesPlatform.LetTestUserSignIn("Tester");
			Social.localUser.Authenticate(ok => result = ok);
			Assert.True(result);
			Assert.Equal("Tester", Social.localUser.userName);
			Social.ReportProgress("runbronze", 50.0, ok => result = ok);
			// A lower value after 50 leaves the recorded 50, as the assert below shows. A null
			// callback is accepted.
			Social.ReportProgress("runbronze", 20.0, null);
			PlayGamesPlatform.Instance.ShowLeaderboardUI(null, s => status = s);
			Assert.Equal(50.0, PlayGamesPlatform.reportedProgress["runbronze"]);
			Assert.Equal(UIStatus.Valid, status);
			// Only leaderboards appear because the achievements screen was refused earlier while
			// signed out.
			Assert.Equal(new[] { "leaderboards" }, PlayGamesPlatform.screensOpened);

			PlayGamesPlatform.Instance.SignOut();
			Assert.False(Social.localUser.authenticated);

			// The achievement and leaderboard ids come from <ResourceRoot>/config; with none there are none.
			Assert.NotNull(GameCenter_GPGSConfig.instance.achievements);
		}

		// A fresh start of the app from scene 0 up to the game scene: its Global sets the ad key and its AdMediation
		// starts the SDK; no post-run popup counted yet.
		static void StartGame()
		{
			AdMediation.bSupersonicStarted = false;
			// Clears the post-run popup counts so the first run of each test counts from zero.
			GameManager.popupTracker = null;
			Object.DestroyImmediate(Global.instance.gameObject);
			// Comes after the destroy, so handlers of the old Global are dropped before scene 0
			// makes a new one.
			ForgetHandlersOfDestroyedObjects();
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance != null && WorldBuilder.instance != null));
			// One more frame after everything exists, so the start screen is ready for clicks.
			Engine.Step();
		}

		// A started run, played as the engine would: 100 m, head first into the road, the driver lies still;
		// then the crash screen's end button, on to the game-over screen (through a present that is due).
		static void RunToGameOver()
		{
			DriveAndCrash(40);
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			HUDManager hud = HUDManager.instance;
			// Waits up to 120 steps of 0.1 s, that is 12 s, for either screen.
			Assert.True(Engine.StepUntil(() => hud.GetCurrentScreen() == HUDManager.Screen.GameOver || hud.GetCurrentScreen() == HUDManager.Screen.PresentCollect, 120, 0.1f));
			if (hud.GetCurrentScreen() == HUDManager.Screen.PresentCollect)
			{
				Assert.True(PointerInput.Click("HUD/PresentCollectScreen/OpenButton"));
				// Time for the present's opening before its continue button is pressed.
				Engine.Steps(300);
				Assert.True(PointerInput.Click("HUD/PresentCollectScreen/ContinueButton"));
			}
			Assert.Equal(HUDManager.Screen.GameOver, hud.GetCurrentScreen());
		}

		[Fact]
		public void SignInFromTheWidgetOpensThePlayGamesScreenItsAchievementsAndLeaderboardsAndARunReportsAchievements()
		{
			StartGame();
			// Nobody on the phone: the sign-in button stays.
			Assert.True(PointerInput.Click("HUD/StartScreen/PlayGames/SignInButton"));
			Assert.False(GameCenter_GPGSManager.UserSignedIn);
			Assert.NotNull(PointerInput.Find("HUD/StartScreen/PlayGames/SignInButton"));
			Assert.Null(PointerInput.Find("HUD/StartScreen/PlayGames/UserButton"));

			// A test user on the phone: signed in, the user button shows and opens the Play Games screen.
			PlayGamesPlatform.LetTestUserSignIn("Tester");
			Assert.True(PointerInput.Click("HUD/StartScreen/PlayGames/SignInButton"));
			Assert.True(GameCenter_GPGSManager.UserSignedIn);
			Assert.Null(PointerInput.Find("HUD/StartScreen/PlayGames/SignInButton"));
			Assert.True(PointerInput.Click("HUD/StartScreen/PlayGames/UserButton"));
			Assert.Equal(HUDManager.Screen.PlayGames, HUDManager.instance.GetCurrentScreen());
			Assert.True(PointerInput.Click("HUD/PlayGamesScreen/Body/Achievements"));
			Assert.True(PointerInput.Click("HUD/PlayGamesScreen/Body/Leaderboards"));
			Assert.Equal(new[] { "achievements", "leaderboards" }, PlayGamesPlatform.screensOpened);
			Assert.True(PointerInput.Click("HUD/PlayGamesScreen/Body/Back"));
			Assert.Equal(HUDManager.Screen.Start, HUDManager.instance.GetCurrentScreen());

			// A run: the game-over screen sets the achievements from the save game's stats and they are reported.
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			RunToGameOver();
			// Bronze progress is the best distance over 500 m as a percentage, e.g. 250 m gives
			// 50. It is compared to 3 decimals.
			Assert.Equal(GameData.GetTravelledDistanceMax() / 500.0 * 100.0, PlayGamesPlatform.reportedProgress["achievement_runbronze"], 3);

			// Signed out from the Play Games screen: back to the start screen and its sign-in button.
			Assert.True(PointerInput.Click("HUD/GameOverScreen/MenuButton"));
			Assert.True(Engine.StepUntil(() => PointerInput.Find("HUD/StartScreen/PlayGames/UserButton") != null));
			Assert.True(PointerInput.Click("HUD/StartScreen/PlayGames/UserButton"));
			Assert.True(PointerInput.Click("HUD/PlayGamesScreen/Body/SignOut"));
			Assert.False(Social.localUser.authenticated);
			Assert.Equal(HUDManager.Screen.Start, HUDManager.instance.GetCurrentScreen());
			Assert.NotNull(PointerInput.Find("HUD/StartScreen/PlayGames/SignInButton"));
			NoExceptionsLogged();
		}

		[Fact]
		public void AfterTheRunsItsDataNamesTheGameOverScreenOffersThePopupAndItsVideoGrantsTheReward()
		{
			StartGame();
			IronSource.MakeVideoAvailable("Popup", 1);
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			RunToGameOver();
			// The coins popup comes every second run: not after the first.
			Assert.Null(PointerInput.Find("HUD/DynamicDialog"));

			Assert.True(PointerInput.Click("HUD/GameOverScreen/RestartButton"));
			RunToGameOver();
			// The second run in a row meets the coins popup's count of two.
			Assert.NotNull(PointerInput.Find("HUD/DynamicDialog"));
			Assert.Equal("Free coins!", PointerInput.Find("HUD/DynamicDialog/Dialog/Header/Text").GetComponent<Text>().text);
			Assert.Equal("Watch a video for 50 coins and a shield on your next run.", PointerInput.Find("HUD/DynamicDialog/Dialog/Content/Text").GetComponent<Text>().text);
			Assert.Equal("Watch", PointerInput.Find("HUD/DynamicDialog/Dialog/Options/Button1/Text").GetComponent<Text>().text);

			// Watched to the end: 50 coins by ad and a shield stored for the next run, saved.
			int coins = GameData.GetTotalCoinCount();
			Assert.True(PointerInput.Click("HUD/DynamicDialog/Dialog/Options/Button1"));
			Assert.Null(PointerInput.Find("HUD/DynamicDialog"));
			// storedDurations is static and private, so it is reached by reflection. The name must
			// match the field.
			var stored = (float[])typeof(VehicleAbilityManager).GetField("storedDurations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			try
			{
				// 20 steps of 0.25 s is 5 s for the video to close and the reward to land.
				Engine.Steps(20, 0.25f);
				Assert.Equal(coins + 50, GameData.GetTotalCoinCount());
				Assert.Equal(20f, stored[(int)Vehicle.Ability.Shield]);
				SavedWith(() => GameData.GetTotalCoinCount() == coins + 50);
				NoExceptionsLogged();
			}
			finally
			{
				// The stored shield would outlive this test's app process: leave none for later runs.
				System.Array.Clear(stored, 0, stored.Length);
			}
		}

		[Fact]
		public void PostRunPopupsComeAfterTheirRunCountsInARowWhenAskedAndByPriority()
		{
			// Counts restart so the sequence below begins at the first run.
			GameManager.popupTracker = null;
			PopUpBannerDatabase database = PopUpBannerDatabase.instance;
			// Double distance: every second run of 250 m or more in a row; coins: every second run.
			var shown = new[] { 300f, 100f, 300f, 300f, 300f, 100f }.Select(d => database.GetEligiblePopup(d)?.label).ToArray();
			Assert.Equal(new[] { null, "Coins every other run", null, "Double distance after long runs", null, "Coins every other run" }, shown);

			// Double distance adds the run's distance again to the distance driven.
			GameData.travelledDistance = 300f;
			float total = GameData.GetTravelledDistanceTotal();
			// data[0] must stay the double-distance popup for this to hold.
			database.ProcessReward(database.data[0]);
			Assert.Equal(total + 300f, GameData.GetTravelledDistanceTotal());
		}
	}
}
