/*
 * Runs the missions screen. On enable it first settles any owed reward or due daily reset, then
 * builds one MissionStub per mission from MissionsSystem callbacks. It also fills the progress
 * bars, the reward header and the countdown. Coin and mile rewards raised by BrakesMissions become
 * popups that are shown one at a time through a queue, and each confirmed popup adds to running
 * totals. OnDisable pays those totals out: coins with a delayed bling, and miles on the world map.
 * The stubs are destroyed on disable and rebuilt whenever the missions config changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MissionScreen : MonoBehaviour
{
    public const string MISSION_ICON_PATH = "Common/MissionIcons";

    /// <summary>
    /// AllocateMissionList sizes this array, and missionIndex is the next slot FillMissionStub
    /// writes. DestroyMissions resets both.
    /// </summary>
    MissionStub[] missions = null;
    /// <summary>
    /// Holds reward popups that arrive while the dialog is already showing.
    /// </summary>
    Queue<MissionRewardStub> missionUpdateQueue = new Queue<MissionRewardStub>();

    DateTime timeTillReset = DateTime.MinValue;

    Transform missionsContentRoot;
    Transform missionStubTemplate;
    int missionIndex = 0;
    
    HUDManager.Screen lastScreen;
    Button backBtn;

    ScrollRect missionsScroller;
    ScrollRect ranksScroller;
    RectTransform missionsContentRect;
    RectTransform ranksContentRect;

    PopupDialog rewardCollectionPopup;

    GameObject rewardCoinsObj;
    GameObject rewardMilesObj;

    Text rewardCoinsText;
    Text rewardMilesText;

    GameObject rewardObj;

    // private
    DynamicDialog missionSystemDialog;
    /// <summary>
    /// Totals from confirmed reward popups. They are paid out and zeroed in OnDisable.
    /// </summary>
    int coinsToBlingOnExit;
    int milesToGiveOnExit;

    Text timerText;
    Text timerTitle;
    Text missionsCompleteText;

    GameObject timerObj;

    /// <summary>
    /// Counted during FillScreen from mission ratios of at least 1.
    /// </summary>
    int completedMissions;

    DynamicIndexedPool<Transform> progressBars;

    void Awake()
    {
        backBtn = transform.Find("Back").GetComponent<Button>();
        backBtn.onClick.AddListener(Back);

        missionsScroller = transform.Find("Scrollview").GetComponent<ScrollRect>();
        missionsContentRoot = transform.Find("Scrollview/Viewport/Content");
        missionsContentRect = missionsContentRoot.GetComponent<RectTransform>();
        missionStubTemplate = missionsContentRoot.Find("Item");
        // The template stays hidden, so only its clones appear in the list.
        missionStubTemplate.gameObject.SetActive(false);

        rewardCollectionPopup = transform.Find("MissionsCompleteDialog").GetComponent<PopupDialog>();

        rewardCoinsObj = transform.Find("Header/Rewards/Coins").gameObject;
        rewardCoinsText = transform.Find("Header/Rewards/Coins/Text").GetComponent<Text>();

        rewardMilesObj = transform.Find("Header/Rewards/Miles").gameObject;
        rewardMilesText = transform.Find("Header/Rewards/Miles/Text").GetComponent<Text>();

        rewardObj = transform.Find("Header/Rewards").gameObject;

        missionsCompleteText = transform.Find("Header/Info/Progress/Text").GetComponent<Text>();
        progressBars = new DynamicIndexedPool<Transform>(transform.Find("Header/Info/Progress/Bars/Bar"));

        timerText = transform.Find("Header/Info/Timer/Time").GetComponent<Text>();
        timerTitle = transform.Find("Header/Info/Timer/Title").GetComponent<Text>();
        timerObj = transform.Find("Header/Info/Timer").gameObject;

        missionSystemDialog = new DynamicDialog(transform.Find("MissionRewardPopup"));

        missions = null;
        missionIndex = 0;
    }

    void OnEnable()
    {
        BrakesMissions.onAddMissionCoins += onRewardedCoins;
        BrakesMissions.onAddMissionMiles += onRewardedMiles;

        MissionsSystem.onChangedMissionsConfig += ChangedMissionsConfig;

        // Stored so Back returns to the screen that opened this one.
        lastScreen = HUDManager.instance.GetLastScreen();

        // ProcessMissions may assign fresh missions, so it must run before FillScreen builds stubs
        // from them.
        ProcessMissions();
        FillScreen();

        Gamepad.SetFirstButtonForNavigation(backBtn);
    }

    void OnDisable()
    {
        BrakesMissions.onAddMissionCoins -= onRewardedCoins;
        BrakesMissions.onAddMissionMiles -= onRewardedMiles;

        MissionsSystem.onChangedMissionsConfig -= ChangedMissionsConfig;

        DestroyMissions();

        if (coinsToBlingOnExit > 0)
        {
            // The amount is copied to a local before the field is zeroed, so the delayed callback
            // still uses the value from this moment.
            int coins = coinsToBlingOnExit;

            coinsToBlingOnExit = 0;

            Global.After(new WaitForSeconds(0.2f), delegate { CoinBlinger.instance.SpawnBling(Vector2.zero, coins); });
            // When both coins and miles are owed, the map waits 2.4s so it opens after the coin
            // bling, which starts at 0.2s, and behind a fade.
            if (milesToGiveOnExit > 0)
            {
                int miles = milesToGiveOnExit;

                milesToGiveOnExit = 0;
                // Miles are shown only while the total travelled distance is below the furthest
                // distance in the theme map.
                if (GameData.GetTravelledDistanceTotal() < ThemeMapDatabase.instance.GetFurthestDistance())
                {
                    Global.After(new WaitForSeconds(2.4f), delegate
                    {
                        Fader.instance.FadeOut(0.25f, true, delegate { WorldMap.instance.ShowDistanceFromPurchase(miles); });
                    });
                }
            }
        }
        else if (milesToGiveOnExit > 0)
        {
            // With no coins to bling, the map is shown right away, without the delay or fade.
            int miles = milesToGiveOnExit;

            milesToGiveOnExit = 0;
            if (GameData.GetTravelledDistanceTotal() < ThemeMapDatabase.instance.GetFurthestDistance())
            {
                WorldMap.instance.ShowDistanceFromPurchase(miles);
            }
        }
    }

    void Update()
    {
        // The gamepad back button is ignored while any popup is open.
        if (Gamepad.GetButtonDown(Gamepad.Button.BACK) && !PopupDialog.anInstanceIsActive)
        {
            Back();
        }

        UpdateTimer();
    }

    void Back()
    {
        HUDManager.instance.GoToScreen(lastScreen);
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
    }

    /// <summary>
    /// Used when the owed-reward popup is declined, to leave the screen after 0.1s.
    /// </summary>
    IEnumerator ExitAfterDelay()
    {
        yield return new WaitForSeconds(0.1f);

        Back();
    }

    #region Missions
    void ProcessMissions()
    {
        if (MissionsSystem.HasHadMissionsAssignedBefore())
        {
            if (MissionsSystem.RewardOwed())
            {
                // A result of 1 claims the reward, and any other result leaves the screen.
                rewardCollectionPopup.Show(delegate (int v)
                {
                    if (v == 1)
                    {
                        ClaimReward();
                    }
                    else
                    {
                        StartCoroutine(ExitAfterDelay());
                    }
                });

                // The daily reset check is skipped here because ClaimReward performs it after
                // awarding.
                return;
            }

            // It's been a day since the last missions were assigned, so reset everything
            if (MissionsSystem.GetTimeSinceAssignedMissionsLast().Days >= 1)
            {
                // Missions more than a day old are cancelled before a new set is assigned.
                MissionsSystem.CancelAllMissions();
                RefreshMissions();
            }
        }
        else
        {
            // The first visit ever assigns missions immediately.
            RefreshMissions();
        }
    }

    void RefreshMissions()
    {
        MissionsSystem.RefreshActiveMissions(true);
        // The offered reward id comes from the last unlocked theme index plus one: index 2 gives
        // "ver1.3".
        MissionsSystem.SetOfferedReward("ver1." + (ThemeMapDatabase.instance.GetIndexOfLastUnlockedTheme() + 1));

        MissionsSystem.Save();
    }

    void FillScreen()
    {
        completedMissions = 0;

        // FillMissionStub writes into missions, so AllocateMissionList has to run before any stub
        // is filled.
        MissionsSystem.CreateAchievementStubs(AllocateMissionList, FillMissionStub);

        // Bars below completedMissions are lit. With 5 missions and 3 done, bars 0–2 are on and
        // 3–4 are off.
        for(int m = 0; m < Mathf.Max(progressBars.Count, missions.Length); m++)
        {
            progressBars[m].Get<Image>("On").enabled = m < completedMissions;
        }

        missionsCompleteText.text = string.Format("{0}/{1}", completedMissions, missions.Length);
        // The timer starts hidden and is shown only when no reward is owed and missions have been
        // assigned before.
        timerObj.SetActive(false);

        if (MissionsSystem.RewardOwed())
        {
            MissionsSystem.GetOwedRewards(AddRewardStub);
        }
        else
        {
            // With no reward owed, the header is cleared and then refilled with the offered
            // rewards, if there are any.
            ClearRewardStubs();

            if (MissionsSystem.RewardOffered())
            {
                MissionsSystem.GetOfferedRewards(AddRewardStub);

                timerTitle.text = Translation.Get("common.missions.timeleftcurrent");
            }
            else
            {
                timerTitle.text = Translation.Get("common.missions.timetillnew");
            }

            if (MissionsSystem.HasHadMissionsAssignedBefore())
            {
                timerObj.SetActive(true);
            }
        }
    }

    void AddRewardStub(string id, int qty)
    {
        // An id other than "coins" or "miles" makes the header visible but adds no row.
        rewardObj.SetActive(true);

        if (id == "coins")
        {
            rewardCoinsText.text = Translation.Format("reward.coins.desc", qty);
            rewardCoinsObj.SetActive(true);
        }
        else if (id == "miles")
        {
            rewardMilesText.text = Translation.Format("reward.miles.desc", qty);
            rewardMilesObj.SetActive(true);
        }
    }

    void ClearRewardStubs()
    {
        rewardObj.SetActive(false);
        rewardCoinsObj.SetActive(false);
        rewardMilesObj.SetActive(false);
    }

    void ClaimReward()
    {
        // The reward is awarded and saved before the reset check. The screen is then rebuilt
        // through ChangedMissionsConfig.
        MissionsSystem.AwardOwedReward();
        MissionsSystem.Save();

        // It's been a day since the last missions were assigned, so reset everything
        if (MissionsSystem.GetTimeSinceAssignedMissionsLast().Days >= 1)
        {
            RefreshMissions();
        }
        

        ChangedMissionsConfig();
    }

    void AllocateMissionList(int qty)
    {
        missions = new MissionStub[qty];
    }

    void FillMissionStub(string id, string name, string description, float ratio, string[] rewards, int[] qtys, string icon)
    {
        // Each mission gets a clone of the template under the scroll content.
        MissionStub stub = Instantiate(missionStubTemplate, missionsContentRoot.transform).GetComponent<MissionStub>();

        stub.gameObject.SetActive(true);

        // An empty icon name gives null, which leaves the template's sprite in place.
        Sprite missionImage = string.IsNullOrEmpty(icon) ? null : Resources.Load<Sprite>(MissionScreen.MISSION_ICON_PATH + "/" + icon);
        
        stub.SetValues(id, name, description, ratio, rewards, qtys, missionImage);

        // The number of calls must not exceed the qty given to AllocateMissionList, or this write
        // goes past the end of the array.
        missions[missionIndex++] = stub;

        if (ratio >= 1.0f)
        {
            completedMissions++;
        }
    }

    void DestroyMissions()
    {
        // Returns straight away when stubs were never built or were already destroyed, so a second
        // call does nothing.
        if (object.ReferenceEquals(null, missions)) return;

        for (int m = 0; m < missions.Length; m++)
        {
            // Slots left empty when fewer stubs were filled than allocated are skipped.
            if (object.ReferenceEquals(null, missions[m])) continue;
            Destroy(missions[m].gameObject);
        }

        missions = null;
        missionIndex = 0;
    }

    void ChangedMissionsConfig()
    {
        DestroyMissions();
        FillScreen();
    }

    void onRewardedCoins(int qty)
    {
        // The coins are credited only when the popup is dismissed, through the delegate called in
        // ProcessMissionResult.
        PushMissionReward(new MissionRewardStub(Translation.Format("reward.coins.desc", qty), null, delegate
        {
            coinsToBlingOnExit += qty;
        }));
    }

    void onRewardedMiles(int qty)
    {
        PushMissionReward(new MissionRewardStub(Translation.Format("reward.miles.desc", qty), null, delegate
        {
            milesToGiveOnExit += qty;
        }));
    }

    void PushMissionReward(MissionRewardStub update)
    {
        // Only one reward dialog is visible at a time, and later rewards wait in the queue.
        if (!missionSystemDialog.active)
        {
            ShowMissionSystemUpdate(update);
        }
        else
        {
            missionUpdateQueue.Enqueue(update);
        }
    }

    void ShowMissionSystemUpdate(MissionRewardStub update)
    {
        string headerText = Translation.Get("prizescreen.yougot");

        // The button result is ignored: any dismissal credits the reward.
        System.Action<int> onResult = delegate (int result)
        {
            ProcessMissionResult(update);
        };

        missionSystemDialog.Show(headerText, update.description, update.icon, false, onResult, Translation.Get("popup.okay"));
    }

    IEnumerator QueueNextMissionPopup()
    {
        // Waiting one frame shows the next dialog on the following frame rather than inside the
        // closing dialog's result callback.
        yield return null;

        ShowMissionSystemUpdate(missionUpdateQueue.Dequeue());
    }

    void ProcessMissionResult(MissionRewardStub stub)
    {
        // The reward is credited before the next queued popup is chained.
        stub.onReward();

        if (missionUpdateQueue.Count > 0)
        {
            StartCoroutine(QueueNextMissionPopup());
        }
    }

    void UpdateTimer()
    {
        if (MissionsSystem.HasHadMissionsAssignedBefore())
        {
            TimeSpan span = MissionsSystem.GetTimeTillAssignedMissionsRefresh();

            // Days are not shown, so 1 day 2h reads "02:00:00", and 3h 5m 9s reads "03:05:09".
            timerText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", span.Hours, span.Minutes, span.Seconds);
        }
    }
    #endregion

    /// <summary>
    /// Pairs a popup's text and icon with the action that adds its amount to the exit totals.
    /// </summary>
    private struct MissionRewardStub
    {
        public string description;
        public Sprite icon;
        public System.Action onReward;

        public MissionRewardStub(string text, Sprite image, System.Action onComplete)
        {
            description = text;
            onReward = onComplete;

            icon = image;
        }
    }
}
