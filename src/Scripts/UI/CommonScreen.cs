/*
 * Drives the in-game HUD overlay: the run distance, the thrown distance, the gap to a challenged
 * ghost replay, the coin counter, the crash-effect icon and timer, and feedback text. It
 * subscribes to game, vehicle, cutscene, trial and prize events in OnEnable and removes exactly
 * the same handlers in OnDisable. Update fades the crash icon in, drains the effect timer, and
 * refreshes the distance labels only on the Game and Crashed screens.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class CommonScreen : MonoBehaviour {

    public static CommonScreen instance;

    [NonSerialized]
    public Text driverDistanceLabel;
    [NonSerialized]
    public Text distanceLabel;
    [NonSerialized]
    public Text ghostDistanceLabel;
    private Text coinsLabel;

    private Animator myAnimator;
    public GameObject endScreenfade;
    private GameObject coinGlow;

    private int coinCount;

    /// <summary>
    /// Starts as NaN, so the first comparison in Update always differs and the label is written on
    /// the first eligible frame.
    /// </summary>
    private float distance = float.NaN;
    private float thrownDistance = float.NaN;

    private GameObject distanceObject;
    [NonSerialized]
    public GameObject coinsObject;
    [NonSerialized]
    public GameObject coinsObjectTarget;

    /// <summary>
    /// Once thrownDistanceShown is set, Update writes the thrown distance instead of the travelled
    /// distance. Nothing in this class clears it.
    /// </summary>
    private bool thrownDistanceShown;
    private bool animShown;

    private Transform crashEffectUI;
    private RectTransform crashEffectRect;
    private Image crashEffectTimer;
    private Image crashEffectIcon;
    public Sprite[] crashEffectSprites;

    private Text crashEffectMessage;
    private Animator crashEffectMessageAnim;

    private Text feedbackText;
    private Animator feedbackTextAnimator;
    private Animator coinPulseAnimator;

    /// <summary>
    /// All lookups use fixed child paths, and a missing child throws during Awake.
    /// </summary>
    void Awake()
    {
        instance = this;
        myAnimator = GetComponent<Animator>();

        endScreenfade = transform.Find("EndScreenFade").gameObject;
        driverDistanceLabel = transform.Find("DriverDistance").GetComponent<Text>();
        distanceLabel = transform.Find("Distance").GetComponent<Text>();
        ghostDistanceLabel = transform.Find("ChallengeDistance").GetComponent<Text>();
        coinsLabel = transform.Find("CoinRoot/Coin/Text").GetComponent<Text>();

        coinGlow = transform.Find("CoinRoot/CoinGlow").gameObject;
        UpdateCoinDisplay();

        distanceObject = distanceLabel.gameObject;
        
        coinsObject = transform.Find("CoinRoot").gameObject;
        coinPulseAnimator = coinsObject.GetComponent<Animator>();
        
        coinsObjectTarget = transform.Find("CoinRoot/Coin").gameObject;

        crashEffectUI = transform.Find("CrashEffectUI");
        crashEffectRect = crashEffectUI.GetComponent<RectTransform>();
        crashEffectTimer = crashEffectUI.Find("TimerUI/Timer").GetComponent<Image>();
        crashEffectIcon = crashEffectUI.Find("EffectIcon").GetComponent<Image>();
        crashEffectIcon.gameObject.SetActive(false);

        crashEffectMessageAnim = transform.Find("CrashEffectName").GetComponent<Animator>();
        crashEffectMessage = transform.Find("CrashEffectName/Text").GetComponent<Text>();

        feedbackTextAnimator = transform.Find("Feedback").gameObject.GetComponent<Animator>();
        feedbackText = feedbackTextAnimator.GetComponentInChildren<Text>();
    }

    /// <summary>
    /// Every += here has a matching -= in OnDisable; adding one without the other leaves a handler
    /// attached to a static event.
    /// </summary>
    private void OnEnable() {
        GameManager.onGameStarted += OnGameStarted;
        Vehicle.onVehicleCrashed += ShowThrownDistance;
        Vehicle.onVehicleCliffed += ShowThrownDistance;
        PrizeScreen.onCoinsChanged += UpdateCoinDisplay;
        GameOverScreen.onDisplayed += AnimateFinalScore;
        GameOverScreen.onDisplayed += DisableDistanceLabel;
        Cutscene.onCutSceneStarted += HideUI;
        Cutscene.onCutSceneEnded += ShowUI;
        VehicleTrialScreen.onTrialOpened += HideUI;
        VehicleTrialScreen.onTrialClosed += ShowUI;
        PrizeScreen.onPrizeScreenOpened += HideUI;
        PrizeScreen.onPrizeScreenClosed += ShowUI;
        BrakesReplayManager.onDisplayFeedbackText += DisplayFeedbackText;
    }

    private void OnDisable() {
        GameManager.onGameStarted -= OnGameStarted;
        Vehicle.onVehicleCrashed -= ShowThrownDistance;
        Vehicle.onVehicleCliffed -= ShowThrownDistance;
        PrizeScreen.onCoinsChanged -= UpdateCoinDisplay;
        GameOverScreen.onDisplayed -= AnimateFinalScore;
        GameOverScreen.onDisplayed -= DisableDistanceLabel;
        Cutscene.onCutSceneStarted -= HideUI;
        Cutscene.onCutSceneEnded -= ShowUI;
        VehicleTrialScreen.onTrialOpened -= HideUI;
        VehicleTrialScreen.onTrialClosed -= ShowUI;
        PrizeScreen.onPrizeScreenOpened -= HideUI;
        PrizeScreen.onPrizeScreenClosed -= ShowUI;
        BrakesReplayManager.onDisplayFeedbackText -= DisplayFeedbackText;
    }

    public void ToggleDistances(bool on) {
        distanceLabel.gameObject.SetActive(on);
        driverDistanceLabel.gameObject.SetActive(on);
        // The ghost gap label appears only while a replay is being challenged.
        ghostDistanceLabel.gameObject.SetActive(on && BrakesReplayManager.ChallengingReplay());
    }

    public void DisableDistanceLabel() {
        ToggleDistances(false);
    }

    public void EnableDistanceLabel() {
        ToggleDistances(true);
    }

    public void ToggleCoin(bool on) {
        coinsObject.SetActive(on);
        coinGlow.SetActive(on);
    }

    private void ShowThrownDistance() {
        // Switches to the thrown-distance display only when challenging or recording a replay, and
        // hides the ghost gap label.
        if(!BrakesReplayManager.ChallengingReplay() && !BrakesReplayManager.RecordingReplay()) {
            return;
        }

        thrownDistanceShown = true;
        driverDistanceLabel.gameObject.SetActive(true);

        ghostDistanceLabel.gameObject.SetActive(false);
    }

    public void IncrementCoins(int amount) {
        // Adds to the local count without rereading GameData, so the label can run ahead of the
        // saved total until UpdateCoinDisplay is called again. The glow appears once the count
        // reaches 200.
        coinCount += amount;
        coinsLabel.text = coinCount.ToString();
        coinGlow.SetActive(coinCount >= 200);
        coinPulseAnimator.SetTrigger("Pulse");
    }

    public void UpdateCoinDisplay() {
        // Returns early until GameData has loaded, leaving the previous count on screen.
        if(!GameData.IsLoaded()) { return; }

        coinCount = GameData.GetTotalCoinCount();
        coinGlow.SetActive(coinCount >= 200);

        coinsLabel.text = coinCount.ToString();
    }

    private void AnimateFinalScore() {
        endScreenfade.SetActive(true);
        // The final-score animation is triggered only once in this component's lifetime, because
        // animShown is never reset.
        if(!animShown) {
            ShowUI();
            myAnimator.enabled = true;
            myAnimator.SetTrigger("ShowFinalScore");
            animShown = true;
        }
    }

    public void AnimationComplete() {
        // A new best over the distance recorded at game start shows the overall maximum; otherwise
        // the label shows this run's travelled distance.
        if(GameData.GetTravelledDistanceMax() > GameManager.instance.bestDistanceAtStart) {
            distanceLabel.text = GameData.GetTravelledDistanceMax().ToString("F0");
        } else {
            distanceLabel.text = GameData.travelledDistance.ToString("F0");
        }
    }

    private void OnGameStarted() {
        CrashEffect.Effect ce = GameManager.instance.currentCrashEffect;
        if(ce != CrashEffect.Effect.None) {
            EnableCrashEffectIcon(ce);
        }
 
        ghostDistanceLabel.gameObject.SetActive(BrakesReplayManager.ChallengingReplay());
    }

    public void EnableCrashEffectIcon(CrashEffect.Effect effect) {
        CrashEffect ceData = CrashEffect.GetEffectData(effect);
        crashEffectIcon.sprite = ceData.icon;
        crashEffectIcon.gameObject.SetActive(true);

        GameScreen.instance.DisplayPickupText(Translation.Get(ceData.pickupMessage));
        crashEffectMessage.text = Translation.Get(ceData.pickupMessage);

        // Starts the icon fade handled in Update.
        activatedIcon = true;
    }

    public void ShowCrashEffectTimer() {
        crashEffectUI.GetComponent<OscillatingMover>().enabled = true;
        crashEffectUI.Find("TimerUI").gameObject.SetActive(true);

        CERectPos = crashEffectRect.anchoredPosition;
    }

    private bool activatedIcon;
    private bool activatedTimer;
    private Vector2 CERectPos;
    private Color iconFade = new Color(1,1,1,0);
    private float timerDuration;

    /// <summary>
    /// Shows the effect name and arms the timer drain in Update. duration must be non-zero, because
    /// Update divides by it.
    /// </summary>
    public void ActivateCrashEffectTimer(float duration) {
        crashEffectMessage.gameObject.SetActive(true);
        crashEffectMessageAnim.SetTrigger("Reset");

        timerDuration = duration;
        activatedTimer = true;
    }

    private void Update() {
        if(activatedIcon) {
            // Alpha rises by 3 per second, so the icon goes from transparent to opaque in about a
            // third of a second.
            iconFade.a = Mathf.Min(iconFade.a + Time.deltaTime * 3, 1);
            crashEffectIcon.color = iconFade;

            if(iconFade.a == 1) {
                activatedIcon = false;
            }
        }

        if(activatedTimer) {
            // Drains the fill by deltaTime/duration; a full fill of 1 with a duration of 5 empties
            // in 5 seconds, then the effect UI is hidden.
            crashEffectTimer.fillAmount -= Time.deltaTime / timerDuration;
            if(crashEffectTimer.fillAmount <= 0) {
                activatedTimer = false;
                crashEffectUI.gameObject.SetActive(false);
            }
        }

        HUDManager.Screen screen = HUDManager.instance.GetCurrentScreen();

        // Everything below runs only on the Game and Crashed screens.
        if(screen != HUDManager.Screen.Game && screen != HUDManager.Screen.Crashed) { return; }
        
        if(!thrownDistanceShown) {
            float curDistance = GameData.travelledDistance;
            // The text is rewritten only when the value changes, which avoids rebuilding the label
            // every frame.
            if(distance != curDistance) {
                distance = curDistance;
                distanceLabel.text = distance.ToString("F0");
            }
        } else {
            float curThrownDistance = GameData.thrownDistance;
            if(thrownDistance != curThrownDistance) {
                thrownDistance = curThrownDistance;
                // Android does not grok "F0" format for explicitly positive/zero numbers.
                // It should be just as legitimate as it is for negative, but won't show without the explicit plus.
                if(thrownDistance > 0) {
                    driverDistanceLabel.text = "+" + thrownDistance.ToString("F0");
                } else {
                    driverDistanceLabel.text = thrownDistance.ToString("F0");
                }
            }
        }

        if(BrakesReplayManager.ChallengingReplay()) {
            // A ghost at 120 with the player at 95 gives a difference of 25, shown with the
            // "ghosts.behind" text. An equal or greater player distance uses "ghosts.ahead".
            float ghostDistanceDiff = Mathf.Abs(BrakesReplayManager.ghostReplay.distance - GameData.travelledDistance);
            ghostDistanceLabel.text = GameData.travelledDistance < BrakesReplayManager.ghostReplay.distance ?
                Translation.Format("ghosts.behind", ghostDistanceDiff.ToString("F0")) : Translation.Format("ghosts.ahead", ghostDistanceDiff.ToString("F0"));
        }
    }

    public void DisplayFeedbackText(string text) {
        feedbackText.text = text;
        // Reactivates the feedback object and retriggers its animation, so repeated messages
        // restart the animation.
        feedbackTextAnimator.gameObject.SetActive(true);
        feedbackTextAnimator.SetTrigger("Reset");
    }

    public void CloseEffectUI() {
        crashEffectMessage.gameObject.SetActive(false);
        crashEffectUI.gameObject.SetActive(false);
        // Hides the effect UI and stops the effect-name animator.
        crashEffectMessageAnim.enabled = false;
    }

    public void HideUI() {
        // Hides the end-screen fade, distance, coins and glow together. ShowUI restores only the
        // distance and coins, and the glow comes back through UpdateCoinDisplay.
        endScreenfade.SetActive(false);
        distanceObject.SetActive(false);
        coinsObject.SetActive(false);
        coinGlow.SetActive(false);
    }

    public void ShowUI() {            
        distanceObject.SetActive(true);
        coinsObject.SetActive(true);
        UpdateCoinDisplay();
    }
}
