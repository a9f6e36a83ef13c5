/*
 * Holds ad switches and game-count and second thresholds as static fields for other ad code,
 * letting Unity RemoteSettings overwrite them; Setup applies remote values at once and again on
 * each update.
 */
using UnityEngine;

public class AdConfiguration {
    public static bool banners = true;
    public static bool interstitials = true;
    public static bool russianAdNetworkAllowed = true;

    public static int minimumGames;
    public static int maximumGames;
    public static int maximumGamesFirstTime;
    public static int minimumSeconds;
    public static int maximumSeconds;
    public static int maximumSecondsFirstTime;

    public static void Refresh () {
    }

    /// <summary>
    /// Subscribes before the first manual read so no update is missed; calling Setup again would
    /// attach the handler a second time.
    /// </summary>
    public static void Setup () {
        RemoteSettings.Updated += HandleRemoteUpdate;
        HandleRemoteUpdate();
    }

    /// <summary>
    /// Each key defaults to the field's current value, so an absent key keeps the old value; the
    /// ints stay 0 until a key supplies them.
    /// </summary>
    static void HandleRemoteUpdate () {
        banners = RemoteSettings.GetBool("ads-banners", banners);
        interstitials = RemoteSettings.GetBool("ads-interstitials", interstitials);
        minimumGames = RemoteSettings.GetInt("ads-minimum_games", minimumGames);
        maximumGames = RemoteSettings.GetInt("ads-maximum_games", maximumGames);
        maximumGamesFirstTime = RemoteSettings.GetInt("ads-maximum_games_first_time", maximumGamesFirstTime);
        minimumSeconds = RemoteSettings.GetInt("ads-minimum_seconds", minimumSeconds);
        maximumSeconds = RemoteSettings.GetInt("ads-maximum_seconds", maximumSeconds);
        maximumSecondsFirstTime = RemoteSettings.GetInt("ads-maximum_seconds_first_time", maximumSecondsFirstTime);
        russianAdNetworkAllowed = RemoteSettings.GetBool("ads-russian_ad_network_allowed", russianAdNetworkAllowed);
    }
}
