// Stand-in for Unity's bridge to Java on Android (AndroidJavaObject, AndroidJavaClass, AndroidJavaProxy,
// AndroidJavaRunnable), written from the project's callers: AndroidFramework.cs's wrappers, FileCache.cs,
// DraranorMessage.cs (locale country) and GameData.cs (save path). There is no Java here: each object
// names its Java class and carries its Java-side state, and AndroidPhone answers the calls by name.
using System;
using System.Threading;

namespace UnityEngine
{
	/// <summary>Runs on the phone's UI thread (here: the main thread).</summary>
	public delegate void AndroidJavaRunnable();

	public class AndroidJavaObject : IDisposable
	{
		static long lastHandle;

		/// <summary>The Java class of this object ("java.io.File", "android.os.Bundle", ...).</summary>
		public readonly string javaClass;

		/// <summary>The Java-side state of the object (a path, a list, a map, ...), as the phone keeps it.</summary>
		internal object state;

		readonly IntPtr handle;

		internal AndroidJavaObject(string javaClass, object state, bool unused)
		{
			this.javaClass = javaClass;
			this.state = state;
			handle = new IntPtr(Interlocked.Increment(ref lastHandle));
		}

		public AndroidJavaObject(string className, params object[] args) : this(className, null, false)
		{
			state = AndroidPhone.Construct(className, args ?? new object[0]);
		}

		public void Call(string methodName, params object[] args)
		{
			AndroidPhone.Call(this, methodName, args ?? new object[0]);
		}

		public T Call<T>(string methodName, params object[] args)
		{
			return AndroidPhone.Convert<T>(AndroidPhone.Call(this, methodName, args ?? new object[0]));
		}

		public T Get<T>(string fieldName)
		{
			return AndroidPhone.Convert<T>(AndroidPhone.Call(this, "." + fieldName, new object[0]));
		}

		public void CallStatic(string methodName, params object[] args)
		{
			AndroidPhone.CallStatic(javaClass, methodName, args ?? new object[0]);
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			return AndroidPhone.Convert<T>(AndroidPhone.CallStatic(javaClass, methodName, args ?? new object[0]));
		}

		public T GetStatic<T>(string fieldName)
		{
			return AndroidPhone.Convert<T>(AndroidPhone.CallStatic(javaClass, "." + fieldName, new object[0]));
		}

		public IntPtr GetRawObject()
		{
			return handle;
		}

		public void Dispose()
		{
		}

		public override string ToString()
		{
			return javaClass + "(" + state + ")";
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className, null, false)
		{
		}
	}

	/// <summary>A C# object that Java sees as an implementation of the named interface.</summary>
	public class AndroidJavaProxy
	{
		public readonly string javaInterface;

		public AndroidJavaProxy(string javaInterface)
		{
			this.javaInterface = javaInterface;
		}
	}
}
