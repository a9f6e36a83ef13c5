using System;
using System.Collections.Generic;
using UnityEngine;

// The addresses of the game's online content, as the game's server lists them in <server>/config.json.
// The server's base address is a setting: the BRAKES_SERVER environment variable, else the "server" key of
// the TextAsset <ResourceRoot>/CloudConfig (shipped empty). With no server, or when it can't be reached,
// GetCurrent answers a config with no addresses and the callers leave out what they would fetch.
// Addresses in config.json may be relative to it.
public class CloudConfig
{
	public const string ServerVariable = "BRAKES_SERVER";

	public string translationPatchConfigUri;
	public string messagesFolderUri;
	public string missionsConfigUri;
	public string xpromoconfigUri;
	// The remote settings that CloudSettings reads: a JSON object of keys and values.
	public string settingsUri;
	// A replay's address, with {0} for its id.
	public string replayFetchUri;
	// Where a shared replay is put, with {0} for its new id.
	public string replaySubmitUri;

	static DownloadCache cache;

	static string ServerAddress
	{
		get
		{
			var server = Environment.GetEnvironmentVariable(ServerVariable);
			if (string.IsNullOrEmpty(server))
			{
				var asset = Resources.Load<TextAsset>(Global.ResourceRoot + "/CloudConfig");
				var json = asset != null ? MiniJSON.Json.Deserialize(asset.text) as Dictionary<string, object> : null;
				object value;
				if (json != null && json.TryGetValue("server", out value))
					server = value as string;
			}
			return string.IsNullOrEmpty(server) ? null : server.TrimEnd('/');
		}
	}

	public static void GetCurrent(Action<CloudConfig> callback)
	{
		var server = ServerAddress;
		if (server == null)
		{
			callback(new CloudConfig());
			return;
		}
		if (cache == null)
			cache = new DownloadCache("cloudconfig", true);
		var configUri = server + "/config.json";
		cache.FetchText(configUri, (text) =>
		{
			callback(Parse(configUri, text));
		});
	}

	static CloudConfig Parse(string configUri, string text)
	{
		var config = new CloudConfig();
		var json = MiniJSON.Json.Deserialize(text) as Dictionary<string, object>;
		if (json == null)
			return config;
		config.translationPatchConfigUri = Read(json, "translationPatchConfigUri", configUri);
		config.messagesFolderUri = Read(json, "messagesFolderUri", configUri);
		config.missionsConfigUri = Read(json, "missionsConfigUri", configUri);
		config.xpromoconfigUri = Read(json, "xpromoconfigUri", configUri);
		config.settingsUri = Read(json, "settingsUri", configUri);
		config.replayFetchUri = Read(json, "replayFetchUri", configUri);
		config.replaySubmitUri = Read(json, "replaySubmitUri", configUri);
		return config;
	}

	// The address under the key, made absolute against the config's own.
	static string Read(Dictionary<string, object> json, string key, string configUri)
	{
		object value;
		var text = json.TryGetValue(key, out value) ? value as string : null;
		if (string.IsNullOrEmpty(text))
			return null;
		if (text.Contains("://"))
			return text;
		return configUri.Substring(0, configUri.LastIndexOf('/') + 1) + text.TrimStart('/');
	}

	/// <summary>The address of the replay with the id; null if the server has no replays.</summary>
	public static void GetReplayFetchUri(string replayId, Action<string> callback)
	{
		GetCurrent((config) =>
		{
			if (config == null || string.IsNullOrEmpty(config.replayFetchUri) || string.IsNullOrEmpty(replayId))
			{
				callback(null);
				return;
			}
			callback(config.replayFetchUri.Replace("{0}", Uri.EscapeDataString(replayId)));
		});
	}

	/// <summary>Whether the server takes replays.</summary>
	public static void GetReplaySubmitAvailable(Action<bool> callback)
	{
		GetCurrent((config) =>
		{
			callback(config != null && !string.IsNullOrEmpty(config.replaySubmitUri));
		});
	}
}
