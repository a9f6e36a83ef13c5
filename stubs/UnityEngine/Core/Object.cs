// Stand-in for UnityEngine.Object: names, instance ids, Instantiate (deep copy of a hierarchy with
// references inside the copy pointed at the copy), Destroy, and Unity's null comparison of destroyed objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Only None and two combined values are defined here; Unity also defines the single flags
	/// those values are built from.
	/// </summary>
	public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

	public class Object
	{
		static int nextId = 1;
		internal readonly int instanceId = nextId++;
		internal bool destroyed;
		string m_Name = "";

		public virtual string name
		{
			get { return m_Name; }
			set { m_Name = value ?? ""; }
		}

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() { return instanceId; }

		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		public override bool Equals(object other) { return this == other as Object; }

		public override int GetHashCode() { return instanceId; }

		static bool IsDead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			if (IsDead(a) || IsDead(b))
				return IsDead(a) && IsDead(b);
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public static implicit operator bool(Object o) { return !IsDead(o); }

		// ---- Destroy -------------------------------------------------------------------------------

		public static void Destroy(Object obj) { Destroy(obj, 0f); }

		public static void Destroy(Object obj, float t)
		{
			if (IsDead(obj))
				return;
			if (t > 0f)
				Engine.Schedule(t, () => DestroyImmediate(obj));
			else
				Engine.QueueDestroy(obj);
		}

		public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

		/// <summary>
		/// allowDestroyingAssets is ignored, so an object marked as an asset is destroyed like any
		/// other; Unity refuses to destroy assets unless this flag is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (IsDead(obj))
				return;
			var go = obj as GameObject;
			if (go != null)
			{
				go.DestroyHierarchy();
				return;
			}
			var comp = obj as Component;
			if (comp != null)
			{
				// A Transform is left alive without any message here; Unity logs an error that
				// destroying a Transform is not permitted.
				if (comp is Transform)
					return;
				comp.DestroyComponent();
				return;
			}
			obj.destroyed = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target as Component)?.gameObject;
			// The flag goes on the root of whatever object is passed; Unity applies
			// DontDestroyOnLoad only to root objects and logs a warning for a child.
			if (go != null)
				go.transform.root.gameObject.dontDestroyOnLoad = true;
		}

		// ---- Finding -------------------------------------------------------------------------------

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

		public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }

		public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

		public static Object[] FindObjectsOfType(Type type)
		{
			var found = new List<Object>();
			foreach (var root in Engine.Roots())
			{
				if (!root.activeSelf)
					continue;
				if (type == typeof(GameObject))
					found.AddRange(root.GetComponentsInChildren<Transform>().Select(t => (Object)t.gameObject));
				else
					found.AddRange(root.GetComponentsInChildren(type).Where(c => !(c is Behaviour b) || b.enabled));
			}
			return found.ToArray();
		}

		// ---- Instantiate ---------------------------------------------------------------------------

		public static Object Instantiate(Object original) { return Clone(original, null, false, null, null); }

		public static Object Instantiate(Object original, Transform parent) { return Clone(original, parent, false, null, null); }

		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Clone(original, parent, instantiateInWorldSpace, null, null); }

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, null, true, position, rotation); }

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Clone(original, parent, true, position, rotation); }

		public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, null, null); }

		public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, null, null); }

		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Clone(original, parent, worldPositionStays, null, null); }

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, true, position, rotation); }

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Clone(original, parent, true, position, rotation); }

		static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
		{
			if (IsDead(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceGo == null)
			{
				var copy = (Object)Serialization.CloneObject(original, new Dictionary<object, object>());
				copy.name = original.name + "(Clone)";
				(copy as ScriptableObject)?.Created();
				return copy;
			}
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			var newGo = sourceGo.Copy(map);
			newGo.name = sourceGo.name + "(Clone)";
			foreach (var copy in map.Values)
				(copy as ISerializationCallbackReceiver)?.OnAfterDeserialize();
			var t = newGo.transform;
			var srcT = sourceGo.transform;
			if (position.HasValue)
			{
				t.SetParent(parent, false);
				t.position = position.Value;
				t.rotation = rotation.Value;
			}
			else if (parent != null && worldSpace)
			{
				t.SetParent(parent, false);
				t.position = srcT.position;
				t.rotation = srcT.rotation;
			}
			else
			{
				t.SetParent(parent, false);
				if (parent == null && !sourceGo.isAsset)
				{
					t.position = srcT.position;
					t.rotation = srcT.rotation;
				}
			}
			newGo.isAsset = parent != null && parent.gameObject.isAsset;
			if (parent == null)
				Engine.AddRoot(newGo);
			newGo.Activate();
			if (original is Component)
				return (Object)map[original];
			return newGo;
		}
	}
}
