/*
 * Reports app install and activation events to the Facebook Graph activities endpoint, and loads
 * avatar images into UI Images. OnLaunch checks whether an install was already recorded, requests
 * the advertising identifier, then runs a coroutine on Global.instance that posts an install event
 * when none is recorded and an activation event on each call. Both posts share the tracking fields
 * filled by FillFacebookTrackingData. The class is a lazily created singleton with a private
 * constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class Facebook {
    static Facebook _instance = null;

    Facebook() {}

    public static Facebook instance {
        get {
            if( _instance == null ) {
                _instance = new Facebook();
            }

            return _instance;
        }
    }

    /// <summary>
    /// The advertiser id is sent only when tracking is enabled, while the tracking flag is always
    /// sent as 1 or 0; both bundle version fields carry Application.version.
    /// </summary>
    private void FillFacebookTrackingData(WWWForm data, string advertisingId, bool trackingEnabled) {
        if (trackingEnabled) {
            data.AddField("advertiser_id", advertisingId);
        }
        data.AddField("advertiser_tracking_enabled", trackingEnabled ? 1 : 0);
        data.AddField("application_tracking_enabled", 1);
        data.AddField("bundle_id", Application.identifier);
        data.AddField("bundle_version", Application.version);
        data.AddField("bundle_short_version", Application.version);
    }

    private IEnumerator OnLaunchReportToFacebook (string appid, bool newInstall, string advertisingId, bool trackingEnabled) {
        if (newInstall) {
            // Report Install
            WWWForm data = new WWWForm();
            FillFacebookTrackingData(data, advertisingId, trackingEnabled);
            data.AddField("event", "MOBILE_APP_INSTALL");
            UnityWebRequest www = UnityWebRequest.Post(string.Format("https://graph.facebook.com/{0}/activities", appid), data);
            yield return www.SendWebRequest();
            if (!www.isNetworkError && !www.isHttpError) {
                // The flag is stored only after a successful post, so a failed install report is
                // tried again on the next launch.
                PlayerPrefs.SetInt("Installed", 1);
                string result = www.downloadHandler.text;
            }
            www.Dispose();
        }
        // Report App Activity
        WWWForm data2 = new WWWForm();
        FillFacebookTrackingData(data2, advertisingId, trackingEnabled);

        data2.AddField("event", "CUSTOM_APP_EVENTS");
        List<object> customEvents = new List<object>();
        Dictionary<string, object> customEvent = new Dictionary<string, object>();
        customEvent.Add("_eventName", "fb_mobile_activate_app");
        // _logTime is whole seconds since the Unix epoch in UTC, truncated to int; for example
        // 90.7 seconds after the epoch gives 90.
        System.DateTime epochStart = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
        int cur_time = (int)(System.DateTime.UtcNow - epochStart).TotalSeconds;
        customEvent.Add("_logTime", cur_time);
        customEvents.Add(customEvent);

        // The custom events go out as a JSON array holding the single activation event object.
        data2.AddField("custom_events", MiniJSON.Json.Serialize(customEvents));
        UnityWebRequest www2 = UnityWebRequest.Post(string.Format("https://graph.facebook.com/{0}/activities", appid), data2);
        yield return www2.SendWebRequest();
        if (www2.isNetworkError) {
        } else {
            string result = www2.downloadHandler.text;
        }
        www2.Dispose();
    }

    public static void OnLaunch (string appId) {
        // Read before the asynchronous request so the delegate captures the state as it was at
        // launch.
        bool newInstall = !PlayerPrefs.HasKey("Installed");
        Application.RequestAdvertisingIdentifierAsync(
            delegate(string advertisingId, bool trackingEnabled, string errorMsg) {
                // errorMsg is not checked; the report starts with whatever id and tracking flag
                // the platform returned.
                Global.instance.StartCoroutine(instance.OnLaunchReportToFacebook(appId, newInstall, advertisingId, trackingEnabled));
            }
        );
    }

    public static void RegisterDeeplinkHandlers() {
        DeepLinks.RegisterDeeplinkHandler( "facebook", (string path, Dictionary<string, object> args) => {
            if( args.ContainsKey("token") ) {
            }
        } );
    }

    private IEnumerator BackgroundLoadFacebookAvatar( string url, Image destinationImage) {
        WWW www = new WWW(url);
        // Wait for download to complete
        yield return www;
        // assign texture
        Texture2D tex = new Texture2D(50,50,TextureFormat.RGB24, false);
        // LoadImageIntoTexture replaces the texture's 50x50 size with the downloaded image's
        // dimensions, so the rect below covers the whole image.
        www.LoadImageIntoTexture(tex);
        Rect rect = new Rect (0, 0, tex.width, tex.height);
        // A zero pivot places the sprite's origin at its bottom-left corner.
        Vector2 pivot = Vector2.zero;
        Sprite sprite= Sprite.Create(tex, rect, pivot);
        destinationImage.sprite = sprite;
        destinationImage.gameObject.SetActive (true);
    }

    public void LoadFacebookAvatar(string url, Image destinationImage) {
        Global.instance.StartCoroutine(BackgroundLoadFacebookAvatar(url, destinationImage));
    }
}
