/*
 * Shows leaderboard names as markers along the road. On every game start it requests the top 25
 * all-time scores. When they arrive, a challenge run adds a "Ghost" entry; the list is sorted from
 * highest to lowest, and markers are placed in the active sections. Sections created later ask for
 * theirs through AddMarkers.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class ScoreMarkerManager : MonoBehaviour {
	public static ScoreMarkerManager instance;
    const string LEADERBOARD_ID = "failyleaderboard";
	public GameObject markerPrefab;
	LeaderboardScore[] scores;
	int nextScore = -1;

	void Awake() {
		instance = this;
	}

	void Start() {
		GameManager.onGameStarted += OnGameStarted;
		WorldSection.AddScoreMarker += AddMarkers;
	}

	void OnDestroy() {
		if (instance == this) {
			instance = null;
		}
		GameManager.onGameStarted -= OnGameStarted;
		WorldSection.AddScoreMarker -= AddMarkers;
	}

	void OnGameStarted() {
		scores = null;
		nextScore = -1;
		Leaderboards.GetScores(LEADERBOARD_ID, true, GKLeaderboardTimeScope.AllTime, 0, 25, OnScoresReceived);
	}

	void OnScoresReceived(LeaderboardScore[] new_scores) {
		if (new_scores == null || new_scores.Length <= 0) {
			return;
		}
		var mutable_scores = new List<LeaderboardScore>(new_scores);

		if (BrakesReplayManager.ChallengingReplay())
        {
			LeaderboardScore ghostScore = new LeaderboardScore();
			ghostScore.player.displayName = "Ghost";
			// Distance times 1000, matching the scale AddMarkers divides by.
			ghostScore.value = (long)(BrakesReplayManager.ghostReplay.distance * 1000f);
			mutable_scores.Add(ghostScore);
		}

		scores = mutable_scores.ToArray();
		// Starts at the lowest score. Sorting does not change the length, so the index stays
		// valid.
		nextScore = scores.Length - 1;
		Array.Sort(scores, (x, y) => y.value.CompareTo(x.value));
        WorldBuilder.instance.ForEachActiveSection(AddMarkers);
	}

	// Because these are so close to the edge of the section, we just add markers if we're asked.
	public void AddMarkers(WorldSection section) {
		if (nextScore < 0) {
			return;
		}
		var sectionEnd = section.GetEndPoint().position.z;
		while (true) {
			var pos = scores[nextScore].value / 1000.0f - 2000;
			if (sectionEnd < pos) {
				break;
			}
			var marker = Instantiate(markerPrefab);
			marker.GetComponent<ScoreMarker>().Setup(section, pos, scores[nextScore].player.displayName);
			if (--nextScore < 0) {
				break;
			}
		}
	}
}
