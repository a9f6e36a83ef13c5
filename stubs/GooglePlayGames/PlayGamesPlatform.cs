// Stand-in for the Google Play Games plugin's PlayGamesPlatform (namespace GooglePlayGames), written from
// its callers GameCenter_GPGSManager.cs, PlayGamesScreen.cs, PlayGamesWidget.cs and Leaderboards.cs. No Google account is
// on the phone: sign-in fails unless a test lets a user sign in (LetTestUserSignIn). What a signed-in
// player reports (achievement progress, scores) and the Play Games screens opened are kept in memory for
// tests to read. As in Play Games, a score names its player by an opaque player id; the name is the profile's. Answers come back at once, on the caller's thread.
using System;
using System.Collections.Generic;
using GooglePlayGames.BasicApi;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
	public class PlayGamesPlatform : ISocialPlatform
	{
		static PlayGamesPlatform instance;
		static string testUser;

		/// <summary>Achievement id → the highest progress (0–100) reported while signed in.</summary>
		public static readonly Dictionary<string, double> reportedProgress = new Dictionary<string, double>();

		/// <summary>Leaderboard id → the best score reported while signed in.</summary>
		public static readonly Dictionary<string, long> reportedScores = new Dictionary<string, long>();

		/// <summary>The Play Games screens opened, in order ("achievements", "leaderboards", "leaderboard:id").</summary>
		public static readonly List<string> screensOpened = new List<string>();

		readonly PlayGamesLocalUser user;
		public PlayGamesClientConfiguration configuration { get; private set; }

		PlayGamesPlatform(PlayGamesClientConfiguration configuration)
		{
			this.configuration = configuration;
			user = new PlayGamesLocalUser(this);
		}

		public static PlayGamesPlatform Instance
		{
			get { return instance ?? (instance = new PlayGamesPlatform(PlayGamesClientConfiguration.DefaultConfiguration)); }
		}

		// ---- Test hooks -----------------------------------------------------------------------------

		/// <summary>Test hook: a Google account with this name is on the phone and accepts sign-in from now on.</summary>
		public static void LetTestUserSignIn(string userName)
		{
			testUser = userName;
		}

		/// <summary>Test hook: no account, nobody signed in, nothing reported, no platform made.</summary>
		public static void ResetTestState()
		{
			testUser = null;
			instance = null;
			reportedProgress.Clear();
			reportedScores.Clear();
			screensOpened.Clear();
			Social.Active = null;
		}

		// ---- Set-up and sign-in ---------------------------------------------------------------------

		public static void InitializeInstance(PlayGamesClientConfiguration configuration)
		{
			instance = new PlayGamesPlatform(configuration);
		}

		/// <summary>Makes Play Games the platform behind UnityEngine.Social.</summary>
		public static PlayGamesPlatform Activate()
		{
			Social.Active = Instance;
			return Instance;
		}

		public ILocalUser localUser { get { return user; } }

		internal string signedInUser { get; private set; }

		/// <summary>Signs in (silently or with the sign-in dialog); the callback tells whether a user is signed in.</summary>
		public void Authenticate(Action<bool> callback, bool silent)
		{
			if (signedInUser == null && testUser != null)
				signedInUser = testUser;
			if (signedInUser == null)
				Debug.Log("PlayGames: " + (silent ? "silent " : "") + "sign-in failed, no account on the phone");
			callback?.Invoke(signedInUser != null);
		}

		public void SignOut()
		{
			signedInUser = null;
		}

		// ---- Achievements, leaderboards and their screens -------------------------------------------

		public void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			if (signedInUser == null)
			{
				callback?.Invoke(false);
				return;
			}
			double before;
			if (!reportedProgress.TryGetValue(achievementID, out before) || progress > before)
				reportedProgress[achievementID] = progress;
			callback?.Invoke(true);
		}

		public void ReportScore(long score, string board, Action<bool> callback)
		{
			if (signedInUser == null)
			{
				callback?.Invoke(false);
				return;
			}
			long best;
			if (!reportedScores.TryGetValue(board, out best) || score > best)
				reportedScores[board] = score;
			callback?.Invoke(true);
		}

		// The board as this phone knows it: only the signed-in player's own best score (no other players here).
		public void LoadScores(string leaderboardID, Action<IScore[]> callback)
		{
			long best;
			if (signedInUser == null || !reportedScores.TryGetValue(leaderboardID, out best))
			{
				callback?.Invoke(new IScore[0]);
				return;
			}
			callback?.Invoke(new IScore[] { new PlayGamesScore(leaderboardID, best, user.id, 1) });
		}

		// The profiles asked for that this phone knows: the signed-in player's own.
		public void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
		{
			bool known = signedInUser != null && Array.IndexOf(userIDs, user.id) >= 0;
			callback?.Invoke(known ? new IUserProfile[] { user } : new IUserProfile[0]);
		}

		public void ShowAchievementsUI(Action<UIStatus> callback)
		{
			ShowScreen("achievements", callback);
		}

		public void ShowLeaderboardUI(string leaderboardId, Action<UIStatus> callback)
		{
			ShowScreen(leaderboardId == null ? "leaderboards" : "leaderboard:" + leaderboardId, callback);
		}

		// The screen opens for a signed-in player and answers Valid when the player leaves it.
		void ShowScreen(string screen, Action<UIStatus> callback)
		{
			if (signedInUser == null)
			{
				callback?.Invoke(UIStatus.NotAuthorized);
				return;
			}
			screensOpened.Add(screen);
			callback?.Invoke(UIStatus.Valid);
		}
	}

	public class PlayGamesScore : IScore
	{
		public PlayGamesScore(string leaderboardID, long value, string userID, int rank)
		{
			this.leaderboardID = leaderboardID;
			this.value = value;
			this.userID = userID;
			this.rank = rank;
		}

		public string leaderboardID { get; private set; }
		public long value { get; private set; }
		public string userID { get; private set; }
		public int rank { get; private set; }
	}

	public class PlayGamesLocalUser : ILocalUser
	{
		readonly PlayGamesPlatform platform;

		internal PlayGamesLocalUser(PlayGamesPlatform platform)
		{
			this.platform = platform;
		}

		public bool authenticated { get { return platform.signedInUser != null; } }
		public string userName { get { return platform.signedInUser ?? string.Empty; } }
		/// <summary>
		/// Here the id is made from the hash of the signed-in name; the plugin's id is the player
		/// id that Play Games gives.
		/// </summary>
		public string id { get { return platform.signedInUser != null ? "g" + (uint)platform.signedInUser.GetHashCode() : string.Empty; } }

		public void Authenticate(Action<bool> callback)
		{
			platform.Authenticate(callback, false);
		}
	}
}
