using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Brakes.Tests
{
	// Leaderboards, the special prize, the game screen's pickup text, game over, the end of a run and its presents.
	public class HudTests : EngineTest
	{
		public HudTests()
		{
			PlayGamesPlatform.ResetTestState();
		}

		public override void Dispose()
		{
			PlayGamesPlatform.ResetTestState();
			base.Dispose();
		}

		// Scene 0 → game scene, as the player starts; the HUD prefab's screens are HUDManager's.
		static GameManager StartGameScene()
		{
			// Handlers left on static events by the objects of an earlier start in this test (its replay manager).
			ForgetHandlersOfDestroyedObjects();
			SceneManager.LoadScene(0);
			// The test waits until the game manager, the player's vehicle and the HUD all exist.
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance != null));
			Engine.Step();
			return GameManager.instance;
		}

		static LeaderboardScore[] Scores()
		{
			LeaderboardScore[] scores = null;
			Leaderboards.GetScores("failyleaderboard", true, GKLeaderboardTimeScope.AllTime, 0, 25, s => scores = s);
			Assert.NotNull(scores);
			return scores;
		}

		static Text Label(Transform parent, string name)
		{
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			return go.AddComponent<Text>();
		}

		[Fact]
		public void LeaderboardHasNoScoresUnlessSignedInAndThenListsThePlayersOwn()
		{
			PlayGamesPlatform.Activate();
			Social.ReportScore(1234567, "failyleaderboard", null);
			// A score reported before sign-in is dropped: it is still missing after signing in
			// below.
			Assert.Empty(Scores());

			PlayGamesPlatform.LetTestUserSignIn("Tester");
			bool signedIn = false;
			Social.localUser.Authenticate(ok => signedIn = ok);
			Assert.True(signedIn);
			Assert.Empty(Scores());

			Social.ReportScore(1234567, "failyleaderboard", null);
			LeaderboardScore[] scores = Scores();
			Assert.Single(scores);
			Assert.Equal("Tester", scores[0].player.displayName);
			Assert.Equal(1234567L, scores[0].value);

			// A row of the leaderboard screen shows it.
			var row = new GameObject("Entry", typeof(RectTransform));
			new GameObject("SocialButton", typeof(RectTransform)).transform.SetParent(row.transform, false);
			row.transform.Find("SocialButton").gameObject.AddComponent<Button>();
			Text name = Label(row.transform, "Name"), rank = Label(row.transform, "Rank"), distance = Label(row.transform, "Distance");
			row.AddComponent<LeaderboardEntry>().Setup(new ReplayMetaData(scores[0], 1));
			Assert.Equal("Tester", name.text);
			Assert.Equal("1", rank.text);
			// 1234567 is shown in thousands and rounded, giving 1235.
			Assert.Equal("1235", distance.text);
		}

		/// <summary>
		/// Built inactive so chance and prize are set before the prize's enable code runs on
		/// activation.
		/// </summary>
		SpecialPrize Prize(float chance, out GameObject box)
		{
			var go = new GameObject("SpecialPrize");
			go.SetActive(false);
			box = new GameObject("Box");
			box.transform.SetParent(go.transform, false);
			var prize = go.AddComponent<SpecialPrize>();
			prize.prize = box;
			prize.chance = chance;
			return prize;
		}

		[Fact]
		public void SpecialPrizeEligibilityComesFromTheReplayOrIsDrawnAndReported()
		{
			GameManager gm = StartGameScene();
			var reported = new List<bool>();
			System.Action<bool> report = reported.Add;
			SpecialPrize.onSetEligibility += report;
			try
			{
				// No replay playing: the replay manager has no answer, chance draws and the outcome is reported.
				GameObject box;
				// A chance of 1 is always eligible and 0 never is.
				Prize(1f, out box).gameObject.SetActive(true);
				Assert.True(box.activeSelf);
				Prize(0f, out box).gameObject.SetActive(true);
				Assert.False(box.activeSelf);
				Assert.Equal(new[] { true, false }, reported);

				// Only the player's vehicle collects an eligible prize; the end of the run hands it over.
				SpecialPrize prize = Prize(1f, out box);
				prize.gameObject.SetActive(true);
				var road = Object.FindObjectsOfType<WorldSection>()[0].transform.Find("Road").GetComponent<Collider>();
				var player = System.Array.Find(gm.playerVehicle.GetComponentsInChildren<Collider>(), c => c.tag == "Player");
				// The road's collider is not the player, so nothing is collected.
				prize.SendMessage("OnTriggerEnter", road);
				Assert.False(SpecialPrize.GetCollectedPrize());
				prize.SendMessage("OnTriggerEnter", player);
				Assert.True(SpecialPrize.GetCollectedPrize());
				Assert.False(box.activeSelf);
				SpecialPrize.PrizeGiven();
				Assert.False(SpecialPrize.GetCollectedPrize());

				// A replay watched next answers through the replay manager: its answers stand, nothing is reported.
				var replay = new BrakesReplay();
				replay.AddSpecialPrizeEligibility(true);
				replay.AddSpecialPrizeEligibility(false);
				BrakesReplayManager.ViewThisReplayNext(replay);
				Prize(0f, out box).gameObject.SetActive(true);
				Assert.True(box.activeSelf);
				Prize(1f, out box).gameObject.SetActive(true);
				Assert.False(box.activeSelf);
				// The count stays at three, from the two draws above and the collected prize's;
				// the replay's answers add none.
				Assert.Equal(3, reported.Count);
				NoExceptionsLogged();
			}
			finally
			{
				SpecialPrize.onSetEligibility -= report;
				// The collected flag is static; clearing it keeps later tests from starting with a
				// prize.
				SpecialPrize.PrizeGiven();
			}
		}

		[Fact]
		public void GameScreenFlashesThePickupTextForTwoSeconds()
		{
			var screen = new GameObject("GameScreen", typeof(RectTransform));
			screen.SetActive(false);
			var pickup = new GameObject("PickupText", typeof(RectTransform));
			pickup.transform.SetParent(screen.transform, false);
			var animator = pickup.AddComponent<Animator>();
			Text label = Label(pickup.transform, "Text");
			screen.AddComponent<GameScreen>();
			screen.SetActive(true);
			Assert.Same(screen.GetComponent<GameScreen>(), GameScreen.instance);
			Assert.False(pickup.activeSelf);

			GameScreen.instance.DisplayPickupText("Hamster ball!");
			Assert.True(pickup.activeSelf);
			Assert.Equal("Hamster ball!", label.text);
			Assert.Contains("SetTrigger Show", animator.calls);
			// With time stopped, the two seconds still pass. 60 steps of 0.025 s is 1.5 s, still
			// shown, and 100 steps is 2.5 s, hidden.
			Time.timeScale = 0f;
			Engine.Steps(60, 0.025f);
			Assert.True(pickup.activeSelf);
			Engine.Steps(40, 0.025f);
			Assert.False(pickup.activeSelf);
			Time.timeScale = 1f;
		}

		[Fact]
		public void GameOverScreenShownSilencesTheProps()
		{
			StartGameScene();
			var prop = new GameObject("Prop");
			var source = prop.AddComponent<AudioSource>();
			source.volume = 0.8f;
			prop.SetActive(false);
			// Added while inactive, so it wakes after the 0.8 volume is already set.
			prop.AddComponent<PropAudioSource>();
			prop.SetActive(true);

			int displayed = 0;
			System.Action onDisplayed = () => displayed++;
			GameOverScreen.onDisplayed += onDisplayed;
			try
			{
				Engine.Steps(10);
				Assert.Equal(0.8f, source.volume);
				HUDManager.instance.GoToScreen(HUDManager.Screen.GameOver);
				Transform screen = HUDManager.instance.transform.Find("GameOverScreen");
				Assert.True(screen.gameObject.activeSelf);
				Assert.Equal(1, displayed);
				Assert.Equal("0", screen.Find("Distance").GetComponent<Text>().text);
				Engine.Steps(15);
				// The props fade out: partway after 15 frames, silent after 45.
				Assert.InRange(source.volume, 0.1f, 0.7f);
				Engine.Steps(30);
				Assert.Equal(0f, source.volume);
				NoExceptionsLogged();
			}
			finally
			{
				GameOverScreen.onDisplayed -= onDisplayed;
			}
		}

		// One run from the screen the game scene opens on (the start screen's Play, or the quick restart):
		// the vehicle drives on for the given frames and crashes, the driver is thrown and comes to rest, the crash
		// screen's end button is pressed. Answers the screen the end of the run goes to.
		static HUDManager.Screen RunToTheEnd(int frames = 10, float thrown = 0f)
		{
			// A quick restart opens straight on the game, with no Play button to press.
			if (PointerInput.Find("HUD/StartScreen/ButtonRow/Start/Play") != null)
				Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			DriveAndCrash(frames, thrown);
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			// This allows up to 60 steps of 0.1 s for the crash screen to hand over.
			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() != HUDManager.Screen.Crashed, 60, 0.1f));
			return HUDManager.instance.GetCurrentScreen();
		}

		// The first landing (no miles yet) points the tutorial hand at Play and holds back Customize, the start
		// row's other buttons and the notifications; back from the first run, the start screen has them all.
		[Fact]
		public void TheFirstLandingLeadsToPlayAndTheStartScreenOpensUpAfterTheFirstRun()
		{
			StartGameScene();
			Transform start = HUDManager.instance.transform.Find("StartScreen");
			Assert.True(start.Find("ButtonRow/Start/Play/TutorialHand").gameObject.activeSelf);
			Assert.False(start.Find("ButtonRow/Customization").gameObject.activeSelf);
			Assert.False(start.Find("ButtonRow/Start/Empty").GetComponent<Button>().interactable);
			Assert.False(start.Find("ButtonRow/Start/Add").GetComponent<Button>().interactable);
			Assert.False(start.Find("NotificationArea/Root/Stub0/Root").GetComponent<Button>().interactable);

			GameData.SetPresentCollected(); // no present due: the run ends on game over
			Assert.Equal(HUDManager.Screen.GameOver, RunToTheEnd());
			Assert.True(PointerInput.Click("HUD/GameOverScreen/MenuButton"));
			Assert.True(Engine.StepUntil(() => PointerInput.Find("HUD/StartScreen/ButtonRow/Customization") != null, 120, 0.1f));
			start = HUDManager.instance.transform.Find("StartScreen");
			Assert.False(start.Find("ButtonRow/Start/Play/TutorialHand").gameObject.activeSelf);
			Assert.True(start.Find("ButtonRow/Start/Empty").GetComponent<Button>().interactable);
			Assert.True(start.Find("NotificationArea/Root/Stub0/Root").GetComponent<Button>().interactable);
			NoExceptionsLogged();
		}

		// Opens the gift on the screen shown; answers the coins it gave.
		static int OpenGift(string screen)
		{
			int before = GameData.GetTotalCoinCount();
			Assert.True(PointerInput.Click("HUD/" + screen + "/OpenButton"));
			// Amounts are shown as "+N".
			int coins = int.Parse(GameObject.Find("HUD/" + screen + "/Amount").GetComponent<Text>().text.TrimStart('+'));
			Assert.Equal(before + coins, GameData.GetTotalCoinCount());
			return coins;
		}

		// The player closes the game and comes back later: GameData keeps the times the presents were given in
		// the save (as ticks, after the header, flags, creation date and counts: GameData.SaveData), so the
		// save the game reads at its start has them moved back by that much. Then the game starts again.
		void ComeBackLater(TimeSpan later)
		{
			Engine.Reset();
			string save = Path.Combine(dataFolder, "files", "savegame");
			// The game saves on worker threads: let the last of them finish first.
			int quiet = 0;
			// The check must find no pending work and no .tmp three polls in a row, 30 ms apart,
			// since a save can be queued just after one quiet look.
			Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(30); quiet = ThreadPool.PendingWorkItemCount == 0 && !File.Exists(save + ".tmp") ? quiet + 1 : 0; return quiet == 3; }, 5000));
			var read = new MemoryStream();
			Assert.True(Persist.LoadDataFromPath(save + ".dat", s => { s.CopyTo(read); return true; }, true));
			byte[] bytes = read.ToArray();
			foreach (int at in new[] { 28, 40 }) // presentLastAwardedTime, presentForSeasonLastAwardedTime
				BitConverter.GetBytes(BitConverter.ToInt64(bytes, at) - later.Ticks).CopyTo(bytes, at);
			Assert.True(Persist.WriteAllBytes(save + ".dat", bytes, true));
			// Engine.Reset clears the data path, so it is pointed back at this test's folder.
			Engine.dataPath = dataFolder;
			StartGameScene();
		}

		[Fact]
		public void TheSixHourPresentIsGivenAtTheEndOfARunOnceItIsDue()
		{
			StartGameScene();
			// A new save: the first run's end gives the present.
			Assert.Equal(HUDManager.Screen.PresentCollect, RunToTheEnd());
			Assert.Contains(OpenGift("PresentCollectScreen"), new[] { 20, 25, 50, 75, 100 });
			Assert.Equal(1, GameData.GetPresentsCollected());

			// Back 5 h 50 min later: the next one is not due yet, the run ends on game over.
			ComeBackLater(new TimeSpan(5, 50, 0));
			// 6 h - 5 h 50 min = 10 min, less the seconds the runs took.
			Assert.InRange(GameData.TimeToNextPresent(), TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
			Assert.Equal(HUDManager.Screen.GameOver, RunToTheEnd());

			// Ten minutes on, six hours have passed: the end of the run gives it.
			ComeBackLater(TimeSpan.FromMinutes(10));
			Assert.Equal(HUDManager.Screen.PresentCollect, RunToTheEnd());
			OpenGift("PresentCollectScreen");
			Assert.Equal(2, GameData.GetPresentsCollected());
			Assert.True(GameData.TimeToNextPresent() > TimeSpan.FromHours(5.9));
			Assert.True(PointerInput.Click("HUD/PresentCollectScreen/ContinueButton"));
			Assert.Equal(HUDManager.Screen.GameOver, HUDManager.instance.GetCurrentScreen());
			NoExceptionsLogged();
		}

		[Fact]
		public void TheSeasonalPresentIsDailyAndGrowsWithTheStreak()
		{
			// The game's server runs a season with daily presents.
			string served = Path.Combine(dataFolder, "server");
			Directory.CreateDirectory(served);
			File.WriteAllText(Path.Combine(served, "config.json"), "{\"settingsUri\": \"settings.json\"}");
			File.WriteAllText(Path.Combine(served, "settings.json"), "{\"season-presents\": true, \"season-id\": 7}");
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, GameServer.Start(served));
			try
			{
				StartGameScene();
				// This sleeps 2 ms per step so the server's settings reply can arrive, up to 5000
				// steps.
				Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return SeasonsBase.usingPresents; }, 5000));

				// Day one: the daily gift comes first, the first of the streak.
				Assert.Equal(HUDManager.Screen.GiftCollect, RunToTheEnd());
				Assert.Equal(Translation.Get("gift.daily"), GameObject.Find("HUD/GiftCollectScreen/Title").GetComponent<Text>().text);
				// The first day gives 20 and the next day 25. After three days away the streak
				// restarts at 20.
				Assert.Equal(20, OpenGift("GiftCollectScreen"));
				Assert.Equal(1, GameData.GetPresentsForSeasonCollectedStreak());
				Assert.True(PointerInput.Click("HUD/GiftCollectScreen/ContinueButton"));
				Assert.True(PointerInput.Click("HUD/GameOverScreen/RestartButton"));

				// The same day: no second daily gift (the 6-hour present of a new save instead).
				Assert.Equal(HUDManager.Screen.PresentCollect, RunToTheEnd());
				Assert.False(GameData.EligibleForPresentForSeason());

				// The next day the streak goes on and the gift grows; days missed start it again.
				ComeBackLater(TimeSpan.FromDays(1));
				Assert.Equal(HUDManager.Screen.GiftCollect, RunToTheEnd());
				Assert.Equal(25, OpenGift("GiftCollectScreen"));
				Assert.Equal(2, GameData.GetPresentsForSeasonCollectedStreak());
				ComeBackLater(TimeSpan.FromDays(3));
				Assert.Equal(HUDManager.Screen.GiftCollect, RunToTheEnd());
				Assert.Equal(20, OpenGift("GiftCollectScreen"));
				Assert.Equal(3, GameData.GetPresentsForSeasonCollected());
				NoExceptionsLogged();
			}
			finally
			{
				// The server, its variable and the cached settings are cleared so later tests run
				// with no season.
				GameServer.Stop();
				Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
				CloudSettings.Refresh();
			}
		}

		[Fact]
		public void ReviveSpendsItsCoinsCountsDownAndGoesOnWithTheRun()
		{
			StartGameScene();
			GameData.SetPresentCollected(); // no present due: the run ends on the game-over screen
			GameData.AddMissionCoins(GameOverScreen.REVIVE_COST);
			GameData.ApplyNonConsumable(GameData.DISTANCE_DOUBLER_ID); // the player's runs count twice in the totals
			float totalBefore = GameData.GetTravelledDistanceTotal();
			// 40 frames of driving and a throw of at least 20 before the driver rests.
			Assert.Equal(HUDManager.Screen.GameOver, RunToTheEnd(40, 20f));
			float thrown = GameData.GetThrownDistanceTotal();
			Assert.True(thrown >= 20f);
			int coins = GameData.GetTotalCoinCount();
			float run = GameData.travelledDistance;
			float crashedAt = GameManager.instance.playerVehicle.rBody.position.z;

			Assert.True(PointerInput.Click("HUD/GameOverScreen/ReviveButton"));
			Assert.True(Engine.StepUntil(() => HUDManager.instance != null && HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.ReviveStart));
			Assert.Equal(coins - GameOverScreen.REVIVE_COST, GameData.GetTotalCoinCount());
			Engine.Steps(2);
			// Time stays stopped while the count runs from 3.
			Assert.Equal(0f, Time.timeScale);
			Assert.Equal("3", GameObject.Find("HUD/ReviveStartScreen/Count").GetComponent<Text>().text);

			// The count ends: the game screen, time runs again and the run goes on from its distance, at the
			// last respawn point of the same road before the crash.
			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.Game && GameManager.gameStarted, 1200));
			Assert.Equal(1f, Time.timeScale);
			Assert.Equal(run, GameData.travelledDistance);
			float respawn = Object.FindObjectsOfType<RespawnPoint>().Select(r => r.transform.position.z).Where(z => z <= crashedAt).Max();
			Assert.Equal(respawn, GameManager.instance.playerVehicle.rBody.position.z, 1);
			Assert.True(respawn > GameManager.instance.startPos.z);
			Assert.False(Cutscene.instance.frontendCamera.activeSelf);

			// The revived run ends: its distance counts once in the totals (twice for the doubler's owner), and the
			// throw before the revive is not counted again.
			Assert.Equal(HUDManager.Screen.GameOver, RunToTheEnd());
			// The run's distance, kept through the revive, is added to the totals only at this
			// end, doubled by the doubler.
			Assert.Equal(totalBefore + 2 * GameData.travelledDistance, GameData.GetTravelledDistanceTotal(), 1);
			// Only the second crash's throw is added, at most 10.
			Assert.InRange(GameData.GetThrownDistanceTotal() - thrown, 0f, 10f);
			NoExceptionsLogged();
		}

		[Fact]
		public void ACrashShowsTheCrashScreenTheEndOfTheRunGameOverAndTheCoinsFlyIn()
		{
			GameManager gm = StartGameScene();
			HUDManager hud = HUDManager.instance;
			gm.StartGameIntro();
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			Assert.Equal(HUDManager.Screen.Game, hud.GetCurrentScreen());

			Vehicle vehicle = gm.playerVehicle;
			for (int i = 0; i < 40; i++)
			{
				// Velocity and position are both set each step: 25 per second over 0.1 s matches
				// the 2.5 moved.
				vehicle.rBody.velocity = Vector3.forward * 25f;
				vehicle.rBody.position += Vector3.forward * 2.5f;
				Engine.Step(0.1f);
			}
			var road = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("Road").GetComponent<Collider>();
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road);
			Assert.Equal(HUDManager.Screen.Crashed, hud.GetCurrentScreen());

			// The thrown driver comes to rest: the run is over and the crash screen waits for the player.
			vehicle.myDriver.pelvis.velocity = Vector3.zero;
			Assert.True(Engine.StepUntil(() => GameManager.gameOver, 120, 0.1f));
			hud.transform.Find("CrashScreen/EndButton").GetComponent<Button>().onClick.Invoke();

			// A present is due on a new save: its screen opens, and opening it flies the coins in with the
			// HUD's coin blinger, which reports when the last one has landed on the counter.
			Assert.True(Engine.StepUntil(() => hud.GetCurrentScreen() == HUDManager.Screen.PresentCollect, 120, 0.1f));
			Transform present = hud.transform.Find("PresentCollectScreen");
			Text counter = hud.transform.Find("CommonScreen/CoinRoot/Coin/Text").GetComponent<Text>();
			int totalBefore = GameData.GetTotalCoinCount();
			int finished = 0;
			System.Action done = () => finished++;
			CoinBlinger.onFinishedBling += done;
			try
			{
				// The present draws its coins; a seed that draws 75 (50 flying coins carry them).
				int seed = 0;
				do Random.InitState(++seed); while (Random.Range(0, 5) != 3);
				// The search used up the seed's first draw, so the seed is set again for the
				// present to draw 3.
				Random.InitState(seed);
				present.Find("OpenButton").GetComponent<Button>().onClick.Invoke();
				int coins = int.Parse(present.Find("Amount").GetComponent<Text>().text.TrimStart('+'));
				Assert.Equal(totalBefore + coins, GameData.GetTotalCoinCount());
				Assert.True(CoinBlinger.instance.gameObject.activeSelf);
				Assert.Equal(50, CoinBlinger.instance.activeCoins);
				// One frame later the coins are still flying, so no finish has been reported yet.
				Engine.Step();
				Assert.Equal(0, finished);
				Assert.True(Engine.StepUntil(() => finished == 1, 300));
				Assert.Equal(0, CoinBlinger.instance.activeCoins);
				Assert.Equal(GameData.GetTotalCoinCount().ToString(), counter.text);
				Assert.Equal(75, coins);
			}
			finally
			{
				CoinBlinger.onFinishedBling -= done;
			}

			present.Find("ContinueButton").GetComponent<Button>().onClick.Invoke();
			Assert.Equal(HUDManager.Screen.GameOver, hud.GetCurrentScreen());
			// The game-over distance is the run's distance with no decimals.
			Assert.Equal(GameData.travelledDistance.ToString("F0"), hud.transform.Find("GameOverScreen/Distance").GetComponent<Text>().text);
			NoExceptionsLogged();
		}
	}
}
