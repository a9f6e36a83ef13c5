/*
 * Keeps one child GameObject per Screen value, found by name in Awake, and switches them through
 * GoToScreen so the previous screen is hidden before the new one is shown. The static goToScreen
 * lets other code choose the first screen before Start runs. While enabled, it follows crash,
 * pause and screenshot events from the vehicle and the game manager. After a crash, GoToEndScreen
 * picks the next screen by a fixed priority.
 */
using UnityEngine;
using System.Collections;

public class HUDManager : MonoBehaviour
{
    /// <summary>
    /// Values from VehicleTrial (0) upward index screenNames and screens, so this order must match
    /// the names array; None (-1) means no screen.
    /// </summary>
    public enum Screen
    {
        None = -1,
        VehicleTrial = 0,
        PresentCollect,
        GiftCollect,
        Start,
        Game,
        Pause,
        Crashed,
        GameOver,
        Prize,
        Settings,
        Credits,
        Draranor,
        Screenshot,
        PlayGames,
        ReviveStart,
        Missions,
        IAPShop,
        ShopPanel,
        PowerupSelectScreen
    }
    /// <summary>
    /// Read only in Start, and GoToScreen resets it to Start after every switch, so a request set
    /// elsewhere only applies to the next HUD start.
    /// </summary>
    public static Screen goToScreen = Screen.Start;
    static string[] screenNames = new string[] {
        "VehicleTrialScreen",
        "PresentCollectScreen",
        "GiftCollectScreen",
        "StartScreen",
        "GameScreen",
        "PauseScreen",
        "CrashScreen",
        "GameOverScreen",
        "PrizeScreen",
        "SettingsScreen",
        "CreditsScreen",
        "DraranorScreen",
        "ScreenshotScreen",
        "PlayGamesScreen",
        "ReviveStartScreen",
        "Missions", 
        "IAPShopScreen", 
        "ShopPanel",
        "PowerupSelectScreen"
    };

    private bool fadingToEndScreen;
    private Screen currentScreen = Screen.None;
    private Screen lastScreen = Screen.None;
    private GameObject[] screens;

    public static HUDManager instance;
    private const float endScreenDelay = 3f;

    public Screen GetCurrentScreen() { return currentScreen; }
    public Screen GetLastScreen() { return lastScreen; }

    void Awake()
    {
        instance = this;
        screens = new GameObject[screenNames.Length];
        for(int i = 0; i < screenNames.Length; i++)
        {
            Transform screen = transform.Find(screenNames[i]);
            // A name with no matching child leaves a null slot in screens.
            if(screen) { screens[i] = screen.gameObject; }
        }
    }

    void Start()
    {
        GoToScreen(goToScreen);
    }

    void OnEnable()
    {
        Vehicle.onVehicleCrashed += ShowCrashedScreen;
        Vehicle.onVehicleCliffed += ShowCrashedScreen;
        GameManager.onPaused += Paused;
        // Pause and unpause both call Paused, which reads the current paused flag to choose the
        // screen.
        GameManager.onUnPaused += Paused;
        GameManager.onScreenShotToggled += Screenshot;
    }

    void OnDisable()
    {
        Vehicle.onVehicleCrashed -= ShowCrashedScreen;
        Vehicle.onVehicleCliffed -= ShowCrashedScreen;
        GameManager.onPaused -= Paused;
        GameManager.onUnPaused -= Paused;
        GameManager.onScreenShotToggled -= Screenshot;
    }

    void ShowCrashedScreen()
    {
        // Switches only from gameplay and never in screenshot mode, so once on Crashed, further
        // crash or cliff events are ignored.
        if (GameManager.instance.screenshotMode == false && currentScreen == Screen.Game)
        {
            GoToScreen(Screen.Crashed);
        }
    }

    public void ShowDelayedGameOverScreen()
    {
        StartCoroutine(DelayEndScreen());
    }

    IEnumerator DelayEndScreen()
    {
        yield return new WaitForSeconds(endScreenDelay);

        // Screenshot mode is switched off before the end-screen decision is made.
        if (GameManager.instance.screenshotMode == true)
        {
            GameManager.instance.ScreenshotMode();
        }
        // If another screen was reached during the 3-second delay, the end screen is skipped.
        if (HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.Crashed)
        {
            GoToEndScreen();
        }
    }

    public void GoToEndScreen()
    {
        // Blocks re-entry while a fade is pending; each fade callback clears the flag.
        if (fadingToEndScreen) return;

        CommonScreen.instance.CloseEffectUI();

        if (MissionsSystem.Allowed() && !BrakesReplayManager.PlayingReplay())
        {
            MissionsSystem.EndRound();
        }

        // Priority order is seasonal present, special prize, present timer elapsed, trial offer,
        // then game over; the first match wins. The first three switch after a fade, and the last
        // two switch at once.
        if (SeasonsBase.usingPresents && GameData.EligibleForPresentForSeason())
        {
            fadingToEndScreen = true;
            Fader.instance.FadeOut(0.2f, false, () =>
            {
                fadingToEndScreen = false;
                GiftScreen.SetMode(GiftScreen.Mode.GSM_DAILY_GIFT);
                HUDManager.instance.GoToScreen(global::HUDManager.Screen.GiftCollect);
            });
        }
        else if (SpecialPrize.GetCollectedPrize())
        {
            fadingToEndScreen = true;
            Fader.instance.FadeOut(0.2f, false, () =>
            {
                fadingToEndScreen = false;
                GiftScreen.SetMode(GiftScreen.Mode.GSM_SPECIAL_PRIZE);
                HUDManager.instance.GoToScreen(global::HUDManager.Screen.GiftCollect);
            });
        }
        else if(GameData.TimeToNextPresent() <= System.TimeSpan.Zero)
        {
            fadingToEndScreen = true;
            Fader.instance.FadeOut(0.2f, false, () =>
            {
                fadingToEndScreen = false;
                HUDManager.instance.GoToScreen(global::HUDManager.Screen.PresentCollect);
            });
        }
        else if (GameData.IsTrialAvailable() && VehicleTrialScreen.SetupTrialOffer())
        {
            GoToScreen(Screen.VehicleTrial);
        }
        else
        {
            GoToScreen(Screen.GameOver);
        }
    }
    void Paused()
    {
        GoToScreen(GameManager.instance.paused ? Screen.Pause : Screen.Game);
    }

    void Screenshot()
    {
        if(GameManager.instance.playerVehicle.crashed == true || BrakesReplayManager.PlayingReplay() == true)
        {
            GoToScreen(GameManager.instance.screenshotMode ? Screen.Screenshot : Screen.Crashed);
        }
        else
        {
            GoToScreen(GameManager.instance.screenshotMode ? Screen.Screenshot : Screen.Game);
        }
    }

    public void GoToScreen(Screen screenId)
    {
        // Picking the current screen again does nothing, so no analytics event is sent.
        if(screenId == currentScreen) return;

        if (currentScreen > Screen.None)
        {
            // Prepare for transition out
            screens[(int)currentScreen].SetActive(false);
        }
        lastScreen = currentScreen;
        currentScreen = screenId;
        if(screenId > Screen.None)
        {
            // Prepare for transition in
            screens[(int)screenId].SetActive(true);
            Analytics.OpenScreen(screenId.ToString());
        }
        // Clears any pending start-screen request once a switch has happened.
        goToScreen = Screen.Start;
    }
}
