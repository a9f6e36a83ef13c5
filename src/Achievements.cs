using System.Collections.Generic;
using UnityEngine;

// The game's achievements on Google Play Games. GameData sets each one's progress from the save game's
// stats and then ReportAll sends what changed, through Social, while a player is signed in; Refresh (on
// sign-in) sends everything again. An achievement's name is its key in GameCenter_GPGSConfig
// (<ResourceRoot>/config), which gives its Play Games id; a name the config does not list is not reported.
public static class Achievements
{
	class Progress
	{
		public double percent;
		public bool reported;
	}

	static readonly Dictionary<string, Progress> progress = new Dictionary<string, Progress>();

	// fraction: 0 to 1
	public static void SetProgress(string name, float fraction)
	{
		Set(name, Mathf.Clamp01(fraction) * 100.0);
	}

	public static void SetProgress(string name, int value, int target)
	{
		Set(name, target > 0 ? Mathf.Clamp01(value / (float)target) * 100.0 : 100.0);
	}

	static void Set(string name, double percent)
	{
		Progress entry;
		if (!progress.TryGetValue(name, out entry))
		{
			progress[name] = entry = new Progress();
		}
		if (entry.percent != percent)
		{
			entry.percent = percent;
			entry.reported = false;
		}
	}

	// Sends the progress not yet reported; nothing is sent (and it stays pending) until a player signs in.
	public static void ReportAll()
	{
		if (!Social.localUser.authenticated)
		{
			return;
		}
		Dictionary<string, GameCenter_GPGSConfig.Achievement> config = GameCenter_GPGSConfig.instance.achievements;
		foreach (KeyValuePair<string, Progress> pair in progress)
		{
			Progress entry = pair.Value;
			GameCenter_GPGSConfig.Achievement achievement;
			if (entry.reported || entry.percent <= 0.0 || !config.TryGetValue(pair.Key, out achievement))
			{
				continue;
			}
			double percent = entry.percent;
			Social.ReportProgress(achievement.gpgsID, percent, (ok) =>
			{
				if (ok && entry.percent == percent)
				{
					entry.reported = true;
				}
			});
		}
	}

	// A player signed in: send all progress again, taken afresh from the save game when one is loaded.
	public static void Refresh()
	{
		foreach (Progress entry in progress.Values)
		{
			entry.reported = false;
		}
		if (GameData.IsLoaded())
		{
			GameData.ApplyAchievements(); // ends with ReportAll
		}
		else
		{
			ReportAll();
		}
	}
}
