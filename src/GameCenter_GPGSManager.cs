using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;

/// <summary>
/// Handles Google Play Games sign-in through the Social API. Create attaches one instance to the
/// Global game object, and its Awake configures and activates PlayGamesPlatform and tries a silent
/// sign-in. If that fails while dialogs are not allowed, the attempt is marked pending, and setting
/// SignInDialogAllowed to true later starts the interactive sign-in. Completed attempts go through
/// OnUserAuthenticated, which raises SignedInEvent and refreshes achievements on success.
/// </summary>
public class GameCenter_GPGSManager : MonoBehaviour {
    public static GameCenter_GPGSManager instance = null;

    private static bool _signInDialogAllowed = false;

    public GameCenter_GPGSManager() {
    }

    public static void Create() {
        if( instance != null )
            return;

        instance = Global.instance.gameObject.AddComponent<GameCenter_GPGSManager>();
    }

    public static event Action<bool> SignedInEvent;

    /// <summary>
    /// Reset to false when SignIn starts and set to true by any authentication result, success or
    /// failure.
    /// </summary>
    public static bool UserSignInComplete { get; private set; } = false;

    public static bool SignInPending { get; private set; } = false;

    public static bool UserSignedIn {
        get {
            return Social.localUser.authenticated;
        }
    }

    public static bool SignInDialogAllowed {
        get {
            return _signInDialogAllowed;
        }

        set {
            _signInDialogAllowed = value;
            // Setting false only stores the value; setting true while a sign-in is pending starts
            // it immediately.
            if( value == false )
                return;

            if( SignInPending ) {
                SignIn();
            }
        }
    }

    private static void OnUserAuthenticated(bool signedIn) {
        UserSignInComplete = true;

        if( SignedInEvent != null )
            SignedInEvent(signedIn);

        if( signedIn ) {
            Achievements.Refresh();
        }
    }

    public static void SignIn() {
        // The pending flag is cleared first so a later SignInDialogAllowed change does not start a
        // second attempt.
        SignInPending = false;
        UserSignInComplete = false;
        Social.localUser.Authenticate(OnUserAuthenticated);
    }

    public static void SignOut() {
        SignInPending = false;
        PlayGamesPlatform.Instance.SignOut();

        // SignOut raises the event directly instead of going through OnUserAuthenticated, so
        // UserSignInComplete keeps its previous value.
        if( SignedInEvent != null )
            SignedInEvent(false);
    }

    void Awake() {
        var configBuilder = new PlayGamesClientConfiguration.Builder();

        // Saved games must be enabled on the builder before InitializeInstance, and only when
        // cloud save is active.
        if( DraranorCloudSave.active ) {
            configBuilder.EnableSavedGames();
        }

        PlayGamesPlatform.InitializeInstance( configBuilder.Build() );
        PlayGamesPlatform.Activate();

        PlayGamesPlatform.Instance.Authenticate(
            signedIn => {
                if( signedIn ) {
                    OnUserAuthenticated(true);
                } else if( SignInDialogAllowed ) {
                    Social.localUser.Authenticate(OnUserAuthenticated);
                } else {
                    // Listeners hear of the failure before the attempt is marked pending for a
                    // later interactive sign-in.
                    OnUserAuthenticated(false);
                    SignInPending = true;
                }
            },
            // Only do this silent sign in.. this avoids the "welcome back to Google Play" as long as we can silently
            // sign in.  However, the first time the player plays (or when they don't allow GPlay achievement integration)
            // we'll get the "welcome back" since it required user consent.
            true
        );
    }
}
