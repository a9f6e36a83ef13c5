using System;
using System.Globalization;

// The season the game's server runs (a holiday event, say). While the season gives presents, the end of a
// run hands out one present a day and GameData keeps the streak of days per season. The server sets both
// in its settings (CloudSettings): "season-presents" turns the daily presents on and "season-id" (a number)
// names the season, so that a new season starts a new streak. With no server there is no seasonal present.
public class SeasonsBase
{
	public static bool usingPresents
	{
		get { return CloudSettings.GetBoolean("season-presents", false); }
	}

	public static long getPresentsSeasonIdentifier
	{
		get
		{
			long identifier;
			string text = CloudSettings.GetString("season-id", "0");
			return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out identifier) ? identifier : 0;
		}
	}
}
