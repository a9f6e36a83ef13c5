/*
 * Keeps one AdMob BannerView, created and loaded on the first ShowBanner call and reused
 * afterward. bActive records whether the game wants the banner visible; the load callback uses it
 * with AdConfiguration.banners to show or hide the banner once an ad arrives.
 */
using System;
using GoogleMobileAds.Api;
using UnityEngine;

public class BannerAd {
    static BannerView bannerView;
    static bool bActive = false;

    public const int POSITION_TOP = 0;
    public const int POSITION_BOTTOM = 1;

    public const int TYPE_STANDARD = 0;
    public static string admobBannerAdUnit = string.Empty;
    public static string yandexAdID = string.Empty;
    static int position = -1;

    /// <summary>
    /// A load can finish after RemoveBanner or after banners are switched off remotely, so
    /// visibility follows bActive here rather than always showing.
    /// </summary>
    public static void HandleOnAdLoaded (object sender, EventArgs args) {
        MonoBehaviour.print("HandleAdLoaded event received");

        if (!AdConfiguration.banners) {
            bActive = false;
        }

        if (bActive) {
            bannerView.Show();
        }
        else {
            bannerView.Hide();
        }
    }

    /// <summary>
    /// Each failure schedules another load 30 seconds later through Global.After.
    /// </summary>
    public static void HandleOnAdFailedToLoad (object sender, AdFailedToLoadEventArgs args) {
        MonoBehaviour.print("HandleFailedToReceiveAd event received with message: " + args.Message);
        Global.After(new WaitForSeconds(30), delegate {
            var request = new AdRequest.Builder().Build();
            bannerView.LoadAd(request);
        });
    }

    public static void HandleOnAdOpened (object sender, EventArgs args) {
        MonoBehaviour.print ("HandleAdOpened event received");
    }

    public static void HandleOnAdClosed (object sender, EventArgs args) {
        MonoBehaviour.print ("HandleAdClosed event received");
    }

    public static void HandleOnAdLeavingApplication (object sender, EventArgs args) {
        MonoBehaviour.print ("HandleAdLeftApplication event received");
    }

    /// <summary>
    /// Does nothing while remote settings disable banners. position is cast straight to AdPosition.
    /// </summary>
    public static void ShowBanner (int type, int position) {
        if (!AdConfiguration.banners) {
            return;
        }

        // An existing view is moved only when the requested position differs from the stored one.
        if (bannerView != null && position != BannerAd.position) {
            bannerView.SetPosition((AdPosition) position);
            BannerAd.position = position;
        }

        if (bannerView == null) {
            BannerAd.position = position;
            bannerView = new BannerView(admobBannerAdUnit, AdSize.Banner, (AdPosition) position);
            // Register for ad events.
            bannerView.OnAdLoaded += HandleOnAdLoaded;
            bannerView.OnAdFailedToLoad += HandleOnAdFailedToLoad;
            bannerView.OnAdOpening += HandleOnAdOpened;
            bannerView.OnAdClosed += HandleOnAdClosed;
            bannerView.OnAdLeavingApplication += HandleOnAdLeavingApplication;
            // Load a banner ad.
            var request = new AdRequest.Builder().Build();
            bannerView.LoadAd(request);
        }

        // Show runs even while the first ad is still loading; HandleOnAdLoaded shows it again when
        // the ad arrives.
        bActive = true;
        // Display the banner.
        bannerView.Show();
    }

    /// <summary>
    /// The view is hidden but kept, so the next ShowBanner reuses it.
    /// </summary>
    public static void RemoveBanner () {
        if (bannerView != null) {
            bannerView.Hide();
        }
        bActive = false;
    }
}
