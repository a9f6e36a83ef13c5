/*
 * Drives the missions system through the engine harness, both on the bundled missions config and
 * on small configs each test writes itself. Start clears MissionsSystem's static state by
 * reflection and loads the game from scene 0, so every test begins as a fresh process; Restart
 * saves, waits for the save file, resets the engine and starts again. Runs come either from Run,
 * which feeds session stats straight into StartRound and EndRound, or from PlayARun, which plays
 * one through the HUD. Progress is read back through the system's stub callbacks, the Missions
 * screen's widgets, and private fields reached by reflection (User, Get, Shift, Backdate).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	public class MissionsTests : EngineTest
	{
		/// <summary>
		/// Reflection flags used for every private field lookup below, so static and instance,
		/// public and non-public fields are all found.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

		// BrakesMissions' payouts, as "coins:250".
		readonly List<string> granted = new List<string>();
		/// <summary>
		/// The handlers are kept in fields because removing a lambda from an event needs the same
		/// delegate instance that was added.
		/// </summary>
		readonly Action<int> coins, miles;

		public MissionsTests()
		{
			// Assigns the handler and subscribes it in one step; the handler records each payout
			// in granted, in order, for the assertions.
			BrakesMissions.onAddMissionCoins += coins = qty => granted.Add("coins:" + qty);
			BrakesMissions.onAddMissionMiles += miles = qty => granted.Add("miles:" + qty);
		}

		public override void Dispose()
		{
			// The events are static and outlive this test instance, so they are unsubscribed
			// before the engine is disposed.
			BrakesMissions.onAddMissionCoins -= coins;
			BrakesMissions.onAddMissionMiles -= miles;
			base.Dispose();
		}

		// A fresh process (MissionsSystem's statics reset), then the start: Global.Awake creates BrakesMissions.
		static void Start()
		{
			// Readonly fields, constants and Semaphore fields are left alone. Lists and
			// dictionaries are emptied in place, value types go back to their default, and other
			// references go to null.
			foreach (var field in typeof(MissionsSystem).GetFields(Any).Where(f => f.IsStatic && !f.IsInitOnly && !f.IsLiteral && f.FieldType != typeof(Semaphore)))
			{
				if (field.GetValue(null) is IList list)
					list.Clear();
				else if (field.GetValue(null) is IDictionary map)
					map.Clear();
				else
					field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
			}
			// Drops handlers left on static events by objects of an earlier start, such as the one
			// before a Restart.
			ForgetHandlersOfDestroyedObjects();
			UnityEngine.Random.InitState(18);
			SceneManager.LoadScene(0);
			// Loading scene 0 passes on to scene 1; only then is the missions singleton checked.
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
			Assert.IsType<BrakesMissions>(MissionsSystem.instance);
			// Exactly one MissionsSystem must exist, so a second start adds none.
			Assert.Single(UnityEngine.Object.FindObjectsOfType<MissionsSystem>());
		}

		void Restart()
		{
			var dat = Path.Combine(dataFolder, "user-missions.dat");
			// The write time from before the save, or MinValue when there is no file yet, so the
			// wait below only passes once a new save has landed.
			var before = File.Exists(dat) ? File.GetLastWriteTimeUtc(dat) : DateTime.MinValue;
			MissionsSystem.Save();
			// The save runs in the background: the wait needs the file newer than before and no
			// .tmp file beside it.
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
				// The extra half keeps float rounding from losing a unit. For example, 250 becomes
				// 0.2505, which the ×1000 and truncation in PlayARun's stats turn back into 250,
				// not 249.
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
						// Any other key is taken as "used_powerup_" plus an ability name, parsed
						// ignoring case, and that ability is used Value times.
						for (int i = 0; i < stat.Value; i++)
							BrakesMissions.UseAbility(Enum.Parse<Vehicle.Ability>(stat.Key.Replace("used_powerup_", ""), true));
						break;
				}
			}
			MissionsSystem.EndRound();
		}

		/// <summary>
		/// Path of the Missions screen under the HUD; every screen lookup below builds on it.
		/// </summary>
		const string Screen = "HUD/Missions";

		// The start screen's Missions button opens the screen (Random seeded: the missions handed out are known).
		static void OpenScreen(int seed)
		{
			// Waits until the game scene is back on the start screen with the player's vehicle,
			// because the Missions button is only clicked from there.
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.Start));
			// Seeding just before the click fixes which missions the screen hands out.
			UnityEngine.Random.InitState(seed);
			Assert.True(PointerInput.Click("HUD/StartScreen/Missions"));
			// One frame so the screen's contents exist before they are read.
			Engine.Step();
		}

		static void LeaveScreen()
		{
			Assert.True(PointerInput.Click(Screen + "/Back"));
			Engine.Step();
			Assert.Equal(HUDManager.Screen.Start, HUDManager.instance.GetCurrentScreen());
		}

		// Opened and left: missions handed out to a new player and once a day has passed.
		static void OpenAndLeaveScreen()
		{
			OpenScreen(18);
			LeaveScreen();
		}

		static string Text(string path) { return GameObject.Find(path).GetComponent<Text>().text; }

		// The missions the screen lists, with the percentage each shows.
		static Dictionary<string, int> Listed()
		{
			// Each MissionStub's id, keyed to the number its "NN%" text shows.
			return GameObject.Find(Screen + "/Scrollview/Viewport/Content").GetComponentsInChildren<MissionStub>()
				.ToDictionary(m => m.id_, m => int.Parse(m.transform.Find("Progress/Text").GetComponent<Text>().text.TrimEnd('%')));
		}

		// A run as the player plays it (RunTests): Play, drive, head first into the road, the driver thrown
		// on and up; from the crash to the game-over screen and back to the menu. The run's stats, as handed on.
		static Dictionary<string, int> PlayARun(float drive, float thrown, float high)
		{
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			var vehicle = GameManager.instance.playerVehicle;
			// Each 0.1 s step moves the car 2.5 units at 25 units/s, so drive 250 takes 100 steps.
			for (float done = 0f; done < drive; done += 2.5f)
			{
				vehicle.rBody.velocity = Vector3.forward * 25f;
				vehicle.rBody.position += Vector3.forward * 2.5f;
				Engine.Step(0.1f);
			}
			var road = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("Road").gameObject;
			// Crashing into the road's own collider ends the drive.
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", road.GetComponent<Collider>());
			var pelvis = vehicle.myDriver.pelvis;
			Vector3 from = pelvis.position;
			// Over ten steps the pelvis moves thrown units forward while its height follows a sine
			// arc that peaks at high on step 5 and is back at the start height on step 10.
			for (int i = 1; i <= 10; i++)
			{
				pelvis.velocity = new Vector3(0f, high, thrown);
				pelvis.position = from + new Vector3(0f, high * Mathf.Sin(i * Mathf.PI / 10f), thrown * i / 10f);
				Engine.Step(0.1f);
			}
			// Stopping the pelvis lets the driver come to rest, which brings up the crash screen.
			pelvis.velocity = Vector3.zero;
			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.Crashed, 120, 0.1f));
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.GameOver || HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.PresentCollect, 120, 0.1f));
			// A new save has a present due at the end of its first run; it is opened, given 300
			// frames, and continued past, so every path ends on game over.
			if (HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.PresentCollect)
			{
				Assert.True(PointerInput.Click("HUD/PresentCollectScreen/OpenButton"));
				Engine.Steps(300);
				Assert.True(PointerInput.Click("HUD/PresentCollectScreen/ContinueButton"));
			}
			Assert.Equal(HUDManager.Screen.GameOver, HUDManager.instance.GetCurrentScreen());
			// The stats are read on the game-over screen, before the menu starts a new session, in
			// the ×1000 units Run uses.
			var stats = new Dictionary<string, int> { ["distance_travelled"] = (int)(GameData.travelledDistance * 1000f), ["distance_thrown"] = (int)(GameData.thrownDistance * 1000f), ["height_thrown"] = (int)(GameData.thrownHeight * 1000f) };
			Assert.True(PointerInput.Click("HUD/GameOverScreen/MenuButton"));
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.Start));
			Engine.Step();
			return stats;
		}

		// The reward dialogs the screen shows, each okayed; their texts.
		static List<string> OkayRewards()
		{
			var texts = new List<string>();
			// Up to five frames; within each, the inner loop okays popups until none is left, so
			// rewards that appear over later frames are caught too.
			for (int frames = 0; frames < 5; frames++, Engine.Step())
				while (GameObject.Find(Screen + "/MissionRewardPopup") != null)
				{
					texts.Add(Text(Screen + "/MissionRewardPopup/Dialog/Content/Text"));
					Assert.True(PointerInput.Click(Screen + "/MissionRewardPopup/Dialog/Options/Button0"));
				}
			return texts;
		}

		// The missions listed, with their progress.
		static Dictionary<string, float> Missions()
		{
			var missions = new Dictionary<string, float>();
			// The count callback is ignored; each stub's id is mapped to its progress ratio, from
			// 0 to 1.
			MissionsSystem.CreateAchievementStubs(count => { }, (id, name, desc, ratio, rewards, qtys, icon) => missions[id] = ratio);
			return missions;
		}

		static int Rank()
		{
			int rank = -1;
			// The stub's index is taken as the rank; -1 if the callback never runs.
			MissionsSystem.CreateRankStub((index, name, desc, progress, value, next) => rank = index);
			return rank;
		}

		// Each bundled mission's stat and value.
		static Dictionary<string, (string stat, int value)> Bundled()
		{
			// Reads only the first achievement set of the shipped config and the first condition
			// of each achievement.
			var json = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(Path.Combine(Engine.resourcesPath, "Brakes", "missions.json.txt")));
			var achs = (List<object>)((Dictionary<string, object>)((List<object>)json["achSets"])[0])["achievements"];
			return achs.Cast<Dictionary<string, object>>().ToDictionary(a => (string)a["id"], a =>
			{
				var c = (Dictionary<string, object>)((List<object>)a["conditions"])[0];
				// MiniJSON gives numbers as long, so the value is unboxed as long before the cast
				// to int.
				return ((string)c["stat"], (int)(long)c["value"]);
			});
		}

		/// <summary>
		/// The private static user_ object of MissionsSystem, read fresh on every access, so it
		/// reflects the state after a Restart.
		/// </summary>
		static object User { get { return typeof(MissionsSystem).GetField("user_", Any).GetValue(null); } }
		static object Get(object o, string field) { return o.GetType().GetField(field, Any).GetValue(o); }
		static void Shift(object o, string field, TimeSpan by)
		{
			// Unset dates stay MinValue; subtracting from MinValue would throw
			// ArgumentOutOfRangeException.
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
			// Per-round stats are skipped; the others have their day counter moved back by whole
			// days, so 25 hours moves it by 1.
			foreach (var stat in (Dictionary<string, MissionsSystem.UserStat>)Get(user, "stats_"))
				if (!stat.Key.EndsWith(MissionsSystem.UserStat.PER_ROUND_SUFFIX))
					stat.Value.roundDay_ -= by.Days;
		}

		// What the start screen's Missions button shows: the count of missions left, "Prize", "New" or nothing.
		static string Badge()
		{
			var button = GameObject.Find("HUD/StartScreen/Missions").transform;
			var shown = new[] { "Counter", "Prize", "New" }.Where(n => button.Find(n).gameObject.activeSelf).ToArray();
			// Counter wins when it is active and its text is read even from an inactive child.
			// Otherwise the one shown of Prize and New is returned, and Single throws if both are
			// shown.
			return shown.Length == 0 ? "" : shown[0] == "Counter" ? button.Find("Counter").GetComponentInChildren<Text>(true).text : shown.Single();
		}

		// Random's seed for which the screen hands a new player missions of distance, throw and height.
		const int RunMissions = 245;

		[Fact]
		public void ANewPlayersMissionsAreMovedByRunsAndTheSetsRewardIsPaidOnLeavingTheScreen()
		{
			Start();
			Assert.Equal("New", Badge());
			OpenScreen(RunMissions);
			var conditions = Bundled();
			var listed = Listed();
			// The three missions handed out cover one stat each, compared in sorted order.
			Assert.Equal(new[] { "distance_thrown", "distance_travelled", "height_thrown" }, listed.Keys.Select(id => conditions[id].stat).OrderBy(s => s));
			Assert.All(listed.Values, percent => Assert.Equal(0, percent));
			Assert.Equal("0/3", Text(Screen + "/Header/Info/Progress/Text"));
			Assert.Equal("100 coins", Text(Screen + "/Header/Rewards/Coins/Text"));
			Assert.Equal("50 miles", Text(Screen + "/Header/Rewards/Miles/Text"));
			Assert.StartsWith("23:59:", Text(Screen + "/Header/Info/Timer/Time"));
			LeaveScreen();
			Assert.Equal("3", Badge());

			// A run does part of each.
			var done = PlayARun(250f, 20f, 5f);
			OpenScreen(RunMissions);
			foreach (var pair in Listed())
				Assert.Equal(done[conditions[pair.Key].stat] * 100 / conditions[pair.Key].value, pair.Value, 1f);
			Assert.InRange(Listed().Values.Min(), 1, 99);
			LeaveScreen();

			// One more finishes the set: its reward is owed, and the three completions raise the rank, which pays.
			PlayARun(300f, 100f, 50f);
			Assert.Equal("Prize", Badge());
			// The rank is applied a little later, not at once, so frames are stepped with short
			// sleeps until it reads 1; its 250 coins are then the only payout so far.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(10); return Rank() == 1; }, 800));
			Assert.Equal(new[] { "coins:250" }, granted);
			int coins = GameData.GetTotalCoinCount();
			float miles = GameData.GetTravelledDistanceTotal();

			// The screen asks to claim it; claimed, each reward is shown and okayed.
			OpenScreen(RunMissions);
			Assert.True(GameObject.Find(Screen + "/MissionsCompleteDialog") != null);
			Assert.True(PointerInput.Click(Screen + "/MissionsCompleteDialog/Dialog/Options/Claim"));
			Assert.Equal(new[] { "100 coins", "50 miles" }, OkayRewards());
			Assert.Equal(coins + 100, GameData.GetTotalCoinCount());
			Assert.Equal("3/3", Text(Screen + "/Header/Info/Progress/Text"));
			Assert.Equal(100, Listed().Values.Min());
			Assert.Equal("New missions in", Text(Screen + "/Header/Info/Timer/Title"));

			// Leaving: the coins fly in, then the world map counts the miles up.
			LeaveScreen();
			Assert.Equal("", Badge());
			// The coin reward is counted in by the coin blinger first; the world map opens only
			// after that.
			Engine.Steps(30);
			Assert.Equal(100, CoinBlinger.instance.currentReward);
			Assert.True(Engine.StepUntil(() => GameObject.Find("GameManager/WorldMap/Map") != null, 300));
			var distance = GameObject.Find("GameManager/WorldMap/Map/Distance").GetComponent<Text>();
			// While it counts up, the map's distance lies between 0 and the total from before the
			// reward.
			Assert.InRange(int.Parse(distance.text), 0, Mathf.FloorToInt(miles));
			Engine.Steps(120);
			Assert.Equal(Mathf.FloorToInt(miles + 50).ToString(), distance.text);
			int coinsAfter = GameData.GetTotalCoinCount();

			// A restart keeps the rank and the set done and paid.
			Restart();
			Assert.Equal(1, Rank());
			Assert.Equal(coinsAfter, GameData.GetTotalCoinCount());
			OpenScreen(RunMissions);
			// The same missions are assigned after the restart, not new ones.
			Assert.Equal(listed.Keys.OrderBy(k => k), Listed().Keys.OrderBy(k => k));
			Assert.Equal("3/3", Text(Screen + "/Header/Info/Progress/Text"));
			Assert.Null(GameObject.Find(Screen + "/MissionsCompleteDialog"));
			Assert.Equal(new[] { "coins:250", "coins:100", "miles:50" }, granted);
			NoExceptionsLogged();
		}

		[Fact]
		public void MissionMilesThatReachALocationUnlockItsVehicleAndCostume()
		{
			Start();
			var map = ThemeMapDatabase.instance;
			var desert = map.content[1];
			// The first vehicle and costume tied to location 1 are the items expected to unlock on
			// reaching it.
			int vehicle = VehicleInfoSet.instance.GetThemeLocationVehicles(1)[0].index;
			int costume = CostumeInfoSet.instance.GetThemeLocationCostumes(1)[0].index;
			OpenScreen(RunMissions);
			LeaveScreen();

			// A long run that ends short of the desert completes the missions.
			PlayARun(850f, 100f, 50f);
			float travelled = GameData.GetTravelledDistanceTotal();
			// The run ends within 50 units of the desert, so the missions' 50 miles are enough to
			// cross into it.
			Assert.InRange(travelled, desert.unlockDistance - 50f, desert.unlockDistance - 1f);
			Assert.False(GameData.GetVehicleUnlocked(vehicle) || GameData.GetCostumeUnlocked(costume));
			Assert.Equal(0, map.GetIndexOfLastUnlockedTheme());

			// Their 50 miles, paid on leaving the screen, take the map there.
			OpenScreen(RunMissions);
			Assert.True(PointerInput.Click(Screen + "/MissionsCompleteDialog/Dialog/Options/Claim"));
			OkayRewards();
			// Coins other than the missions' own.
			Func<int> earned = () => GameData.GetTotalCoinCount() - granted.Where(g => g.StartsWith("coins:")).Sum(g => int.Parse(g.Substring(6)));
			int coins = earned();
			LeaveScreen();
			Assert.True(Engine.StepUntil(() => GameObject.Find("GameManager/WorldMap/Map") != null, 300));
			// The map opens on the newly reached location 1.
			Assert.Equal(1, WorldMap.instance.themeOnOpen);
			Assert.Equal(Translation.Get(desert.theme.themeUIname), Text("GameManager/WorldMap/Map/Location"));
			Engine.Steps(120);
			Assert.Equal(Mathf.FloorToInt(travelled + 50f).ToString(), Text("GameManager/WorldMap/Map/Distance"));
			Assert.Contains(ThemeInfoSet.instance.data.ToList().IndexOf(desert.theme), map.GetUnlockedThemes());
			Assert.True(GameData.GetVehicleUnlocked(vehicle) && GameData.GetCostumeUnlocked(costume));
			// The milestone passed on the way (500) was paid at the run's end, not again; all is saved.
			Assert.Equal(coins, earned());
			Assert.False(map.ThemeUnlockReady() || MapMilestoneInfoSet.instance.MileStoneUnlockReady());
			SavedWith(() => GameData.GetVehicleUnlocked(vehicle) && GameData.GetCostumeUnlocked(costume));
			NoExceptionsLogged();
		}

		[Fact]
		public void ProgressSurvivesARestartAndANewDayBringsNewMissions()
		{
			Start();
			OpenAndLeaveScreen();
			var conditions = Bundled();
			// For each stat of the assigned missions (per-round variants merged with their base
			// stat, "rounds" left out), half of the largest target rounded up. For example, a
			// target of 5 gives 3.
			var half = Missions().Keys.Select(id => conditions[id]).Where(c => c.stat != "rounds")
				.GroupBy(c => c.stat.Replace(MissionsSystem.UserStat.PER_ROUND_SUFFIX, "")).ToDictionary(g => g.Key, g => (g.Max(c => c.value) + 1) / 2);
			Run(half);
			var before = Missions();
			Assert.Contains(before.Values, ratio => ratio > 0f);

			Restart();
			// Progress read after the restart must equal the progress before it, mission by
			// mission.
			Assert.Equal(before, Missions());
			Assert.True(File.Exists(Path.Combine(dataFolder, "user-missions.dat")));

			// Saved a day ago: old missions are dropped, the screen hands out new ones.
			Backdate(TimeSpan.FromHours(25));
			Restart();
			// The old missions now read as done (ratio 1) until the screen replaces them.
			Assert.All(Missions().Values, ratio => Assert.Equal(1f, ratio));
			Assert.Equal("New", Badge());
			OpenAndLeaveScreen();
			var after = Missions();
			Assert.Equal(3, after.Count);
			// None of the three new missions repeats an old one.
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
			// The JSON is written with single quotes for readability and turned into valid
			// double-quoted JSON at the end.
			File.WriteAllText(Path.Combine(served, "missions", "remote.json"), ("{'updated': '" + updated + "', " + versions +
				"'stats': ['rounds'], 'ranks': [{'id': 'rookie', 'stat': 'rounds', 'value': 0, 'multiplier': 2}], 'rewardSets': [{'id': 'ver1.1', 'rewards': [{'rewardId': 'coins', 'qty': 5}]}], 'achSets': [{'id': 'daily', 'number-active': 2, 'achievements': [" +
				"{'id': 'remote_a', 'reward': {'rewardId': 'coins', 'qty': 5}, 'conditions': [{'stat': 'rounds', 'comparison': 'GreaterEqual', 'value': 2}]}," +
				"{'id': 'remote_b', 'conditions': [{'stat': 'rounds', 'comparison': 'GreaterEqual', 'value': 3}]}]}]}").Replace('\'', '"'));
			// The served folder is given as a file URI; it is cleared right after Start so only
			// this start fetches from it.
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, new Uri(served).AbsoluteUri);
			Start();
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			int changed = 0;
			MissionsSystem.onChangedMissionsConfig += () => changed++;
			var patching = typeof(MissionsSystem).GetField("patching", Any);
			// Waits for the fetch and patch to finish, sleeping a little between frames for the
			// background work.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return !(bool)patching.GetValue(null); }, 5000));
			Engine.Steps(3);

			OpenAndLeaveScreen();
			// onChangedMissionsConfig fires once when the served config is taken, and never
			// otherwise.
			Assert.Equal(replaces ? 1 : 0, changed);
			if (replaces)
			{
				Assert.Equal(new[] { "remote_a", "remote_b" }, Missions().Keys.OrderBy(k => k));
				// Its single reward, one for each of its own ranks.
				int[] paid = null;
				MissionsSystem.CreateAchievementStubs(count => { }, (id, name, desc, ratio, rewards, qtys, icon) => paid = id == "remote_a" ? qtys : paid);
				// The reward's qty of 5 times the rookie rank's multiplier of 2 gives 10.
				Assert.Equal(new[] { 10 }, paid);
			}
			else
				Assert.Subset(new HashSet<string>(Bundled().Keys), new HashSet<string>(Missions().Keys));
			NoExceptionsLogged();
		}

		// ---- Rules, on a config of the test's own ----

		// The shipped resources with the test's missions config, before the start.
		void UseRulesConfig(string ranks = "", bool withPair = false)
		{
			var resources = Path.Combine(dataFolder, "resources");
			// Every shipped resource is copied under the data folder so only the missions config
			// differs.
			foreach (var file in Directory.GetFiles(Engine.resourcesPath, "*", SearchOption.AllDirectories))
			{
				var copy = Path.Combine(resources, Path.GetRelativePath(Engine.resourcesPath, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			// Builds one achievement's JSON with a single condition; single quotes are swapped for
			// double ones on writing.
			Func<string, string, string, int, string> ach = (id, stat, comparison, value) =>
				$"{{'id': '{id}', 'title': '{id}', 'desc': '', 'conditions': [{{'stat': '{stat}', 'comparison': '{comparison}', 'value': {value}}}]}}";
			// "rules" holds one mission per rule under test. Both "first" missions need 100
			// rounds, more than any test here plays. Each "second" mission is done by one round.
			// "pair" assigns two at a time, and only pair_a is reachable.
			File.WriteAllText(Path.Combine(resources, "Brakes", "missions.json.txt"), ("{'stats': ['rounds', 'trees_hit'], 'achSets': [" +
				"{'id': 'rules', 'achievements': [" + ach("not_one_run", "rounds", "NotEqual", 1) + "," + ach("streak", "rounds_day_streak", "GreaterEqual", 5) + "," + ach("trees", "trees_hit", "GreaterEqual", 4) + "]}," +
				"{'id': 'first', 'number-active': 1, 'achievements': [" + ach("first_a", "rounds", "GreaterEqual", 100) + "," + ach("first_b", "rounds", "GreaterEqual", 100) + "]}," +
				"{'id': 'second', 'number-active': 1, 'achievements': [" + ach("second_a", "rounds", "GreaterEqual", 1) + "," + ach("second_b", "rounds", "GreaterEqual", 1) + "]}" +
				(withPair ? ",{'id': 'pair', 'number-active': 2, 'achievements': [" + ach("pair_a", "rounds", "GreaterEqual", 1) + "," + ach("pair_b", "rounds", "GreaterEqual", 100) + "," + ach("pair_c", "rounds", "GreaterEqual", 100) + "," + ach("pair_d", "rounds", "GreaterEqual", 100) + "]}" : "") + "]" + ranks + "}").Replace('\'', '"'));
			// Points the engine at the copy before Start, so the game reads this config.
			Engine.resourcesPath = resources;
			Start();
		}

		// A rank reached during a run waits for the end of the run and is paid then, as one reached between runs
		// is paid at once.
		[Fact]
		public void ARankReachedDuringARunIsPaidWhenTheRunEnds()
		{
			// Rookie holds from 0 trees; woodsman needs 2 trees and pays 250 coins.
			UseRulesConfig(", 'ranks': [{'id': 'rookie', 'stat': 'trees_hit', 'value': 0}, {'id': 'woodsman', 'stat': 'trees_hit', 'value': 2, 'rewardId': 'coins', 'qty': 250}]");
			MissionsSystem.StartRound();
			BrakesMissions.AddStat("trees_hit");
			BrakesMissions.AddStat("trees_hit");
			// Marking the user as processed a minute ago lets the next frames apply the added
			// stats.
			User.GetType().GetField("lastProcessed_", Any).SetValue(User, DateTime.UtcNow.AddMinutes(-1));
			Engine.Steps(2);
			// The rank reads 1 once the stats are applied, yet nothing is paid while the round is
			// open.
			Assert.Equal(1, Rank());
			Assert.Empty(granted);

			MissionsSystem.EndRound();
			Assert.Equal(new[] { "coins:250" }, granted);
		}

		[Fact]
		public void ANotEqualMissionShowsProgressOnlyOnceItHolds()
		{
			UseRulesConfig();
			// A cancelled round is not counted as played.
			MissionsSystem.StartRound();
			MissionsSystem.CancelRound();
			Run();
			// After one counted round, rounds equals 1, so "not equal to 1" fails and shows 0; the
			// second round makes it 2, and it holds.
			Assert.Equal(0f, Missions()["not_one_run"]);
			Run();
			Assert.Equal(1f, Missions()["not_one_run"]);
		}

		[Fact]
		public void ADayStreakGrowsDayByDayAndStartsAgainAfterAGap()
		{
			UseRulesConfig();
			Run();
			// One day of a 5-day streak: 1/5 = 0.2.
			Assert.Equal(0.2f, Missions()["streak"], 3);
			Backdate(TimeSpan.FromDays(1));
			Run();
			Assert.Equal(0.4f, Missions()["streak"], 3);
			// A three-day gap starts the streak again at 1.
			Backdate(TimeSpan.FromDays(3));
			Run();
			Assert.Equal(0.2f, Missions()["streak"], 3);
			Backdate(TimeSpan.FromDays(1));
			Run();
			// Two runs on the same day count as one streak day: 2/5 = 0.4.
			Run();
			Assert.Equal(0.4f, Missions()["streak"], 3);
		}

		[Fact]
		public void RefreshingMissionsReachesEverySet()
		{
			UseRulesConfig();
			int refreshed = 0;
			MissionsSystem.onMissionsRefreshed += () => refreshed++;
			// Each set with a number-active assigns that many missions.
			MissionsSystem.RefreshActiveMissions(true);
			var first = Missions().Keys.Single(k => k.StartsWith("first_"));
			var second = Missions().Keys.Single(k => k.StartsWith("second_"));
			Run();
			Assert.Equal(1f, Missions()[second]);

			// The first set is full; the second replaces its completed one.
			MissionsSystem.RefreshActiveMissions(true);
			// onMissionsRefreshed fired once for each of the two refreshes.
			Assert.Equal(2, refreshed);
			Assert.Equal(2, MissionsSystem.GetAssignedMissionsRemaining());
			// The first set's mission stays assigned, and the second set now holds its other
			// mission.
			Assert.Equal(new[] { first, second == "second_a" ? "second_b" : "second_a" }, Missions().Keys.Where(k => k.StartsWith("first_") || k.StartsWith("second_")).OrderBy(k => k));
		}

		// A mission done while another of its set is still assigned: its place is filled from the set's fresh
		// missions and it stays done.
		[Fact]
		public void AMissionDoneWhileAnotherOfItsSetIsStillAssignedStaysDone()
		{
			UseRulesConfig(withPair: true);
			// With this seed, pair_a is one of the two pair missions assigned.
			UnityEngine.Random.InitState(3);
			MissionsSystem.RefreshActiveMissions(true);
			Assert.Contains("pair_a", Missions().Keys);
			Run();
			MissionsSystem.RefreshActiveMissions(true);
			// pair_a's place is taken by another pair mission, so two unreached ones are assigned.
			Assert.Equal(2, Missions().Keys.Count(k => k.StartsWith("pair_") && k != "pair_a"));
			// pair_a is kept among the set's completed missions.
			Assert.True(((IDictionary)Get(((IDictionary)Get(User, "achs_"))["pair"], "completedAchs_")).Contains("pair_a"));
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
				// One tree of the four needed: 0.25.
				Assert.Equal(0.25f, Missions()["trees"], 3);

				// Ten seconds, on a phone in New York.
				Environment.SetEnvironmentVariable("TZ", "America/New_York");
				// Clears the cached local zone so the new TZ value is the one used.
				TimeZoneInfo.ClearCachedData();
				BrakesMissions.AddStat("trees_hit");
				lastProcessed.SetValue(User, DateTime.UtcNow.AddSeconds(-10));
				Engine.Steps(2);
				// Only ten seconds have passed since the last processing and the stat is still
				// applied, so the local time zone does not hold it back.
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
