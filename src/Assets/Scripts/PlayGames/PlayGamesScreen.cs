/*
 * Drives the signed-in Google Play Games menu. Awake wires the Achievements, Leaderboards, Sign
 * Out and Back buttons. While the screen is enabled it listens to
 * GameCenter_GPGSManager.SignedInEvent, so a sign-out from anywhere returns to the Start screen.
 * The platform UI callbacks sign the user out when the service reports NotAuthorized, and the Back
 * button and gamepad BACK both play the back sound and go to Start.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;

using GooglePlayGames;
using GooglePlayGames.BasicApi.SavedGame;

public class PlayGamesScreen : MonoBehaviour
{
	/// <summary>
	/// Set at the end of Awake, after every listener is attached, and cleared in OnDestroy.
	/// </summary>
	public static PlayGamesScreen instance = null;

	void Awake ()
	{
		Transform control = transform.Find("Body");
		control.Find("Achievements").GetComponent<Button>().onClick.AddListener(() => OnAchievementsClicked());
		control.Find("Leaderboards").GetComponent<Button>().onClick.AddListener(() => OnLeaderboardsClicked());
		control.Find("SignOut").GetComponent<Button>().onClick.AddListener(() => OnSignOutClicked());

		control.Find("Back").GetComponent<Button>().onClick.AddListener(() => {
			AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
			HUDManager.instance.GoToScreen(HUDManager.Screen.Start);
		});

		instance = this;
	}

	void OnDestroy()
	{
		// Only clear the static if it still points at this object, so a newer screen's reference
		// survives.
		if (instance == this)
		{
			instance = null;
		}
	}

	void OnEnable ()
	{
		GameCenter_GPGSManager.SignedInEvent += OnSignedIn;
	}

	void OnDisable ()
	{
		GameCenter_GPGSManager.SignedInEvent -= OnSignedIn;
	}

	void Update ()
	{
		if (Gamepad.GetButtonDown(Gamepad.Button.BACK))
		{
			AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
			HUDManager.instance.GoToScreen(HUDManager.Screen.Start);
		}
	}

	void OnSignedIn (bool signedIn)
	{
		// Only a sign-out moves the screen; a true value leaves it where it is.
		if (!signedIn)
		{
			HUDManager.instance.GoToScreen(HUDManager.Screen.Start);
		}
	}

	void OnAchievementsClicked ()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		PlayGamesPlatform.Instance.ShowAchievementsUI((status) => {

			if (status == GooglePlayGames.BasicApi.UIStatus.NotAuthorized) {
				GameCenter_GPGSManager.SignOut();
			}
		});
	}

	void OnLeaderboardsClicked ()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		PlayGamesPlatform.Instance.ShowLeaderboardUI(null, (status) => {

			if (status == GooglePlayGames.BasicApi.UIStatus.NotAuthorized) {
				GameCenter_GPGSManager.SignOut();
			}
		});
	}

	void OnSavedGamesClicked ()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
	}

	void OnSignOutClicked ()
	{
		GameCenter_GPGSManager.SignOut();
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		HUDManager.instance.GoToScreen(HUDManager.Screen.Start);
	}
}
