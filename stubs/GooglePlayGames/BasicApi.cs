// Stand-in for the Google Play Games plugin's basic API types (GooglePlayGames.BasicApi and .SavedGame),
// written from their callers GameCenter_GPGSManager.cs and PlayGamesScreen.cs: the client
// configuration and its builder, and the status a Play Games screen answers with.
namespace GooglePlayGames.BasicApi
{
	public enum UIStatus
	{
		Valid = 1,
		InternalError = -2,
		NotAuthorized = -3,
		VersionUpdateRequired = -4,
		Timeout = -5,
		UserClosedUI = -6,
		UiBusy = -12,
	}

	public struct PlayGamesClientConfiguration
	{
		public static readonly PlayGamesClientConfiguration DefaultConfiguration = new Builder().Build();

		public bool EnableSavedGames { get; private set; }

		/// <summary>
		/// Only saved games can be set here; the plugin's builder has more options.
		/// </summary>
		public class Builder
		{
			bool savedGames;

			public Builder EnableSavedGames()
			{
				savedGames = true;
				return this;
			}

			public PlayGamesClientConfiguration Build()
			{
				return new PlayGamesClientConfiguration { EnableSavedGames = savedGames };
			}
		}
	}
}

namespace GooglePlayGames.BasicApi.SavedGame
{
	// The saved-game client; the project only imports its namespace.
	public interface ISavedGameClient
	{
	}
}
