using UnityEngine;
using UnityEngine.UI;

// The game-over screen's part in the run: the first time it shows in a run it adds the run to the save
// game's stats (GameData.ApplySessionStats) and saves; it shows the distance ("Distance"), the best
// ("Best") and whether this run beat it ("NewBest"). "RestartButton" starts a new run, "MenuButton" goes
// back to the start screen, "ReviveButton" (shown when the player has the coins) spends REVIVE_COST coins
// to go on with this run: the run's distance is taken back out of the totals (GameData.Revive), the game
// scene reloads with the run's world, and the HUD opens on the revive countdown.
public partial class GameOverScreen
{
	public const int REVIVE_COST = 100;

	Text distanceText;
	Text bestText;
	GameObject newBest;
	Button restartButton;
	Button menuButton;
	Button reviveButton;
	bool runApplied;

	partial void BindButtons()
	{
		distanceText = transform.Find("Distance").GetComponent<Text>();
		bestText = transform.Find("Best").GetComponent<Text>();
		newBest = transform.Find("NewBest").gameObject;
		restartButton = transform.Find("RestartButton").GetComponent<Button>();
		menuButton = transform.Find("MenuButton").GetComponent<Button>();
		reviveButton = transform.Find("ReviveButton").GetComponent<Button>();

		restartButton.onClick.AddListener(OnRestartClicked);
		menuButton.onClick.AddListener(OnMenuClicked);
		reviveButton.onClick.AddListener(OnReviveClicked);
	}

	partial void ShowRunResult()
	{
		if (!runApplied)
		{
			runApplied = true;
			GameData.ApplySessionStats();
			GameData.Save();
		}

		float best = GameData.GetTravelledDistanceMax();
		distanceText.text = GameData.travelledDistance.ToString("F0");
		bestText.text = best.ToString("F0");
		newBest.SetActive(GameManager.instance != null && GameData.travelledDistance > GameManager.instance.bestDistanceAtStart);
		reviveButton.gameObject.SetActive(!BrakesReplayManager.PlayingReplay() && GameData.GetTotalCoinCount() >= REVIVE_COST);
		Gamepad.SetFirstButtonForNavigation(restartButton);
	}

	void OnRestartClicked()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		GameManager.instance.Restart(removeUI: false, removeVehicle: true, removeVehicleChaches: false);
	}

	void OnMenuClicked()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		GameManager.instance.Restart(removeUI: true, removeVehicle: true, removeVehicleChaches: false);
	}

	void OnReviveClicked()
	{
		if (GameData.GetTotalCoinCount() < REVIVE_COST)
			return;
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		GameData.SpendCoinsOnRevive(REVIVE_COST);
		GameData.Revive(GameData.travelledDistance);
		GameData.Save();

		BrakesReplayManager.DisableRecordingNextRun();
		GameManager.reviving = true;
		HUDManager.goToScreen = HUDManager.Screen.ReviveStart;
		GameManager.instance.Restart(removeUI: false, removeVehicle: true, removeVehicleChaches: false);
	}
}
