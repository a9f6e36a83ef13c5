using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	public class MissionsTests : EngineTest
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

		// BrakesMissions' payouts, as "coins:250".
		readonly List<string> granted = new List<string>();
		readonly Action<int> coins, miles;

		public MissionsTests()
		{
			BrakesMissions.onAddMissionCoins += coins = qty => granted.Add("coins:" + qty);
			BrakesMissions.onAddMissionMiles += miles = qty => granted.Add("miles:" + qty);
		}

		public override void Dispose()
		{
			BrakesMissions.onAddMissionCoins -= coins;
			BrakesMissions.onAddMissionMiles -= miles;
			base.Dispose();
		}

		// A fresh process (MissionsSystem's statics reset), then the start: Global.Awake creates BrakesMissions.
		static void Start()
		{
			foreach (var field in typeof(MissionsSystem).GetFields(Any).Where(f => f.IsStatic && !f.IsInitOnly && !f.IsLiteral && f.FieldType != typeof(Semaphore)))
			{
				if (field.GetValue(null) is IList list)
					list.Clear();
				else if (field.GetValue(null) is IDictionary map)
					map.Clear();
				else
					field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
			}
			UnityEngine.Random.InitState(18);
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
			Assert.IsType<BrakesMissions>(MissionsSystem.instance);
			Assert.Single(UnityEngine.Object.FindObjectsOfType<MissionsSystem>());
		}

		void Restart()
		{
			var dat = Path.Combine(dataFolder, "user-missions.dat");
			var before = File.Exists(dat) ? File.GetLastWriteTimeUtc(dat) : DateTime.MinValue;
			MissionsSystem.Save();
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(5); return File.Exists(dat) && File.GetLastWriteTimeUtc(dat) > before && !File.Exists(Path.ChangeExtension(dat, ".tmp")); }, 1000));
			Engine.Reset();
			Start();
		}

		// A run, begun and ended as GameManager.StartGame and HUDManager.GoToEndScreen do: BrakesMissions hands on
		// GameData's session stats (distances ×1000) at its end; power-ups count as used.
		static void Run(Dictionary<string, int> stats = null)
		{
			GameData.ResetSessionStats();
			MissionsSystem.StartRound();
			foreach (var stat in stats ?? new Dictionary<string, int>())
			{
				float units = (stat.Value + 0.5f) / 1000f;
				switch (stat.Key)
				{
					case "distance_travelled": GameData.travelledDistance = units; break;
					case "distance_thrown": GameData.thrownDistance = units; break;
					case "height_thrown": GameData.thrownHeight = units; break;
					case "car_flips": GameData.carFlips = stat.Value; break;
					case "trees_hit": GameData.treesHit = stat.Value; break;
					case "coins_collected": GameData.coinsCollected = stat.Value; break;
					default:
						for (int i = 0; i < stat.Value; i++)
							BrakesMissions.UseAbility(Enum.Parse<Vehicle.Ability>(stat.Key.Replace("used_powerup_", ""), true));
						break;
				}
			}
			MissionsSystem.EndRound();
		}

		// What MissionScreen (left out, waits for WorldMap) does on opening: pay an owed reward, or hand out
		// missions to a new player and once a day has passed.
		static void OpenScreen()
		{
			bool refresh = !MissionsSystem.HasHadMissionsAssignedBefore() || MissionsSystem.GetTimeSinceAssignedMissionsLast().Days >= 1;
			if (MissionsSystem.RewardOwed())
				MissionsSystem.AwardOwedReward();
			else if (refresh && MissionsSystem.HasHadMissionsAssignedBefore())
				MissionsSystem.CancelAllMissions();
			if (refresh)
			{
				MissionsSystem.RefreshActiveMissions(true);
				MissionsSystem.SetOfferedReward("ver1.1");
			}
			MissionsSystem.Save();
		}

		// The missions listed, with their progress.
		static Dictionary<string, float> Missions()
		{
			var missions = new Dictionary<string, float>();
			MissionsSystem.CreateAchievementStubs(count => { }, (id, name, desc, ratio, rewards, qtys, icon) => missions[id] = ratio);
			return missions;
		}

		static int Rank()
		{
			int rank = -1;
			MissionsSystem.CreateRankStub((index, name, desc, progress, value, next) => rank = index);
			return rank;
		}

		// Each bundled mission's stat and value.
		static Dictionary<string, (string stat, int value)> Bundled()
		{
			var json = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(Path.Combine(Engine.resourcesPath, "Brakes", "missions.json.txt")));
			var achs = (List<object>)((Dictionary<string, object>)((List<object>)json["achSets"])[0])["achievements"];
			return achs.Cast<Dictionary<string, object>>().ToDictionary(a => (string)a["id"], a =>
			{
				var c = (Dictionary<string, object>)((List<object>)a["conditions"])[0];
				return ((string)c["stat"], (int)(long)c["value"]);
			});
		}

		static object User { get { return typeof(MissionsSystem).GetField("user_", Any).GetValue(null); } }
		static object Get(object o, string field) { return o.GetType().GetField(field, Any).GetValue(o); }
		static void Shift(object o, string field, TimeSpan by)
		{
			if ((DateTime)Get(o, field) != DateTime.MinValue)
				o.GetType().GetField(field, Any).SetValue(o, (DateTime)Get(o, field) - by);
		}

		// Moves the player's progress back in time, as if made that long ago.
		static void Backdate(TimeSpan by)
		{
			var user = User;
			Shift(user, "lastProcessed_", by);
			Shift(user, "lastAssignedMissions_", by);
			foreach (var set in ((IDictionary)Get(user, "achs_")).Values)
			{
				Shift(set, "missionsCompletedDate", by);
				foreach (var achs in new[] { "completedAchs_", "inProgressAchs_" })
					foreach (var ach in ((IDictionary)Get(set, achs)).Values)
						Shift(ach, "date_", by);
			}
			foreach (var stat in (Dictionary<string, MissionsSystem.UserStat>)Get(user, "stats_"))
				if (!stat.Key.EndsWith(MissionsSystem.UserStat.PER_ROUND_SUFFIX))
					stat.Value.roundDay_ -= by.Days;
		}

		static GameObject MissionButton()
		{
			var button = new GameObject("Missions");
			foreach (var name in new[] { "Counter", "Prize", "New" })
				new GameObject(name).transform.SetParent(button.transform, false);
			button.transform.Find("Counter").gameObject.AddComponent<Text>();
			button.AddComponent<MissionButton>();
			return button;
		}

		static string Badge(GameObject button)
		{
			var shown = new[] { "Counter", "Prize", "New" }.Where(n => button.transform.Find(n).gameObject.activeSelf).ToArray();
			return shown.Length == 0 ? "" : shown[0] == "Counter" ? button.GetComponentInChildren<Text>(true).text : shown.Single();
		}

		[Fact]
		public void ANewPlayerGetsMissionsThatRunsMoveAndACompletedSetPaysAndRanksUp()
		{
			Start();
			var button = MissionButton();
			Assert.Equal("New", Badge(button));

			OpenScreen();
			var conditions = Bundled();
			var missions = Missions();
			Assert.Equal(3, missions.Count);
			Assert.All(missions.Values, ratio => Assert.Equal(0f, ratio));
			Assert.Equal("3", Badge(button));
			Assert.InRange(MissionsSystem.GetTimeTillAssignedMissionsRefresh().TotalHours, 23.9, 24);

			// A run doing half of what each asks ("rounds" counts the run itself).
			var half = new Dictionary<string, int>();
			var full = new Dictionary<string, int>();
			foreach (var id in missions.Keys.Where(id => conditions[id].stat != "rounds"))
			{
				var stat = conditions[id].stat.Replace(MissionsSystem.UserStat.PER_ROUND_SUFFIX, "");
				half[stat] = half.GetValueOrDefault(stat) + conditions[id].value / 2;
				full[stat] = full.GetValueOrDefault(stat) + conditions[id].value;
			}
			Run(half);
			foreach (var pair in Missions())
			{
				var (stat, value) = conditions[pair.Key];
				float done = stat == "rounds" ? 1 : half.GetValueOrDefault(stat.Replace(MissionsSystem.UserStat.PER_ROUND_SUFFIX, ""));
				// A one-run mission shows no progress until done.
				Assert.Equal(done >= value ? 1f : stat.EndsWith("_per_round") ? 0f : done / value, pair.Value, 3);
			}

			// Runs that finish them: the set is done, its reward owed.
			Run(full);
			for (int runs = 0; runs < 5 && Missions().Values.Any(r => r < 1f); runs++)
				Run();
			Assert.All(Missions().Values, ratio => Assert.Equal(1f, ratio));
			Assert.Equal(0, MissionsSystem.GetAssignedMissionsRemaining());
			Assert.True(MissionsSystem.RewardOwed());
			Assert.Equal("Prize", Badge(button));

			// Back in the menu the three completions raise the rank, which pays.
			Assert.Equal(0, Rank());
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(10); return Rank() == 1; }, 800));
			Assert.Equal(new[] { "coins:250" }, granted);
			// The payout is saved at once: the save file read back holds the coins.
			Engine.Step();
			int coins = GameData.GetTotalCoinCount();
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(10); return GameData.Load() && GameData.GetTotalCoinCount() == coins; }, 100));

			// The screen, shown in the menu's place, pays the set's reward.
			button.SetActive(false);
			OpenScreen();
			button.SetActive(true);
			Assert.Equal(new[] { "coins:250", "coins:100", "miles:50" }, granted);
			Assert.False(MissionsSystem.RewardOwed());
			Assert.Equal("", Badge(button));
			NoExceptionsLogged();
		}

		[Fact]
		public void ProgressSurvivesARestartAndANewDayBringsNewMissions()
		{
			Start();
			OpenScreen();
			var conditions = Bundled();
			var half = Missions().Keys.Select(id => conditions[id]).Where(c => c.stat != "rounds")
				.GroupBy(c => c.stat.Replace(MissionsSystem.UserStat.PER_ROUND_SUFFIX, "")).ToDictionary(g => g.Key, g => (g.Max(c => c.value) + 1) / 2);
			Run(half);
			var before = Missions();
			Assert.Contains(before.Values, ratio => ratio > 0f);

			Restart();
			Assert.Equal(before, Missions());
			Assert.True(File.Exists(Path.Combine(dataFolder, "user-missions.dat")));

			// Saved a day ago: old missions are dropped, the screen hands out new ones.
			Backdate(TimeSpan.FromHours(25));
			Restart();
			Assert.All(Missions().Values, ratio => Assert.Equal(1f, ratio));
			Assert.Equal("New", Badge(MissionButton()));
			OpenScreen();
			var after = Missions();
			Assert.Equal(3, after.Count);
			Assert.Empty(after.Keys.Intersect(before.Keys));
			Assert.All(after.Values, ratio => Assert.Equal(0f, ratio));
			NoExceptionsLogged();
		}

		[Theory]
		[InlineData("2027-01-01T00:00:00Z", "'minimum-version': '0.9', 'maximum-version': '2.0',", true)]
		[InlineData("2027-01-01T00:00:00Z", "'minimum-version': '1.1',", false)]
		[InlineData("2027-01-01T00:00:00Z", "'maximum-version': '0.9',", false)]
		[InlineData("2020-01-01T00:00:00Z", "", false)]
		public void AServerConfigReplacesTheBundledOneWhenNewerAndTheAppVersionFits(string updated, string versions, bool replaces)
		{
			var served = Path.Combine(dataFolder, "served");
			Directory.CreateDirectory(served);
			File.WriteAllText(Path.Combine(served, "config.json"), "{\"missionsConfigUri\": \"missions/remote.json\"}");
			Directory.CreateDirectory(Path.Combine(served, "missions"));
			File.WriteAllText(Path.Combine(served, "missions", "remote.json"), ("{'updated': '" + updated + "', " + versions +
				"'stats': ['rounds'], 'rewardSets': [{'id': 'ver1.1', 'rewards': [{'rewardId': 'coins', 'qty': 5}]}], 'achSets': [{'id': 'daily', 'number-active': 2, 'achievements': [" +
				"{'id': 'remote_a', 'conditions': [{'stat': 'rounds', 'comparison': 'GreaterEqual', 'value': 2}]}," +
				"{'id': 'remote_b', 'conditions': [{'stat': 'rounds', 'comparison': 'GreaterEqual', 'value': 3}]}]}]}").Replace('\'', '"'));
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, new Uri(served).AbsoluteUri);
			Start();
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			int changed = 0;
			MissionsSystem.onChangedMissionsConfig += () => changed++;
			var patching = typeof(MissionsSystem).GetField("patching", Any);
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return !(bool)patching.GetValue(null); }, 5000));
			Engine.Steps(3);

			OpenScreen();
			Assert.Equal(replaces ? 1 : 0, changed);
			if (replaces)
				Assert.Equal(new[] { "remote_a", "remote_b" }, Missions().Keys.OrderBy(k => k));
			else
				Assert.Subset(new HashSet<string>(Bundled().Keys), new HashSet<string>(Missions().Keys));
			NoExceptionsLogged();
		}

		// ---- Rules, on a config of the test's own ----

		// The shipped resources with the test's missions config, before the start.
		void UseRulesConfig()
		{
			var resources = Path.Combine(dataFolder, "resources");
			foreach (var file in Directory.GetFiles(Engine.resourcesPath, "*", SearchOption.AllDirectories))
			{
				var copy = Path.Combine(resources, Path.GetRelativePath(Engine.resourcesPath, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			Func<string, string, string, int, string> ach = (id, stat, comparison, value) =>
				$"{{'id': '{id}', 'title': '{id}', 'desc': '', 'conditions': [{{'stat': '{stat}', 'comparison': '{comparison}', 'value': {value}}}]}}";
			File.WriteAllText(Path.Combine(resources, "Brakes", "missions.json.txt"), ("{'stats': ['rounds', 'trees_hit'], 'achSets': [" +
				"{'id': 'rules', 'achievements': [" + ach("not_one_run", "rounds", "NotEqual", 1) + "," + ach("streak", "rounds_day_streak", "GreaterEqual", 5) + "," + ach("trees", "trees_hit", "GreaterEqual", 4) + "]}," +
				"{'id': 'first', 'number-active': 1, 'achievements': [" + ach("first_a", "rounds", "GreaterEqual", 100) + "," + ach("first_b", "rounds", "GreaterEqual", 100) + "]}," +
				"{'id': 'second', 'number-active': 1, 'achievements': [" + ach("second_a", "rounds", "GreaterEqual", 1) + "," + ach("second_b", "rounds", "GreaterEqual", 1) + "]}]}").Replace('\'', '"'));
			Engine.resourcesPath = resources;
			Start();
		}

		[Fact]
		public void ANotEqualMissionShowsProgressOnlyOnceItHolds()
		{
			UseRulesConfig();
			Run();
			Assert.Equal(0f, Missions()["not_one_run"]);
			Run();
			Assert.Equal(1f, Missions()["not_one_run"]);
		}

		[Fact]
		public void ADayStreakGrowsDayByDayAndStartsAgainAfterAGap()
		{
			UseRulesConfig();
			Run();
			Assert.Equal(0.2f, Missions()["streak"], 3);
			Backdate(TimeSpan.FromDays(1));
			Run();
			Assert.Equal(0.4f, Missions()["streak"], 3);
			Backdate(TimeSpan.FromDays(3));
			Run();
			Assert.Equal(0.2f, Missions()["streak"], 3);
			Backdate(TimeSpan.FromDays(1));
			Run();
			Run();
			Assert.Equal(0.4f, Missions()["streak"], 3);
		}

		[Fact]
		public void RefreshingMissionsReachesEverySet()
		{
			UseRulesConfig();
			int refreshed = 0;
			MissionsSystem.onMissionsRefreshed += () => refreshed++;
			MissionsSystem.RefreshActiveMissions(true);
			var first = Missions().Keys.Single(k => k.StartsWith("first_"));
			var second = Missions().Keys.Single(k => k.StartsWith("second_"));
			Run();
			Assert.Equal(1f, Missions()[second]);

			// The first set is full; the second replaces its completed one.
			MissionsSystem.RefreshActiveMissions(true);
			Assert.Equal(2, refreshed);
			Assert.Equal(2, MissionsSystem.GetAssignedMissionsRemaining());
			Assert.Equal(new[] { first, second == "second_a" ? "second_b" : "second_a" }, Missions().Keys.Where(k => k.StartsWith("first_") || k.StartsWith("second_")).OrderBy(k => k));
		}

		[Fact]
		public void StatsAddedOutsideARunAreAppliedAfterAFewSecondsInAnyTimeZone()
		{
			UseRulesConfig();
			var lastProcessed = User.GetType().GetField("lastProcessed_", Any);
			var zone = Environment.GetEnvironmentVariable("TZ");
			try
			{
				// Ten minutes since last processed.
				BrakesMissions.AddStat("trees_hit");
				lastProcessed.SetValue(User, DateTime.UtcNow.AddMinutes(-10));
				Engine.Steps(2);
				Assert.Equal(0.25f, Missions()["trees"], 3);

				// Ten seconds, on a phone in New York.
				Environment.SetEnvironmentVariable("TZ", "America/New_York");
				TimeZoneInfo.ClearCachedData();
				BrakesMissions.AddStat("trees_hit");
				lastProcessed.SetValue(User, DateTime.UtcNow.AddSeconds(-10));
				Engine.Steps(2);
				Assert.Equal(0.5f, Missions()["trees"], 3);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}
	}
}
