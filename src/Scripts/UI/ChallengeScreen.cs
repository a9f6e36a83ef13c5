/*
 * Shows a challenge prompt for a replay opened through a "replay" deep link. The registered
 * handler stores one pending load action, and that action runs only while the screen is enabled
 * and the cloud config reports that replay submission is available. Loading resolves a fetch
 * address and downloads and parses just the replay header to fill the info popup. When the player
 * picks view or challenge, it downloads the whole file under the same cache key, queues it with
 * BrakesReplayManager, and restarts the game behind a fade.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChallengeScreen : MonoBehaviour {

/// <summary>
/// Shared by the header step and the later full download: replay_id is the cache key and dataURL
/// the source for both fetches. Clear nulls all three together.
/// </summary>
private BrakesReplay replay;
private string dataURL;
private string replay_id;

public static ChallengeScreen instance;

private Image vehicleRender;
private Image costumeRender;
private Text vehicleName;
private Text costumeName;

private Text distanceText;
private Text themeText;

private Image themeIcon;

private DynamicDialog dynamicDialog;
private PopupDialog popup;
private PopupDialog feedback;
private Text feedbackText;

/// <summary>
/// True while either the replay info popup or the loading feedback popup is showing.
/// </summary>
public bool active { get{
    return popup.gameObject.activeSelf
        || feedback.gameObject.activeSelf;
}}

/// <summary>
/// Static, so every instance of the screen shares one cache. Only the first Awake that finds it
/// null constructs it.
/// </summary>
private static DownloadCache replayFilesCache = null;

#region Deep link

/// <summary>
/// Mirrors OnEnable/OnDisable, so the deep link handler knows whether to start loading now or leave
/// it for the next OnEnable.
/// </summary>
private static bool bActive;

/// <summary>
/// Holds at most one pending deep link. A second link that arrives before the first is processed
/// replaces it.
/// </summary>
private static System.Action<ChallengeScreen> onLoad;

public static void RegisterDeeplinkHandlers() {
    // The link path becomes the replay id and the args dictionary is ignored. The handler uses the
    // static instance only when bActive shows that the screen is enabled.
    DeepLinks.RegisterDeeplinkHandler("replay", (string path, System.Collections.Generic.Dictionary<string,object> args) => {
        onLoad = (ChallengeScreen s) => { s.FetchReplayMetaThenShowInfo(path); };
        if(bActive) {
            instance.PendDeeplinkCheck();
        }
    });
}

#endregion

#region Init

/// <summary>
/// Looks up a child by hierarchy path. A missing path makes Find return null, and GetComponent then
/// throws a NullReferenceException, so the prefab must contain every path Awake asks for.
/// </summary>
private T Get<T>(Transform root, string path) {
    return root.Find(path).GetComponent<T>();
}

private void SetButton(Transform root, string path, UnityEngine.Events.UnityAction action) {
    Get<Button>(root, path).onClick.AddListener(action);
}

void Awake() {
    instance = this;

    popup = Get<PopupDialog>(transform, "Root");

    feedback = Get<PopupDialog>(transform, "Feedback");
    feedbackText = Get<Text>(feedback.transform, "Dialog/Text");

    Transform root = transform.Find("Root/Dialog");
    vehicleRender = Get<Image>(root, "Equipped/Vehicle/Image");
    vehicleName = Get<Text>(root, "Equipped/Vehicle/Text");
    costumeRender = Get<Image>(root, "Equipped/Costume/Image");
    costumeName = Get<Text>(root, "Equipped/Costume/Text");
    distanceText = Get<Text>(root, "Info/Distance/Text");
    themeText = Get<Text>(root, "Info/Theme/Text");
    themeIcon = Get<Image>(root, "Info/Theme/Image");

    // The generic error dialog lives on a sibling object under the same parent, not under this
    // screen.
    dynamicDialog = new DynamicDialog(transform.parent.Find("DynamicDialog"));
    if (replayFilesCache == null) {
        replayFilesCache = new DownloadCache("replays", false, 10, false);
    }
}

private void OnEnable() {
    bActive = true;
    // Picks up a deep link that was registered while the screen was disabled.
    PendDeeplinkCheck();
}

private void OnDisable() {
    bActive = false;
    // Drops any half-loaded replay, so reopening the screen starts from an empty state.
    Clear();
}

private CanvasGroup cg;
private void EnableInteraction(bool on) {
    // The CanvasGroup is fetched on first use and cached afterwards.
    if(!cg) { cg = GetComponent<CanvasGroup>(); }
    cg.interactable = on;
}

#endregion

#region State

/// <summary>
/// Requires replay to hold at least a parsed header. It swaps the loading feedback for the
/// filled-in info popup.
/// </summary>
private void SetLoaded() {
    feedback.Dismiss();

    VehicleInfo vehicle = VehicleInfoSet.instance.GetData(replay.vehicleID);
    vehicleRender.sprite = ItemPreviewSystem.instance.CreateItemSprite(
        ItemPreviewSystem.ItemType.Vehicle, vehicle.index, 256);
    vehicleName.text = vehicle.label;

    CostumeItemInfo costume = CostumeInfoSet.instance.GetCostume(replay.costumeID);
    // driverID 0 renders the costume as a skier; any other value renders it as a snowboarder.
    ItemPreviewSystem.ItemType costumeType = replay.driverID==0 ? ItemPreviewSystem.ItemType.Skier : ItemPreviewSystem.ItemType.Snowboarder;
    costumeRender.sprite = ItemPreviewSystem.instance.CreateItemSprite(costumeType, costume.index, 256);
    costumeName.text = costume.label;

    // Pads to at least two digits, for example a distance of 7 shows as "07m".
    distanceText.text = string.Format("{0:00}m", replay.distance);
    BrakesThemeInfo theme = ThemeInfoSet.instance.data[replay.themeID] as BrakesThemeInfo;
    themeText.text = Translation.Get(theme.themeUIname);
    themeIcon.sprite = theme.themeIcon;

    // The popup's button index is passed to ResolveChallenge.
    popup.Show(ResolveChallenge);
}

private void SetLoading() {
    feedback.Show();
}

private void SetLoadingFeedback(string text) {
    feedbackText.text = text;
}

/// <summary>
/// The select sound plays for every result, including cancel (0).
/// </summary>
private void ResolveChallenge(int result) {
    AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

    if(result == 0) { return; } // Cancel

    // The full file is downloaded only after the player chooses. Result 1 queues the replay for
    // viewing and result 2 for challenging. Both then go through GoToGame, and so does any other
    // non-zero result, without queuing anything.
    DownloadFullReplay(delegate() {
        // Viewing
        if(result == 1) {
            BrakesReplayManager.ViewThisReplayNext(replay);
            Analytics.ReplayChallenge(true, false);
        }
        // Challenging
        else if(result == 2) {
            BrakesReplayManager.ChallengeThisReplayNext(replay);
            Analytics.ReplayChallenge(true, true);
        }

        GoToGame();
    });
}

private void UpdateState() {

}

#endregion

public static void GenerateAndShareLink(
    string linkURL,
    string subject,
    string messageFormat,
    Transform tform,
    string imagePath = "") {
    // messageFormat must contain a {0} placeholder, which receives the link. For example, "Race
    // me: {0}" becomes "Race me: " followed by the link.
    string message = string.Format(messageFormat, linkURL);
    Global.Share(tform, subject, message, imagePath);
}

#region UI internal

/// <summary>
/// Entry point for a deep link: it blocks input, shows the loading popup, and stores the id before
/// the asynchronous URI lookup.
/// </summary>
private void FetchReplayMetaThenShowInfo(string id) {
    EnableInteraction(false);
    SetLoading();
    SetLoadingFeedback(Translation.Get("onlinereplays.gettingmeta"));

    replay_id = id;
    CloudConfig.GetReplayFetchUri(replay_id, delegate(string fetchUrl) {
        dataURL = fetchUrl;

        // An empty or missing fetch address ends the flow with the generic error and resets state.
        if(string.IsNullOrEmpty(dataURL)) {
            EnableInteraction(true);
            ShowErrorMsg(BaseReplay.Error.Unknown);
            Clear();
            return;
        }

        // Just need header for this screen; the rest we'll download later
        replayFilesCache.FetchBytes(replay_id, dataURL, 0, BrakesReplay.GetHeaderLength() - 1, OnReplayDataFetch);
    });
}

/// <summary>
/// Callback for the header fetch. Input is re-enabled on every path, whether the outcome is
/// success, a null download or a parse failure.
/// </summary>
private void OnReplayDataFetch(byte[] data) {
    if(data == null) {
        ShowErrorMsg(BaseReplay.Error.Unknown);
        Clear();
    } else {
        replay = new BrakesReplay();
        // The true argument accompanies these header-only bytes; DownloadFullReplay passes false
        // with the whole file.
        if(replay.LoadDataFromMemory(data, true)) {
            SetLoaded();
            UpdateState();
        } else {
            ShowErrorMsg(replay.GetError());
            // Unlike the null-data path, a parse failure also hides both popups through
            // DismissAll.
            DismissAll();
        }
    }

    EnableInteraction(true);
}

private void ShowErrorMsg(BaseReplay.Error error) {
    // None and Unknown share the generic message. RulesHashError and NewerVersion offer an update,
    // where result 0 opens the store and any other result dismisses. Error values without a case
    // show nothing.
    switch(error) {
    case BaseReplay.Error.None:
    case BaseReplay.Error.Unknown: {
        dynamicDialog.Show("Error", Translation.Get("onlinereplays.Unknown"), null, false, (int result) => { DismissAll(); }, Translation.Get("popup.okay"));
    } break;
    case BaseReplay.Error.RulesHashError: {
        dynamicDialog.Show("Error", Translation.Get("onlinereplays.RulesHashError"), (int result) => { if(result == 0) { Global.GoToStore(null); } else { DismissAll(); } }, Translation.Get("onlinereplays.update"), Translation.Get("popup.cancel"));
    } break;
    case BaseReplay.Error.NewerVersion: {
        dynamicDialog.Show("Error", Translation.Get("onlinereplays.NewerVersion"), (int result) => { if(result == 0) { Global.GoToStore(null); } else { DismissAll(); } }, Translation.Get("onlinereplays.update"), Translation.Get("popup.cancel"));
    } break;
    case BaseReplay.Error.OlderVersion: {
        dynamicDialog.Show("Error", Translation.Get("onlinereplays.OlderVersion"), (int result) => { DismissAll(); }, Translation.Get("popup.okay"));
    } break;
    case BaseReplay.Error.WrongVersion: {
        dynamicDialog.Show("Error", Translation.Get("onlinereplays.versionmajorwrong"), (int result) => { DismissAll(); }, Translation.Get("popup.okay"));
    } break;
    default:
        break;
    }
}

private void DownloadFullReplay(System.Action OnComplete) {
    EnableInteraction(false);
    SetLoading();
    SetLoadingFeedback(Translation.Get("onlinereplays.gettingfile"));

    // Uses the same replay_id and dataURL as the header request, so the cache key matches the
    // earlier partial fetch.
    replayFilesCache.FetchBytes(replay_id, dataURL, delegate(byte[] replayData) {
        // Check file was properly downloaded
        if(replayData == null) {
            ShowErrorMsg(BaseReplay.Error.Unknown);
            Clear();
        } else {
            replay = new BrakesReplay();
            if(replay.LoadDataFromMemory(replayData, false)) {
                // Set on the freshly parsed replay before OnComplete hands it to
                // BrakesReplayManager.
                replay.WasDownloaded = true;
                OnComplete();
            } else {
                ShowErrorMsg(replay.GetError());
                Clear();
            }
        }

        EnableInteraction(true);
    });
}

#endregion

#region UI events

/// <summary>
/// Hides both popups and resets the replay state.
/// </summary>
private void DismissAll() {
    popup.Dismiss();
    feedback.Dismiss();
    Clear();
}

#endregion

#region Game events

private void PendDeeplinkCheck() {
    if(null == onLoad) { return; }

    // Copies and then clears onLoad, so each deep link is attempted once. If submission is
    // unavailable, the link is simply dropped.
    System.Action<ChallengeScreen> load = onLoad; // the answer may come after onLoad is cleared
    CloudConfig.GetReplaySubmitAvailable(delegate(bool canSubmit) { if(canSubmit) { load(this); } });
    onLoad = null;
}

private void Clear() {
    dataURL = null;
    replay_id = null;
    replay = null;
}

private void GoToGame() {
    // The screen switch, the restart and the popup cleanup all happen while the screen is faded
    // out, and then it fades back in over 0.5 seconds.
    Fader.instance.FadeOut(0.5f, false, delegate() {
        HUDManager.instance.GoToScreen(HUDManager.Screen.Game);
        StartScreen.quickRestart = true;
        GameManager.instance.Restart(false, true, false);

        DismissAll();
 
        Fader.instance.FadeIn(0.5f, false, null);
    });
}

#endregion
}
