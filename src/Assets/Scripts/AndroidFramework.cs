/*
 * Thin C# wrappers that mirror Android Java classes through Unity's AndroidJavaClass and
 * AndroidJavaObject bridge, each keeping its Java reference in jo and forwarding calls by Java
 * method name. Class handles and a few values are fetched lazily and cached in fields.
 * ServiceConnection and Binder derive from AndroidJavaProxy so Java can call back into C#: binding
 * a service yields an IBinder whose transact sends Parcel data and reply objects, and Binder
 * routes incoming transactions to an overridable onTransact. Bundle and Parcel wrap the key-value
 * and serialization objects those calls carry.
 */
using System;
using UnityEngine;

namespace android.os {
    public static class Environment {
        /// <summary>
        /// Created on the first getClass call and reused for every later static call, so the Java
        /// class lookup happens once.
        /// </summary>
        private static AndroidJavaClass clazz;

        public static AndroidJavaClass getClass () {
            if (clazz == null) {
                clazz = new AndroidJavaClass("android.os.Environment");
            }
            return clazz;
        }

        public static string getExternalStorageState () {
            return Environment.getClass().CallStatic<string>("getExternalStorageState");
        }

        public static AndroidJavaObject getExternalStorageDirectory () {
            return Environment.getClass().CallStatic<AndroidJavaObject>("getExternalStorageDirectory");
        }
    }

    public static class Build {
        /// <summary>
        /// -1 means not yet read; SDK_INT is positive, so the first call queries Java and every
        /// later call returns the cached number.
        /// </summary>
        private static int sdkVersion = -1;

        public static int GetSdkVersion () {
            if (sdkVersion < 0) {
                using (AndroidJavaClass clazz = new AndroidJavaClass("android.os.Build$VERSION")) {
                    sdkVersion = clazz.GetStatic<int>("SDK_INT");
                }
            }
            return sdkVersion;
        }
    }

    /// <summary>
    /// Wraps a Java IBinder, such as the one handed to ServiceConnection.onServiceConnected; the
    /// constants carry the values of the matching android.os.IBinder constants.
    /// </summary>
    public class IBinder {
        public AndroidJavaObject jo;
        public const int FIRST_CALL_TRANSACTION = 1;
        public const int LAST_CALL_TRANSACTION = 16777215;
        public const int INTERFACE_TRANSACTION = 1598968902;
        public const int FLAG_ONEWAY = 1;

        public IBinder (AndroidJavaObject obj) {
            this.jo = obj;
        }

        /// <summary>
        /// Passes the underlying Java parcels, so data must be filled before the call and reply is
        /// read afterward; the result is Java's return value.
        /// </summary>
        public bool transact (int code, Parcel data, Parcel reply, int flags) {
            return jo.Call<bool>("transact", code, data.jo, reply.jo, flags);
        }
    }

    /// <summary>
    /// Presents a C# object to Java as an android.os.IBinder; token is a real Java Binder that
    /// handles every transaction code this class does not take itself.
    /// </summary>
    public class Binder : AndroidJavaProxy {
        public AndroidJavaObject token;

        public Binder () : base("android.os.IBinder") {
            this.token = new AndroidJavaObject("android.os.Binder");
        }

        /// <summary>
        /// Java calls this through the proxy by name. Codes from FIRST_CALL_TRANSACTION (1) to
        /// LAST_CALL_TRANSACTION (16777215) reach onTransact with the raw parcels wrapped; any
        /// other code, such as INTERFACE_TRANSACTION, goes straight to token. Example: code 3
        /// reaches onTransact, code 0 goes to token.
        /// </summary>
        bool transact (int code, AndroidJavaObject _data, AndroidJavaObject _reply, int flags) {
            if (code >= 1 && code <= 16777215) {
                return this.onTransact(code, new Parcel(_data), new Parcel(_reply), flags);
            }

            return this.token.Call<bool>("transact", code, _data, _reply, flags);
        }

        /// <summary>
        /// By default forwards to token; subclasses override it to answer their own codes and can
        /// fall back to this for the rest.
        /// </summary>
        protected virtual bool onTransact (int code, Parcel data, Parcel reply, int flags) {
            return this.token.Call<bool>("transact", code, data.jo, reply.jo, flags);
        }
    }

    /// <summary>
    /// Wraps android.os.Parcel; clazz is filled by the first obtain call and reused.
    /// </summary>
    public class Parcel {
        public static AndroidJavaClass clazz;
        public AndroidJavaObject jo;

        public Parcel (AndroidJavaObject obj) {
            this.jo = obj;
        }

        /// <summary>
        /// Takes a parcel from Android's pool; each obtained parcel should be handed back with
        /// recycle once its data has been read.
        /// </summary>
        public static Parcel obtain () {
            if (clazz == null) {
                clazz = new AndroidJavaClass("android.os.Parcel");
            }
            return new Parcel(clazz.CallStatic<AndroidJavaObject>("obtain"));
        }

        public void recycle () {
            jo.Call("recycle");
        }

        public void writeInterfaceToken (string interfaceName) {
            jo.Call("writeInterfaceToken", interfaceName);
        }

        public void writeInt (int val) {
            jo.Call("writeInt", val);
        }

        public void writeLong (long val) {
            jo.Call("writeLong", val);
        }

        public void writeString (string val) {
            jo.Call("writeString", val);
        }

        public void writeStrongBinder (AndroidJavaObject val) {
            jo.Call("writeStrongBinder", val);
        }

        /// <summary>
        /// Passes the proxy itself, which the bridge hands to Java as an object implementing
        /// IBinder.
        /// </summary>
        public void writeStrongBinder (Binder val) {
            jo.Call("writeStrongBinder", val);
        }

        /// <summary>
        /// Throws on the Java side if the remote wrote an exception into the reply, so call it
        /// before reading reply values.
        /// </summary>
        public void readException () {
            jo.Call("readException");
        }

        public int readInt () {
            return jo.Call<int>("readInt");
        }

        public string readString () {
            return jo.Call<string>("readString");
        }

        /// <summary>
        /// Checks the interface token that the sending side wrote with writeInterfaceToken.
        /// </summary>
        public void enforceInterface (string interfaceName) {
            jo.Call("enforceInterface", interfaceName);
        }
    }

    public class Bundle {
        public AndroidJavaObject jo;

        public Bundle () {
            jo = new AndroidJavaObject("android.os.Bundle");
        }

        public Bundle (AndroidJavaObject obj) {
            jo = obj;
        }

        public bool containsKey (string key) {
            return this.jo.Call<bool>("containsKey", new object[] { key });
        }

        /// <summary>
        /// Builds a java.util.ArrayList with capacity value.Length and adds each string in order,
        /// because putStringArrayList takes a Java list rather than an array.
        /// </summary>
        public void putStringArrayList (string key, string[] value) {
            AndroidJavaObject list = new AndroidJavaObject("java.util.ArrayList", new object[] { value.Length });
            foreach (string text in value) {
                list.Call<bool>("add", new object[] { text });
            }
            this.jo.Call("putStringArrayList", new object[] { key, list });
        }

        public AndroidJavaObject get (string key) {
            return this.jo.Call<AndroidJavaObject>("get", new object[] { key });
        }

        public AndroidJavaObject getParcelable (string key) {
            return this.jo.Call<AndroidJavaObject>("getParcelable", new object[] { key });
        }

        public int getInt (string key) {
            return this.jo.Call<int>("getInt", new object[] { key });
        }

        public float getFloat (string key) {
            return this.jo.Call<float>("getFloat", new object[] { key });
        }

        public string getString (string key) {
            return this.jo.Call<string>("getString", new object[] { key });
        }

        /// <summary>
        /// Copies the Java list element by element into a new array of the same length; an empty
        /// list gives an empty array.
        /// </summary>
        public string[] getStringArrayList (string key) {
            AndroidJavaObject list = this.jo.Call<AndroidJavaObject>("getStringArrayList", new object[] { key });
            int count = list.Call<int>("size", new object[0]);
            string[] result = new string[count];
            for (int i = 0; i < count; ++i) {
                result[i] = list.Call<string>("get", new object[] { i });
            }
            return result;
        }

        public void writeToParcel (Parcel parcel, int flags) {
            this.jo.Call("writeToParcel", new object[] { parcel.jo, flags });
        }

        /// <summary>
        /// Reads a Bundle from the parcel's current position through the static Bundle.CREATOR, the
        /// counterpart of writeToParcel.
        /// </summary>
        public static Bundle createFromParcel (Parcel source) {
            AndroidJavaClass jclazz = new AndroidJavaClass("android.os.Bundle");
            AndroidJavaObject creator = jclazz.GetStatic<AndroidJavaObject>("CREATOR");
            return new Bundle(creator.Call<AndroidJavaObject>("createFromParcel", new object[] { source.jo }));
        }

        /// <summary>
        /// Returns 0 when the RESPONSE_CODE lookup throws, returns nothing, or wraps a null Java
        /// reference; otherwise unboxes the stored number with intValue, so a stored Integer 7
        /// gives 7.
        /// </summary>
        public int getResponseCode () {
            AndroidJavaObject responseCode;
            try {
                responseCode = this.get("RESPONSE_CODE");
            } catch {
                return 0;
            }
            if (responseCode == null || responseCode.GetRawObject() == IntPtr.Zero) {
                return 0;
            }
            return responseCode.Call<int>("intValue", new object[0]);
        }
    }
}

namespace android.content {
    public class Context {
        public AndroidJavaObject jo;

        /// <summary>
        /// Built on the first getPackageManager call and reused afterward.
        /// </summary>
        private pm.PackageManager packageManager;

        public Context(AndroidJavaObject obj) {
            this.jo = obj;
        }

        public string getPackageName() {
            return jo.Call<string>("getPackageName");
        }

        public pm.PackageManager getPackageManager() {
            if (packageManager == null) {
                packageManager = new pm.PackageManager(jo.Call<AndroidJavaObject>("getPackageManager"));
            }
            return packageManager;
        }

        /// <summary>
        /// The using block frees the temporary Java File reference once its path has been read;
        /// getCacheDir works the same way.
        /// </summary>
        public string getFilesDir () {
            using (AndroidJavaObject filesDir = jo.Call<AndroidJavaObject>("getFilesDir")) {
                return filesDir.Call<string>("getAbsolutePath");
            }
        }

        public string getCacheDir () {
            using (AndroidJavaObject cacheDir = jo.Call<AndroidJavaObject>("getCacheDir")) {
                return cacheDir.Call<string>("getAbsolutePath");
            }
        }

        public string getExternalCacheDir () {
            using (AndroidJavaObject cacheDir = jo.Call<AndroidJavaObject>("getExternalCacheDir")) {
                return cacheDir != null ? cacheDir.Call<string>("getAbsolutePath") : null; // null: no external storage mounted
            }
        }

        public void startActivity (AndroidJavaObject intent) {
            jo.Call("startActivity", intent);
        }
    }

    /// <summary>
    /// Java calls onServiceConnected and onServiceDisconnected on this proxy by name, and they
    /// raise the matching events. bound records whether bindService succeeded, so Unbind only acts
    /// on a live binding.
    /// </summary>
    public class ServiceConnection : AndroidJavaProxy {
        public event Action onDisconnected;
        public event Action<os.IBinder> onConnected;
        private const int BIND_AUTO_CREATE = 1;
        private bool bound = false;

        public ServiceConnection () : base("android.content.ServiceConnection") {
        }

        void onServiceDisconnected (AndroidJavaObject name) {
            if (onDisconnected != null) {
                onDisconnected();
            }
        }

        void onServiceConnected (AndroidJavaObject name, AndroidJavaObject binder) {
            if (onConnected != null) {
                onConnected(new os.IBinder(binder));
            }
        }

        /// <summary>
        /// setPackage makes the intent explicit. If queryIntentServices finds no matching service,
        /// it returns false without calling bindService and leaves bound as it was; otherwise
        /// BIND_AUTO_CREATE asks Android to create the service if needed.
        /// </summary>
        public bool Bind (AndroidJavaObject activity, string intentName, string intentPackageName) {
            using (AndroidJavaObject serviceIntent = new AndroidJavaObject("android.content.Intent", intentName)) {
                serviceIntent.Call<AndroidJavaObject>("setPackage", intentPackageName);

                AndroidJavaObject packageManager = activity.Call<AndroidJavaObject>("getPackageManager");
                AndroidJavaObject resolveInfos = packageManager.Call<AndroidJavaObject>("queryIntentServices", serviceIntent, 0);
                if (resolveInfos.Call<bool>("isEmpty")) {
                    return false;
                }

                bound = activity.Call<bool>("bindService", serviceIntent, this, BIND_AUTO_CREATE);
            }

            return bound;
        }

        /// <summary>
        /// Lets the caller build the intent and choose the bind flags.
        /// </summary>
        public bool Bind (AndroidJavaObject activity, AndroidJavaObject serviceIntent, int flags) {
            bound = activity.Call<bool>("bindService", serviceIntent, this, flags);
            return bound;
        }

        /// <summary>
        /// Skipped when not bound; afterward bound is false, so a second call does nothing.
        /// </summary>
        public void Unbind (AndroidJavaObject activity) {
            if (!bound) {
                return;
            }
            activity.Call("unbindService", this);
            bound = false;
        }
    }
}

namespace android.content.pm {

    public class PackageManager {
        private AndroidJavaObject jo;
        /// <summary>
        /// Internal constructor: instances come from Context.getPackageManager.
        /// </summary>
        internal PackageManager (AndroidJavaObject obj) {
            this.jo = obj;
        }

        public bool hasSystemFeature(string name) {
            return jo.Call<bool>("hasSystemFeature", name);
        }
    }
}

namespace android.app {

    public class Activity : content.Context {

        public Activity (AndroidJavaObject obj) : base(obj) {
        }

        /// <summary>
        /// Filled from UnityPlayer.currentActivity on the first read; every later read returns that
        /// same wrapper.
        /// </summary>
        private static Activity _current = null;
        public static Activity current {
            get {
                if (_current == null) {
                    using (AndroidJavaClass cls = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) {
                        AndroidJavaObject obj = cls.GetStatic<AndroidJavaObject>("currentActivity");
                        _current = new Activity(obj);
                    }
                }
                return _current;
            }
        }

        /// <summary>
        /// Wraps the Action in an AndroidJavaRunnable so Android runs it on its UI thread.
        /// </summary>
        public void runOnUiThread (Action runnable) {
            jo.Call("runOnUiThread", new AndroidJavaRunnable(runnable));
        }

        public AndroidJavaObject getIntent () {
            return jo.Call<AndroidJavaObject>("getIntent");
        }

        /// <summary>
        /// An intent with action MAIN and category HOME opens the home screen, sending this app to
        /// the background.
        /// </summary>
        public void exitToHome () {
            using (AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.intent.action.MAIN")) {
                intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.HOME");
                this.startActivity(intent);
            }
        }
    }

}

namespace android.widget {

    public class Toast {
        public const int LENGTH_SHORT = 0;
        public const int LENGTH_LONG = 1;
        const string CLASS_NAME = "android.widget.Toast";
        private static AndroidJavaClass clazz;

        public static AndroidJavaClass getClass () {
            if (clazz == null) {
                clazz = new AndroidJavaClass(CLASS_NAME);
            }
            return clazz;
        }

        /// <summary>
        /// The toast is built inside runOnUiThread because Android expects UI work on that thread;
        /// the delegate reads UnityPlayer.currentActivity afresh rather than the cached Activity
        /// wrapper. duration is LENGTH_SHORT or LENGTH_LONG.
        /// </summary>
        public static void showText (string text, int duration = Toast.LENGTH_SHORT) {
            app.Activity.current.runOnUiThread(delegate {
                using (AndroidJavaClass cls = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) {
                    AndroidJavaObject obj = cls.GetStatic<AndroidJavaObject>("currentActivity");
                    AndroidJavaObject toast = getClass().CallStatic<AndroidJavaObject>("makeText", obj, text, duration);
                    toast.Call("show");
                }
            });
        }
    }

}
