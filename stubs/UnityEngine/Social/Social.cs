// Stand-in for Unity's social API (UnityEngine.Social and UnityEngine.SocialPlatforms), written from its
// callers GameCenter_GPGSManager.cs (Social.localUser.authenticated / Authenticate), Leaderboards.cs
// (Social.LoadScores, and Social.LoadUsers for the names of the players the scores name by id) and the imports of AdMediation.cs and GameCenter_GPGSConfig.cs. Until a platform is activated (PlayGamesPlatform.Activate)
// the active platform is the phone's own, where no user can sign in.
using System;

namespace UnityEngine.SocialPlatforms
{
	// A player: the name shown and the platform's id for the player.
	public interface IUserProfile
	{
		string userName { get; }
		string id { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		bool authenticated { get; }
		void Authenticate(Action<bool> callback);
	}

	// A score on a leaderboard: who (the player's id), how much and the place on the board (1 = best).
	public interface IScore
	{
		string leaderboardID { get; }
		long value { get; }
		string userID { get; }
		int rank { get; }
	}

	public interface ISocialPlatform
	{
		ILocalUser localUser { get; }
		void ReportProgress(string achievementID, double progress, Action<bool> callback);
		void ReportScore(long score, string board, Action<bool> callback);
		void LoadScores(string leaderboardID, Action<IScore[]> callback);
		void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback);
	}

	// The platform Unity has when none is activated: sign-in is not supported, so it always fails.
	public class Local : ISocialPlatform, ILocalUser
	{
		public ILocalUser localUser { get { return this; } }
		public bool authenticated { get { return false; } }
		public string userName { get { return string.Empty; } }
		public string id { get { return string.Empty; } }

		/// <summary>
		/// Unity's own Local platform signs in a made-up local user. This one always fails, and its
		/// other calls report failure or nothing.
		/// </summary>
		public void Authenticate(Action<bool> callback)
		{
			Debug.Log("Social: no social platform is active, sign-in fails");
			callback?.Invoke(false);
		}

		public void ReportProgress(string achievementID, double progress, Action<bool> callback) { callback?.Invoke(false); }
		public void ReportScore(long score, string board, Action<bool> callback) { callback?.Invoke(false); }
		public void LoadScores(string leaderboardID, Action<IScore[]> callback) { callback?.Invoke(new IScore[0]); }
		public void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback) { callback?.Invoke(new IUserProfile[0]); }
	}
}

namespace UnityEngine
{
	using UnityEngine.SocialPlatforms;

	public static class Social
	{
		static ISocialPlatform active;

		public static ISocialPlatform Active
		{
			// Unity starts with Game Center on iOS. Here the default is always this Local platform
			// until one is set.
			get { return active ?? (active = new Local()); }
			set { active = value; }
		}

		public static ILocalUser localUser { get { return Active.localUser; } }

		public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			Active.ReportProgress(achievementID, progress, callback);
		}

		public static void ReportScore(long score, string board, Action<bool> callback)
		{
			Active.ReportScore(score, board, callback);
		}

		public static void LoadScores(string leaderboardID, Action<IScore[]> callback)
		{
			Active.LoadScores(leaderboardID, callback);
		}

		public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
		{
			Active.LoadUsers(userIDs, callback);
		}
	}
}
