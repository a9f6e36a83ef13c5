/*
 * Shows either a sign-in button or a user button, depending on the Play Games sign-in state. It
 * subscribes to SignedInEvent in Awake and unsubscribes in OnDestroy, so it keeps following
 * sign-in results even while disabled. OnEnable re-reads the current state from
 * GameCenter_GPGSManager.
 */
using UnityEngine;
using UnityEngine.UI;

using GooglePlayGames;


public class PlayGamesWidget : MonoBehaviour
{
	private static PlayGamesWidget instance = null;

	Transform signInButtonXform = null;
	Button signInButton = null;

	Transform userButtonXform = null;
	Button userButton = null;

	/// <summary>
	/// Does nothing until some widget has run Awake; otherwise it sets both buttons at once.
	/// </summary>
	public static void EnableInteraction (bool enable)
	{
		if (instance == null)
		{
			return;
		}

		instance.userButton.interactable = enable;
		instance.signInButton.interactable = enable;
	}

	void Awake ()
	{
		GameCenter_GPGSManager.SignedInEvent += OnSignedIn;

		signInButtonXform = transform.Find("SignInButton");
		signInButton = signInButtonXform.GetComponent<Button>();
		signInButton.onClick.AddListener(() => OnSignInButtonClicked());

		userButtonXform = transform.Find("UserButton");
		userButton = userButtonXform.GetComponent<Button>();
		userButton.onClick.AddListener(() => OnUserButtonClicked());

		instance = this;
	}

	void OnEnable ()
	{
		// Only show the user button if we're already signed in
		if (GameCenter_GPGSManager.UserSignInComplete && GameCenter_GPGSManager.UserSignedIn)
		{
			FetchUserDetails();

			userButtonXform.gameObject.SetActive(true);
			signInButtonXform.gameObject.SetActive(false);
		}
		else
		{
			userButtonXform.gameObject.SetActive(false);
			signInButtonXform.gameObject.SetActive(true);
		}
	}

	void OnDestroy ()
	{
		GameCenter_GPGSManager.SignedInEvent -= OnSignedIn;
	}

	void FetchUserDetails ()
	{
		if (PlayGamesPlatform.Instance == null)
		{
			return;
		}
	}

	void OnSignedIn (bool signedIn)
	{
		// Re-enables the sign-in button that OnSignInButtonClicked disabled, whichever way the
		// attempt ended.
		signInButton.interactable = true;
		userButton.interactable = true;

		if (!signedIn)
		{
			userButtonXform.gameObject.SetActive(false);
			signInButtonXform.gameObject.SetActive(true);
		}
		else
		{
			FetchUserDetails();

			userButtonXform.gameObject.SetActive(true);
			signInButtonXform.gameObject.SetActive(false);
		}
	}

	void OnSignInButtonClicked ()
	{
		// Blocks repeat taps until SignedInEvent reports a result.
		signInButton.interactable = false;
		GameCenter_GPGSManager.SignIn();
	}

	void OnUserButtonClicked ()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		// Only reachable when signed in, since OnEnable and OnSignedIn hide this button otherwise.
		HUDManager.instance.GoToScreen(HUDManager.Screen.PlayGames);
	}
}
