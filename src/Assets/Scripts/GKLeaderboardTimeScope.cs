// The span of time a leaderboard query covers (GameKit's names): today's scores, this week's or all of them.
public enum GKLeaderboardTimeScope
{
	Today,
	Week,
	AllTime
}
