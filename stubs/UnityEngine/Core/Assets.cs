// Stand-in for UnityEngine.ScriptableObject, TextAsset, Resources and ResourceRequest: assets come
// from the game's own files under src/Resources (see Loader.cs); art that isn't there is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Serialization.NewInstance(type);
			Serialization.FillDefaults(so);
			so.Created();
			return so;
		}

		public static ScriptableObject CreateInstance(string className) { return CreateInstance(Loader.FindType(className)); }

		internal void Created()
		{
			Call("Awake");
			Call("OnEnable");
		}

		internal void Call(string message)
		{
			var m = GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (m == null)
				return;
			try
			{
				m.Invoke(this, null);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
		}
	}

	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;

		public TextAsset() : this("") { }

		public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }

		internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

		public string text
		{
			get
			{
				int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
			}
		}

		public byte[] bytes { get { return m_Bytes; } }

		public override string ToString() { return text; }
	}

	public class ResourceRequest : AsyncOperation
	{
		internal Object m_Asset;
		public Object asset { get { return m_Asset; } }
	}

	public static class Resources
	{
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, Type systemTypeInstance) { return Loader.Load(path, systemTypeInstance); }

		public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }

		public static Object[] LoadAll(string path) { return LoadAll(path, typeof(Object)); }

		public static Object[] LoadAll(string path, Type systemTypeInstance) { return Loader.LoadAll(path, systemTypeInstance); }

		public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }

		public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }

		// The asset is ready on the next frame, as a coroutine waiting on the request sees it.
		public static ResourceRequest LoadAsync(string path, Type type)
		{
			var request = new ResourceRequest();
			int frame = Time.frameCount;
			request.doneCheck = () =>
			{
				if (Time.frameCount <= frame)
					return false;
				request.m_Asset = Load(path, type);
				return true;
			};
			return request;
		}

		public static void UnloadAsset(Object assetToUnload) { Loader.Unload(assetToUnload); }

		public static AsyncOperation UnloadUnusedAssets()
		{
			// Unity unloads assets that nothing references any more; this returns an operation
			// that is already finished and unloads nothing.
			var op = new AsyncOperation();
			op.Finish();
			return op;
		}

		public static T[] FindObjectsOfTypeAll<T>() where T : Object { return FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray(); }

		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			var found = new List<Object>();
			foreach (var root in Engine.Roots())
			{
				if (type == typeof(GameObject))
					found.AddRange(root.Tree(true));
				else
					found.AddRange(root.GetComponentsInChildren(type, true));
			}
			found.AddRange(Loader.Cached().Where(type.IsInstanceOfType));
			return found.Distinct().ToArray();
		}

		internal static void ClearCache() { Loader.ClearCache(); }
	}
}
