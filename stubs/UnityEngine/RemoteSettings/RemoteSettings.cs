// Stand-in for Unity Remote Settings (UnityEngine.RemoteSettings), written from its caller
// AdConfiguration.cs. Nothing is fetched from a server: the settings are the JSON object in
// remote-settings.json in the data folder (Engine.dataPath), read when first asked for in that folder
// and again on ForceUpdate; with no file every Get answers its default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class RemoteSettings
	{
		public delegate void UpdatedEventHandler();

		/// <summary>Raised when a fresh set of settings has been read.</summary>
		public static event UpdatedEventHandler Updated;

		public const string FileName = "remote-settings.json";

		static Dictionary<string, JsonElement> settings;
		static string readFrom;

		static Dictionary<string, JsonElement> Settings
		{
			get
			{
				var file = Path.Combine(Engine.dataPath, FileName);
				if (settings == null || readFrom != file)
					Read(file);
				return settings;
			}
		}

		static void Read(string file)
		{
			readFrom = file;
			settings = new Dictionary<string, JsonElement>();
			if (!File.Exists(file))
				return;
			try
			{
				using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
					foreach (var p in doc.RootElement.EnumerateObject())
						settings[p.Name] = p.Value.Clone();
			}
			catch (JsonException e)
			{
				Debug.LogWarning("RemoteSettings: " + file + " is not a JSON object: " + e.Message);
			}
		}

		/// <summary>Reads the file again and raises Updated.</summary>
		public static void ForceUpdate()
		{
			Read(Path.Combine(Engine.dataPath, FileName));
			Updated?.Invoke();
		}

		public static bool GetBool(string key, bool defaultValue = false)
		{
			JsonElement v;
			if (!Settings.TryGetValue(key, out v))
				return defaultValue;
			return v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : defaultValue;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			JsonElement v;
			int i;
			return Settings.TryGetValue(key, out v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out i) ? i : defaultValue;
		}

		public static float GetFloat(string key, float defaultValue = 0f)
		{
			JsonElement v;
			return Settings.TryGetValue(key, out v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
		}

		public static string GetString(string key, string defaultValue = "")
		{
			JsonElement v;
			return Settings.TryGetValue(key, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
		}
	}
}
