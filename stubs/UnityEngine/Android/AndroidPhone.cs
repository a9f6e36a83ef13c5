// Stand-in for the Android phone that answers the Java calls the project makes (written from its
// callers: AndroidFramework.cs's wrappers, FileCache.cs, DraranorMessage.cs, GameData.cs). A table maps
// "class#method" (a leading '.' for a field) to an answer computed from real state: the app's folders
// are folders under the data folder (Engine.dataPath), the package name is Application.identifier,
// the locale country comes from this machine, toasts are logged. An unknown call logs a warning and
// answers the default value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
	public static class AndroidPhone
	{
		/// <summary>Build.VERSION.SDK_INT of the phone (Android 9).</summary>
		public static int sdkLevel = 28;

		/// <summary>The ISO 3166 country of the phone's locale, taken from this machine's settings.</summary>
		public static string country = SystemCountry();

		/// <summary>Features PackageManager.hasSystemFeature answers true for.</summary>
		public static readonly HashSet<string> systemFeatures = new HashSet<string> { "android.hardware.touchscreen" };

		const string Activity = "com.unity3d.player.UnityPlayerActivity";

		class Intent
		{
			public string action;
			public string package;
			public string type;
			public readonly List<string> categories = new List<string>();
			public readonly Dictionary<string, object> extras = new Dictionary<string, object>();
			public override string ToString()
			{
				return action + (package != null ? " " + package : "") + (type != null ? " " + type : "") + (categories.Count > 0 ? " " + string.Join(",", categories) : "")
					+ (extras.Count > 0 ? " {" + string.Join(", ", extras.Select(e => e.Key + "=" + e.Value)) + "}" : "");
			}
		}

		/// <summary>
		/// Writes append and reads advance a separate position from 0, so a written parcel reads
		/// back without the setDataPosition(0) that a real Android Parcel needs.
		/// </summary>
		class Parcel
		{
			public readonly List<object> values = new List<object>();
			public int position;

			public object Read()
			{
				return position < values.Count ? values[position++] : null;
			}
		}

		delegate object Reply(AndroidJavaObject self, object[] args);

		static readonly Dictionary<string, Func<object[], object>> constructors = new Dictionary<string, Func<object[], object>>
		{
			{ "android.content.Intent", a => new Intent { action = a.Length > 0 ? a[0] as string : null } },
			{ "java.util.ArrayList", a => new List<object>() },
			{ "android.os.Bundle", a => new Dictionary<string, object>() },
			{ "android.os.Binder", a => "binder" },
		};

		/// <summary>
		/// Several answers are fixed where a phone's vary. External storage is always mounted,
		/// bindService always fails and queryIntentServices always gives an empty list.
		/// runOnUiThread runs the runnable at once on the calling thread instead of posting it to
		/// Android's UI thread. startActivity and Toast.show only log. Parcel.recycle just empties
		/// and rewinds the parcel instead of returning it to Android's pool.
		/// </summary>
		static readonly Dictionary<string, Reply> answers = new Dictionary<string, Reply>
		{
			// Static members.
			{ "com.unity3d.player.UnityPlayer#.currentActivity", (s, a) => new AndroidJavaObject(Activity, null, false) },
			{ "android.os.Build$VERSION#.SDK_INT", (s, a) => sdkLevel },
			{ "android.os.Environment#getExternalStorageState", (s, a) => "mounted" },
			{ "android.os.Environment#getExternalStorageDirectory", (s, a) => File(ExternalStorage()) },
			{ "android.widget.Toast#makeText", (s, a) => new AndroidJavaObject("android.widget.Toast", a.Length > 1 ? a[1] as string : null, false) },
			{ "android.os.Parcel#obtain", (s, a) => new AndroidJavaObject("android.os.Parcel", new Parcel(), false) },
			{ "android.os.Bundle#.CREATOR", (s, a) => new AndroidJavaObject("android.os.Parcelable$Creator", "android.os.Bundle", false) },

			// The activity.
			{ Activity + "#getFilesDir", (s, a) => File(Path.Combine(Engine.dataPath, "files")) },
			{ Activity + "#getCacheDir", (s, a) => File(Application.temporaryCachePath) },
			{ Activity + "#getExternalCacheDir", (s, a) => File(Path.Combine(ExternalStorage(), "Android", "data", Application.identifier, "cache")) },
			{ Activity + "#getPackageName", (s, a) => Application.identifier },
			{ Activity + "#getPackageManager", (s, a) => new AndroidJavaObject("android.content.pm.PackageManager", null, false) },
			{ Activity + "#getResources", (s, a) => new AndroidJavaObject("android.content.res.Resources", null, false) },
			{ Activity + "#getIntent", (s, a) => new AndroidJavaObject("android.content.Intent", new Intent { action = "android.intent.action.MAIN", package = Application.identifier }, false) },
			{ Activity + "#runOnUiThread", (s, a) => { (a[0] as AndroidJavaRunnable)?.Invoke(); return null; } },
			{ Activity + "#startActivity", (s, a) => { Debug.Log("startActivity: " + (a[0] as AndroidJavaObject)?.state); return null; } },
			// No service of another app is installed, so nothing can be bound.
			{ Activity + "#bindService", (s, a) => false },
			{ Activity + "#unbindService", (s, a) => null },
			{ "android.content.res.Resources#getConfiguration", (s, a) => new AndroidJavaObject("android.content.res.Configuration", null, false) },
			{ "android.content.res.Configuration#.locale", (s, a) => new AndroidJavaObject("java.util.Locale", country, false) },
			{ "java.util.Locale#getCountry", (s, a) => (string)s.state ?? "" },
			{ "java.io.File#getAbsolutePath", (s, a) => (string)s.state },
			{ "android.content.pm.PackageManager#hasSystemFeature", (s, a) => systemFeatures.Contains(a[0] as string) },
			{ "android.content.pm.PackageManager#queryIntentServices", (s, a) => new AndroidJavaObject("java.util.ArrayList", new List<object>(), false) },
			{ "android.content.Intent#setPackage", (s, a) => { ((Intent)s.state).package = a[0] as string; return s; } },
			{ "android.content.Intent#addCategory", (s, a) => { ((Intent)s.state).categories.Add(a[0] as string); return s; } },
			{ "android.content.Intent#setType", (s, a) => { ((Intent)s.state).type = a[0] as string; return s; } },
			{ "android.content.Intent#putExtra", (s, a) => { ((Intent)s.state).extras[(string)a[0]] = Unwrap(a[1]); return s; } },
			{ "android.net.Uri#parse", (s, a) => new AndroidJavaObject("android.net.Uri", a[0] as string, false) },
			{ "android.widget.Toast#show", (s, a) => { Debug.Log("Toast: " + s.state); return null; } },

			// java.lang and java.util.
			{ "java.lang.Integer#intValue", (s, a) => s.state },
			{ "java.util.ArrayList#add", (s, a) => { ((List<object>)s.state).Add(Unwrap(a[0])); return true; } },
			{ "java.util.ArrayList#size", (s, a) => ((List<object>)s.state).Count },
			{ "java.util.ArrayList#get", (s, a) => ((List<object>)s.state)[(int)a[0]] },
			{ "java.util.ArrayList#isEmpty", (s, a) => ((List<object>)s.state).Count == 0 },

			// Bundles: a map from keys to values.
			{ "android.os.Bundle#containsKey", (s, a) => Map(s).ContainsKey((string)a[0]) },
			{ "android.os.Bundle#putStringArrayList", (s, a) => { Map(s)[(string)a[0]] = new List<object>((List<object>)((AndroidJavaObject)a[1]).state); return null; } },
			{ "android.os.Bundle#get", (s, a) => Lookup(s, a[0]) },
			{ "android.os.Bundle#getParcelable", (s, a) => Lookup(s, a[0]) as AndroidJavaObject },
			{ "android.os.Bundle#getInt", (s, a) => Lookup(s, a[0]) is int i ? i : 0 },
			{ "android.os.Bundle#getFloat", (s, a) => Lookup(s, a[0]) is float f ? f : 0f },
			{ "android.os.Bundle#getString", (s, a) => Lookup(s, a[0]) as string },
			{ "android.os.Bundle#getStringArrayList", (s, a) => Lookup(s, a[0]) is List<object> l ? new AndroidJavaObject("java.util.ArrayList", l, false) : null },
			{ "android.os.Bundle#writeToParcel", (s, a) => { Write(a[0], new Dictionary<string, object>(Map(s))); return null; } },
			{ "android.os.Parcelable$Creator#createFromParcel", (s, a) => new AndroidJavaObject("android.os.Bundle", ((Parcel)((AndroidJavaObject)a[0]).state).Read() as Dictionary<string, object> ?? new Dictionary<string, object>(), false) },

			// Parcels: values written in order and read back in order; reading past the end gives 0 or null.
			{ "android.os.Parcel#recycle", (s, a) => { ((Parcel)s.state).values.Clear(); ((Parcel)s.state).position = 0; return null; } },
			{ "android.os.Parcel#writeInterfaceToken", (s, a) => { Write(s, a[0]); return null; } },
			{ "android.os.Parcel#writeInt", (s, a) => { Write(s, a[0]); return null; } },
			{ "android.os.Parcel#writeLong", (s, a) => { Write(s, a[0]); return null; } },
			{ "android.os.Parcel#writeString", (s, a) => { Write(s, a[0]); return null; } },
			{ "android.os.Parcel#writeStrongBinder", (s, a) => { Write(s, a[0]); return null; } },
			{ "android.os.Parcel#readInt", (s, a) => ((Parcel)s.state).Read() is int i ? i : 0 },
			{ "android.os.Parcel#readString", (s, a) => ((Parcel)s.state).Read() as string },
			{ "android.os.Parcel#readException", (s, a) => ReadException((Parcel)s.state) },
			{ "android.os.Parcel#enforceInterface", (s, a) => EnforceInterface((Parcel)s.state, (string)a[0]) },

			// A plain Binder implements no transaction of its own.
			{ "android.os.Binder#transact", (s, a) => false },
		};

		internal static object Construct(string className, object[] args)
		{
			Func<object[], object> make;
			if (constructors.TryGetValue(className, out make))
				return make(args);
			// Unity throws an AndroidJavaException for a class it cannot construct; this stub logs
			// a warning and leaves the object with null state.
			Debug.LogWarning("AndroidJavaObject: the phone has no constructor " + className + "(" + args.Length + " args)");
			return null;
		}

		internal static object Call(AndroidJavaObject self, string member, object[] args)
		{
			return Answer(self.javaClass, self, member, args);
		}

		internal static object CallStatic(string className, string member, object[] args)
		{
			return Answer(className, null, member, args);
		}

		static object Answer(string className, AndroidJavaObject self, string member, object[] args)
		{
			Reply answer;
			if (answers.TryGetValue(className + "#" + member, out answer))
				return answer(self, args);
			// Unity throws an AndroidJavaException for a missing method or field; here the call
			// logs a warning and answers null, which Convert turns into default(T).
			Debug.LogWarning("AndroidJavaObject: the phone has no answer for " + className + (member.StartsWith(".") ? member : "." + member + "()"));
			return null;
		}

		internal static T Convert<T>(object value)
		{
			if (value == null)
				return default(T);
			if (value is T t)
				return t;
			if (typeof(T) == typeof(AndroidJavaObject))
				return (T)(object)Wrap(value);
			if (value is AndroidJavaObject jo && jo.state is T inner)
				return inner;
			try
			{
				return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				Debug.LogWarning("AndroidJavaObject: " + value + " is not a " + typeof(T).Name);
				return default(T);
			}
		}

		static AndroidJavaObject Wrap(object value)
		{
			if (value is int)
				return new AndroidJavaObject("java.lang.Integer", value, false);
			if (value is string)
				return new AndroidJavaObject("java.lang.String", value, false);
			if (value is List<object>)
				return new AndroidJavaObject("java.util.ArrayList", value, false);
			if (value is Dictionary<string, object>)
				return new AndroidJavaObject("android.os.Bundle", value, false);
			return new AndroidJavaObject(value.GetType().FullName, value, false);
		}

		static object Unwrap(object value)
		{
			var jo = value as AndroidJavaObject;
			return jo != null && (jo.javaClass == "java.lang.Integer" || jo.javaClass == "java.lang.String") ? jo.state : value;
		}

		static Dictionary<string, object> Map(AndroidJavaObject bundle)
		{
			return (Dictionary<string, object>)bundle.state;
		}

		static object Lookup(AndroidJavaObject bundle, object key)
		{
			object value;
			return Map(bundle).TryGetValue((string)key, out value) ? value : null;
		}

		static void Write(object parcel, object value)
		{
			((Parcel)((AndroidJavaObject)parcel).state).values.Add(Unwrap(value));
		}

		// A reply starts with 0 when the call threw nothing, else the exception code and its message.
		static object ReadException(Parcel parcel)
		{
			// Android throws the Java exception type the code stands for; this stub throws a plain
			// System.Exception carrying the code and the next value read as the message.
			var code = parcel.Read() is int i ? i : 0;
			if (code != 0)
				throw new Exception("java.lang.Exception (code " + code + "): " + parcel.Read());
			return null;
		}

		static object EnforceInterface(Parcel parcel, string name)
		{
			// Android reads a policy header ahead of the token; here the token is the first value,
			// matching writeInterfaceToken, which writes only the string.
			var token = parcel.Read() as string;
			if (token != name)
				throw new Exception("java.lang.SecurityException: Binder invocation to an incorrect interface (" + token + ", expected " + name + ")");
			return null;
		}

		static AndroidJavaObject File(string path)
		{
			Directory.CreateDirectory(path);
			return new AndroidJavaObject("java.io.File", path, false);
		}

		static string ExternalStorage()
		{
			return Path.Combine(Engine.dataPath, "sdcard");
		}

		// LANG / LC_ALL such as "en_US.UTF-8", else the machine's region; a phone always has one, "US" by default.
		static string SystemCountry()
		{
			foreach (var name in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
			{
				var value = System.Environment.GetEnvironmentVariable(name);
				if (string.IsNullOrEmpty(value))
					continue;
				var underscore = value.IndexOf('_');
				if (underscore > 0 && value.Length >= underscore + 3 && char.IsLetter(value[underscore + 1]) && char.IsLetter(value[underscore + 2]))
					return value.Substring(underscore + 1, 2).ToUpperInvariant();
			}
			try
			{
				var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
				if (region.Length == 2 && region != "IV")
					return region;
			}
			catch (ArgumentException)
			{
			}
			return "US";
		}
	}
}
