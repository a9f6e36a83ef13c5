using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Settings the game's server can change without an update (power-up odds, game-over banners, which message
/// files to read). They are the JSON object at CloudConfig.settingsUri, kept by a DownloadCache and fetched
/// again once that copy expires. A key the server does not set, or any key when no server answers, gives the
/// default the caller passes. onRefresh is raised each time a fresh set has been read.
/// </summary>
public static class CloudSettings
{
	public static Action onRefresh;

	static Dictionary<string, object> settings = new Dictionary<string, object>();
	static DownloadCache cache;
	static DateTime expires = DateTime.MinValue;
	static bool refreshing;

	static bool expired { get { return expires != DateTime.MinValue && !refreshing && DateTime.UtcNow > expires; } }

	/// <summary>Reads the settings from the server (at start and again once they expire); onDone runs when they are in.</summary>
	public static void Refresh(Action onDone = null)
	{
		refreshing = true;
		CloudConfig.GetCurrent((config) => {
			if (config == null || string.IsNullOrEmpty(config.settingsUri))
			{
				Apply(null, DateTime.UtcNow.AddHours(1), onDone);
				return;
			}

			if (cache == null)
				cache = new DownloadCache("settings", false, -1, false);

			string uri = config.settingsUri;
			cache.FetchText(uri, (text) => {
				var json = string.IsNullOrEmpty(text) ? null : MiniJSON.Json.Deserialize(text) as Dictionary<string, object>;
				var expiry = cache.GetFileInfo(uri, true).expiry;
				DateTime minExpireTime = DateTime.UtcNow.AddMinutes(5);
				Apply(json, json == null ? DateTime.UtcNow.AddHours(1) : (expiry < minExpireTime ? minExpireTime : expiry), onDone);
			});
		});
	}

	static void Apply(Dictionary<string, object> json, DateTime expiry, Action onDone)
	{
		settings = json ?? new Dictionary<string, object>();
		expires = expiry;
		refreshing = false;
		if (onRefresh != null)
			onRefresh();
		if (onDone != null)
			onDone();
	}

	static bool TryGet(string key, out object value)
	{
		if (expired)
			Refresh();
		return settings.TryGetValue(key, out value) && value != null;
	}

	public static string GetString(string key, string defaultValue)
	{
		object value;
		if (!TryGet(key, out value))
			return defaultValue;
		if (value is string)
			return (string)value;
		if (value is bool)
			return (bool)value ? "true" : "false";
		if (value is long || value is double)
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		return defaultValue;
	}

	public static bool GetBoolean(string key, bool defaultValue)
	{
		object value;
		if (!TryGet(key, out value))
			return defaultValue;
		if (value is bool)
			return (bool)value;
		if (value is long)
			return (long)value != 0;
		bool parsed;
		if (value is string && bool.TryParse((string)value, out parsed))
			return parsed;
		return defaultValue;
	}

	public static float GetFloat(string key, float defaultValue)
	{
		object value;
		if (!TryGet(key, out value))
			return defaultValue;
		if (value is long || value is double)
			return Convert.ToSingle(value, CultureInfo.InvariantCulture);
		float parsed;
		if (value is string && float.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
			return parsed;
		return defaultValue;
	}
}
