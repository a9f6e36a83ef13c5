// What a leaderboard row shows of a run: the player's name, the distance reached and the place on the board.
public class ReplayMetaData
{
	readonly string name;
	readonly float distance;
	readonly int rank;

	public ReplayMetaData(string name, float distance, int rank)
	{
		this.name = name;
		this.distance = distance;
		this.rank = rank;
	}

	// A leaderboard score (distance in millimetres) at its place on the board.
	public ReplayMetaData(LeaderboardScore score, int rank) : this(score.player.displayName, score.value / 1000f, rank)
	{
	}

	public string GetName()
	{
		return name;
	}

	public string GetDistance()
	{
		return distance.ToString("F0");
	}

	public string GetRank()
	{
		return rank.ToString();
	}
}
