using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#if UNITY_IOS
using UnityEngine.iOS;
using UnityEngine.Purchasing.Security;
#endif

#if UNITY_ANDROID
using UnityEngine.Purchasing.Security;
#endif

using UnityEngine.Analytics;
using UnityEngine.Purchasing;
using UnityEngine.SocialPlatforms;


public class AdMediation : UnityEngine.MonoBehaviour {
    public static int unityAdsAppId = 0;
    public static string supersonicAppKey = string.Empty;
    public static string chartboostAppID = string.Empty;
    public static string chartboostAppSignature = string.Empty;
    private static Action<string, int> rewardVideoResultCallback = null;
    private static Action rewardVideoClosedCallback = null;
    static bool bShouldTimeOut = false;
    public static bool bSupersonicStarted = false;
    static Action onBaseInit;
    public static Action<bool> onVideoAvailabilityChanged;
    public static Action HandleOnRewardedVideoInitSuccess;

    private void Start () {
        SupersonicInit();
    }

    static void RewardVideoResult(string rewardName, int rewardAmount) {
        var f = rewardVideoResultCallback;
        rewardVideoResultCallback = null;
        if (f != null) {
            f(rewardName, rewardAmount);
        }
    }

    static void RewardVideoClosed () {
        var f = rewardVideoClosedCallback;
        rewardVideoClosedCallback = null;
        if (f != null) {
            f();
        }
    }

    public static bool IsRewardedVideoAvailable () {
        if (!string.IsNullOrEmpty(supersonicAppKey)) {
            return IronSource.Agent.isRewardedVideoAvailable();
        }
        return false;
    }

    public static int GetRewardAmount (string placementName, int expectedReward = 0) {
        var p = IronSource.Agent.getPlacementInfo(placementName);
        return p != null ? p.getRewardAmount() : expectedReward;
    }
    
    public static void SetFakeAdProxy (GameObject proxy) {
    }
    

    public static void SetDefaultFakeAdDelay (float delay) {
    }
    

    static IEnumerator ShowRewardAdTimeout () {
        yield return new WaitForSecondsRealtime(8);
        yield return new WaitForEndOfFrame();

        if (bShouldTimeOut) {
            bShouldTimeOut = false;
            RewardVideoClosed();
            if (rewardVideoResultCallback != null) {
                RewardVideoResult("NoReward", 0);
                Analytics.AdvertisingEvent("rewardVideo", "supersonicNoReward");
            }
        }
    }

    public static void ShowRewardedVideo (Action<string, int> onReward, Action onClosed, string placementName, string rewardName, int rewardAmount) {
        rewardVideoResultCallback = onReward;
        rewardVideoClosedCallback = onClosed;
        bShouldTimeOut = true;
        Global.instance.StartCoroutine(ShowRewardAdTimeout());

        if (placementName != null) {
            IronSource.Agent.showRewardedVideo(placementName);
        }
        else {
            IronSource.Agent.showRewardedVideo();
        }
    }

    public static void SupersonicInit () {
        if (!bSupersonicStarted) {
            var gameObject = new GameObject("IronSourceEvents");
            gameObject.AddComponent<IronSourceEvents>();
            IronSourceConfig.Instance.setClientSideCallbacks(true);

            Application.RequestAdvertisingIdentifierAsync(delegate(string advertisingId, bool trackingEnabled, string errorMsg)
            {
                string userID = advertisingId;
                CallbacksSetup();
                InterstitialAd.CallbacksSetup();
                IronSource.Agent.setUserId(userID);
                IronSource.Agent.init(supersonicAppKey);
                IronSource.Agent.validateIntegration();
                IronSource.Agent.shouldTrackNetworkState(true);
            });
        }
        bSupersonicStarted = true;
    }

    public static void CallbacksSetup () {
        IronSourceEvents.onRewardedVideoAdOpenedEvent += OnRewardedVideoAdOpened;
        IronSourceEvents.onRewardedVideoAdRewardedEvent += OnRewardedVideoAdRewarded;
        IronSourceEvents.onRewardedVideoAdClosedEvent += OnRewardedVideoAdClosed;
        IronSourceEvents.onRewardedVideoAvailabilityChangedEvent += OnVideoAvailabilityChanged;
        IronSourceEvents.onRewardedVideoAdStartedEvent += OnVideoStart;
    }

    static void OnVideoAvailabilityChanged (bool available) {
        if (onVideoAvailabilityChanged != null) {
            onVideoAvailabilityChanged(available);
        }
    }

    static string identifierForVendor () {
        return "anon";
    }

    private void OnApplicationPause (bool isPaused) {
        if (!bSupersonicStarted) {
            return;
        }
        IronSource.Agent.onApplicationPause(isPaused);
    }

    static void OnRewardedVideoAdOpened () {
        bShouldTimeOut = false;
    }

    static void OnVideoStart () {
        bShouldTimeOut = false;
    }

    static void OnRewardedVideoAdRewarded (IronSourcePlacement isp) {
        RewardVideoResult(isp.getRewardName(), isp.getRewardAmount());
        Analytics.AdvertisingEvent("rewardVideo", "supersonicReward" + isp.getRewardName() + isp.getRewardAmount());
        Analytics.RewardAdSuccess();
    }

    static IEnumerator WaitForVideoAdReward () {
        yield return new WaitForSecondsRealtime(1);
        if (rewardVideoResultCallback != null) {
            RewardVideoResult("NoReward", 0);
            Analytics.AdvertisingEvent("rewardVideo", "supersonicNoReward");
        }
    }

    static void OnRewardedVideoAdClosed () {
        RewardVideoClosed();
        if (rewardVideoResultCallback != null) {
            Global.instance.StartCoroutine(WaitForVideoAdReward());
        }
    }
}
