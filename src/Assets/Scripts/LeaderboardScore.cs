// One score on a leaderboard: the player it belongs to and its value (distances are kept in millimetres).
public class LeaderboardScore
{
	public class Player
	{
		public string displayName = string.Empty;
	}

	public Player player = new Player();
	public long value;
}
