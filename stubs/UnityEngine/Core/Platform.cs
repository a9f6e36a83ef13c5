// Stand-in for UnityEngine.Debug, Application and PlayerPrefs: the log goes to the console and to
// Engine.log, the application is an Android phone whose data folder is Engine.dataPath, and the
// player preferences are kept in a JSON file in that folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

	public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

	public static class Debug
	{
		/// <summary>
		/// Always true in this stub; in Unity it is true only in the Editor and in development
		/// builds.
		/// </summary>
		public static bool isDebugBuild { get { return true; } }

		static void Write(string kind, object message)
		{
			var line = kind + ": " + message;
			lock (Engine.log)
				Engine.log.Add(line);
			if (Engine.echoLog)
				Console.WriteLine(line);
		}

		public static void Log(object message) { Write("Log", message); }
		/// <summary>
		/// The context object is ignored here; Unity uses it to highlight that object in the Editor
		/// when the log entry is selected.
		/// </summary>
		public static void Log(object message, Object context) { Write("Log", message); }
		public static void LogFormat(string format, params object[] args) { Write("Log", string.Format(format, args)); }
		public static void LogWarning(object message) { Write("Warning", message); }
		public static void LogWarning(object message, Object context) { Write("Warning", message); }
		public static void LogWarningFormat(string format, params object[] args) { Write("Warning", string.Format(format, args)); }
		public static void LogError(object message) { Write("Error", message); }
		public static void LogError(object message, Object context) { Write("Error", message); }
		public static void LogErrorFormat(string format, params object[] args) { Write("Error", string.Format(format, args)); }
		public static void LogException(Exception exception) { Write("Exception", exception); }
		public static void LogException(Exception exception, Object context) { Write("Exception", exception); }

		public static void Assert(bool condition)
		{
			if (!condition)
				Write("Assert", "Assertion failed");
		}

		public static void Assert(bool condition, object message)
		{
			if (!condition)
				Write("Assert", message);
		}

		/// <summary>
		/// These draw calls do nothing in this stub; Unity draws the line or ray in the Scene view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
		public static void DrawRay(Vector3 start, Vector3 dir) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
	}

	public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

	public static class Application
	{
		/// <summary>The version the phone reports for the installed app.</summary>
		public static string version = "1.0";
		public static string identifier = "com.lorlerex.brakes";
		public static string productName = "Brakes";
		public static SystemLanguage systemLanguage = SystemLanguage.English;
		public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

		/// <summary>
		/// These values are fixed here, so the code always sees a focused Android player that is
		/// not the Editor; Unity reports the platform and state it is actually running in.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
		public static bool isMobilePlatform { get { return true; } }
		public static bool isFocused { get { return true; } }
		public static int targetFrameRate { get; set; } = -1;
		public static bool runInBackground { get; set; }
		public static string persistentDataPath { get { return Engine.dataPath; } }
		public static string temporaryCachePath
		{
			get
			{
				var path = Path.Combine(Engine.dataPath, "cache");
				Directory.CreateDirectory(path);
				return path;
			}
		}
		public static string dataPath { get { return AppContext.BaseDirectory; } }
		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

		/// <summary>Answers at once with the phone's advertising id; true when the request was made.</summary>
		public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback delegateMethod)
		{
			delegateMethod(AdvertisingIdentifier.id, AdvertisingIdentifier.trackingEnabled, string.Empty);
			return true;
		}

		/// <summary>
		/// The URL is only written to the log here; Unity hands it to the system to open, for
		/// example in a browser.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

		public static void Quit()
		{
			Debug.Log("Application.Quit");
			// Only a log line and Engine.quitRequested are set here; Unity shuts the player down.
			Engine.quitRequested = true;
		}
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, object> prefs;

		static string FilePath { get { return Path.Combine(Engine.dataPath, "playerprefs.json"); } }

		static Dictionary<string, object> Prefs
		{
			get
			{
				if (prefs == null)
					Reload();
				return prefs;
			}
		}

		internal static void Reload()
		{
			prefs = new Dictionary<string, object>();
			var file = FilePath;
			if (!File.Exists(file))
				return;
			using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
				foreach (var p in doc.RootElement.EnumerateObject())
				{
					var v = p.Value;
					if (v.ValueKind == JsonValueKind.String)
						prefs[p.Name] = v.GetString();
					else if (v.TryGetInt32(out int i) && !v.GetRawText().Contains("."))
						prefs[p.Name] = i;
					else
						prefs[p.Name] = v.GetSingle();
				}
		}

		public static void Save()
		{
			var tmp = new Dictionary<string, object>();
			foreach (var pair in Prefs)
				tmp[pair.Key] = pair.Value is float f ? (object)(double)f : pair.Value;
			File.WriteAllText(FilePath, JsonSerializer.Serialize(tmp));
		}

		static void Set(string key, object value)
		{
			Prefs[key] = value;
			// Each Set writes the whole file at once here; Unity keeps changes in memory until
			// Save is called or the application quits.
			Save();
		}

		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value ?? ""); }

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue)
		{
			object v;
			return Prefs.TryGetValue(key, out v) && v is int i ? i : defaultValue;
		}

		public static float GetFloat(string key) { return GetFloat(key, 0f); }
		public static float GetFloat(string key, float defaultValue)
		{
			object v;
			if (!Prefs.TryGetValue(key, out v))
				return defaultValue;
			return v is float f ? f : v is int i ? i : defaultValue;
		}

		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue)
		{
			object v;
			return Prefs.TryGetValue(key, out v) && v is string s ? s : defaultValue;
		}

		public static bool HasKey(string key) { return Prefs.ContainsKey(key); }

		public static void DeleteKey(string key)
		{
			if (Prefs.Remove(key))
				Save();
		}

		public static void DeleteAll()
		{
			Prefs.Clear();
			Save();
		}
	}
}
