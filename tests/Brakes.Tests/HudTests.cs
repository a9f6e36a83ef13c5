using System.Collections.Generic;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// Issue 6 pieces that run now: leaderboards, the special prize, the game screen's pickup text, game over.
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
			Assert.Equal("1235", distance.text);
		}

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
			var reported = new List<bool>();
			System.Action<bool> report = reported.Add;
			SpecialPrize.onSetEligibility += report;
			try
			{
				GameObject box;
				Prize(1f, out box).gameObject.SetActive(true);
				Assert.True(box.activeSelf);
				Prize(0f, out box).gameObject.SetActive(true);
				Assert.False(box.activeSelf);
				Assert.Equal(new[] { true, false }, reported);

				// A replay answers: its answer stands and nothing is reported again.
				int answer = 1;
				System.Func<int> replay = () => answer;
				SpecialPrize.onGetEligibility += replay;
				try
				{
					Prize(0f, out box).gameObject.SetActive(true);
					Assert.True(box.activeSelf);
					answer = 0;
					Prize(1f, out box).gameObject.SetActive(true);
					Assert.False(box.activeSelf);
					Assert.Equal(2, reported.Count);
				}
				finally
				{
					SpecialPrize.onGetEligibility -= replay;
				}

				// Only the player collects an eligible prize; the gift screen hands it over.
				SpecialPrize prize = Prize(1f, out box);
				prize.gameObject.SetActive(true);
				var traffic = new GameObject("Car").AddComponent<BoxCollider>();
				var player = new GameObject("Vehicle") { tag = "Player" }.AddComponent<BoxCollider>();
				prize.SendMessage("OnTriggerEnter", traffic);
				Assert.False(SpecialPrize.GetCollectedPrize());
				prize.SendMessage("OnTriggerEnter", player);
				Assert.True(SpecialPrize.GetCollectedPrize());
				Assert.False(box.activeSelf);
				SpecialPrize.PrizeGiven();
				Assert.False(SpecialPrize.GetCollectedPrize());
			}
			finally
			{
				SpecialPrize.onSetEligibility -= report;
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
			var prop = new GameObject("Prop");
			var source = prop.AddComponent<AudioSource>();
			source.volume = 0.8f;
			prop.SetActive(false);
			prop.AddComponent<PropAudioSource>();
			prop.SetActive(true);

			var screen = new GameObject("GameOverScreen");
			screen.SetActive(false);
			screen.AddComponent<GameOverScreen>();
			int displayed = 0;
			System.Action onDisplayed = () => displayed++;
			GameOverScreen.onDisplayed += onDisplayed;
			try
			{
				Engine.Steps(10);
				Assert.Equal(0.8f, source.volume);
				screen.SetActive(true);
				Assert.Equal(1, displayed);
				Engine.Steps(15);
				Assert.InRange(source.volume, 0.1f, 0.7f);
				Engine.Steps(30);
				Assert.Equal(0f, source.volume);
			}
			finally
			{
				GameOverScreen.onDisplayed -= onDisplayed;
			}
		}
	}
}
