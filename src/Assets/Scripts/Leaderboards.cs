using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

// The game's leaderboards, read through the social platform (Google Play Games once it is signed in).
// Nobody signed in: no scores. Scores come back best first; from/count pick the rows wanted. A score names its
// player by id: the name shown comes from the player's profile.
public static class Leaderboards
{
	public static void GetScores(string leaderboardID, bool friendsOnly, GKLeaderboardTimeScope timeScope, int from, int count, Action<LeaderboardScore[]> callback)
	{
		if (!Social.localUser.authenticated)
		{
			// A null callback is allowed and is simply not called.
			if (callback != null)
				callback(new LeaderboardScore[0]);
			return;
		}

		Social.LoadScores(leaderboardID, delegate (IScore[] loaded)
		{
			var scores = new List<IScore>(loaded ?? new IScore[0]);
			// Sorted highest value first, whatever order the platform returns.
			scores.Sort((x, y) => y.value.CompareTo(x.value));

			var result = new List<LeaderboardScore>();
			var ids = new List<string>();
			// A negative from counts as 0; a count of 0 or less gives an empty result, which is
			// still passed to the callback.
			for (int i = Mathf.Max(0, from); i < scores.Count && result.Count < count; i++)
			{
				var score = new LeaderboardScore();
				ids.Add(scores[i].userID);
				score.value = scores[i].value;
				result.Add(score);
			}
			Social.LoadUsers(ids.ToArray(), delegate (IUserProfile[] users)
			{
				// ids and result share their order, so a profile's index names its score; scores
				// with no matching profile keep the default name.
				foreach (var user in users ?? new IUserProfile[0])
					for (int i = 0; i < ids.Count; i++)
						if (ids[i] == user.id)
							result[i].player.displayName = user.userName;
				if (callback != null)
					callback(result.ToArray());
			});
		});
	}
}
