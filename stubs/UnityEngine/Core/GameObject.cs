// Stand-in for UnityEngine.GameObject: active state, tag, layer, components, hierarchy search,
// SendMessage, and the lifecycle calls (Awake, OnEnable, OnDisable, OnDestroy) in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

	public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool m_Active = true;
		internal bool isAsset;
		internal bool dontDestroyOnLoad;
		Transform m_Transform;
		string m_Tag = "Untagged";

		public int layer { get; set; }
		public bool isStatic { get; set; }

		public GameObject() : this("New Game Object") { }

		public GameObject(string name) : this(name, new Type[0]) { }

		public GameObject(string name, params Type[] components) : this(name, false, components.Contains(typeof(RectTransform)))
		{
			Engine.AddRoot(this);
			foreach (var t in components)
				if (t != typeof(Transform) && t != typeof(RectTransform))
					AddComponent(t);
		}

		internal GameObject(string name, bool asset, bool rect)
		{
			this.name = name;
			isAsset = asset;
			m_Transform = rect ? new RectTransform() : new Transform();
			Attach(m_Transform);
		}

		public GameObject gameObject { get { return this; } }

		public Transform transform { get { return m_Transform; } }

		public string tag
		{
			get { return m_Tag; }
			// Any non-empty string is stored as the tag here, unlike Unity, which rejects a tag
			// that is not defined in the project's tag list. The same applies to CompareTag and
			// FindGameObjectsWithTag: here an unknown tag simply matches nothing, where Unity
			// reports an error.
			set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		}

		public bool CompareTag(string tag) { return m_Tag == tag; }

		public bool activeSelf { get { return m_Active; } }

		public bool activeInHierarchy
		{
			get { return !destroyed && m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		internal bool alive { get { return !isAsset && activeInHierarchy; } }

		public void SetActive(bool value)
		{
			if (m_Active == value || destroyed)
				return;
			bool before = alive;
			m_Active = value;
			if (!before && alive)
				Activate();
			else if (before && !alive)
				Deactivate();
		}

		// ---- Components ----------------------------------------------------------------------------

		void Attach(Component c)
		{
			c.m_GameObject = this;
			components.Add(c);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type type)
		{
			if (type == typeof(Transform) || type == typeof(RectTransform))
				return transform;
			var c = (Component)Serialization.NewInstance(type);
			Serialization.FillDefaults(c);
			Attach(c);
			// RequireComponent is honoured here, but DisallowMultipleComponent is not checked, so
			// the same type can be added twice; Unity refuses the second one and logs an error.
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (t != null && GetComponent(t) == null)
						AddComponent(t);
			if (alive)
				c.ComeAlive();
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (var c in components)
				if (!c.destroyed && type.IsInstanceOfType(c))
					return c;
			return null;
		}

		public Component GetComponent(string type)
		{
			foreach (var c in components)
				if (!c.destroyed && c.GetType().Name == type)
					return c;
			return null;
		}

		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}

		public T[] GetComponents<T>() { return components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray(); }

		public Component[] GetComponents(Type type) { return components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray(); }

		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			results.AddRange(GetComponents<T>());
		}

		internal IEnumerable<GameObject> Tree(bool includeInactive)
		{
			if (destroyed || (!includeInactive && !activeInHierarchy))
				yield break;
			yield return this;
			foreach (var child in transform.children.ToArray())
				foreach (var go in child.gameObject.Tree(includeInactive))
					yield return go;
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

		public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			return Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			results.AddRange(GetComponentsInChildren<T>(includeInactive));
		}

		public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }

		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }

		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			return Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
		}

		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

		public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }

		public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }

		public Component GetComponentInParent(Type type, bool includeInactive)
		{
			for (var t = transform; t != null; t = t.parent)
			{
				if (!includeInactive && !t.gameObject.activeInHierarchy)
					continue;
				var c = t.gameObject.GetComponent(type);
				if (c != null)
					return c;
			}
			return null;
		}

		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			var list = new List<T>();
			for (var t = transform; t != null; t = t.parent)
				if (includeInactive || t.gameObject.activeInHierarchy)
					list.AddRange(t.gameObject.GetComponents<T>());
			return list.ToArray();
		}

		// ---- Finding -------------------------------------------------------------------------------

		public static GameObject Find(string name)
		{
			var path = name.TrimStart('/');
			foreach (var root in Engine.Roots())
			{
				if (!root.activeInHierarchy)
					continue;
				if (path.Contains("/"))
				{
					var slash = path.IndexOf('/');
					if (root.name != path.Substring(0, slash))
						continue;
					var t = root.transform.Find(path.Substring(slash + 1));
					if (t != null && t.gameObject.activeInHierarchy)
						return t.gameObject;
					continue;
				}
				var found = root.Tree(false).FirstOrDefault(g => g.name == path);
				if (found != null)
					return found;
			}
			return null;
		}

		public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }

		public static GameObject FindGameObjectWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			return Engine.Roots().SelectMany(r => r.Tree(false)).Where(g => g.CompareTag(tag)).ToArray();
		}

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			// Only a MeshFilter, holding a mesh that has just a name and no geometry, and a
			// MeshRenderer are added; Unity also builds the shape's mesh and adds a matching
			// collider, such as a BoxCollider for a Cube.
			var go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
			go.AddComponent<MeshRenderer>();
			return go;
		}

		// ---- Messages ------------------------------------------------------------------------------

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }

		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }

		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!alive)
				return;
			bool received = false;
			foreach (var c in components.ToArray())
				if (c is MonoBehaviour mb && !mb.destroyed)
					received |= mb.CallMessage(methodName, value);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }

		public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }

		public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }

		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			bool received = false;
			foreach (var go in Tree(false).ToArray())
				foreach (var c in go.components.ToArray())
					if (c is MonoBehaviour mb && !mb.destroyed)
						received |= mb.CallMessage(methodName, parameter);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}

		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool received = false;
			for (var t = transform; t != null; t = t.parent)
				foreach (var c in t.gameObject.components.ToArray())
					if (c is MonoBehaviour mb && !mb.destroyed && t.gameObject.alive)
						received |= mb.CallMessage(methodName, value);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessageUpwards " + methodName + " has no receiver!");
		}

		// ---- Lifecycle -----------------------------------------------------------------------------

		// Awake and OnEnable for every component that has come alive in this subtree, parents first within
		// one execution order (DefaultExecutionOrder, lower first).
		internal void Activate()
		{
			var coming = Tree(false).SelectMany(go => go.components.ToArray().Select(c => (go, c))).ToArray();
			foreach (var (go, c) in coming.OrderBy(p => ExecutionOrder(p.c.GetType())))
				if (go.alive && !c.destroyed)
					c.ComeAlive();
		}

		static int ExecutionOrder(Type type)
		{
			var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
			return order != null ? order.order : 0;
		}

		internal void Deactivate()
		{
			foreach (var go in Tree(true).ToArray())
				foreach (var c in go.components.ToArray())
					if (!c.destroyed)
						c.GoDormant();
		}

		internal void DestroyHierarchy()
		{
			if (destroyed)
				return;
			var all = Tree(true).ToArray();
			foreach (var go in all)
				foreach (var c in go.components.ToArray())
					if (!c.destroyed)
						c.GoDormant();
			foreach (var go in all)
				foreach (var c in go.components.ToArray())
					if (!c.destroyed)
						c.DestroyComponent();
			foreach (var go in all)
				go.destroyed = true;
			if (transform.parent != null)
				transform.parent.children.Remove(transform);
			Engine.RemoveRoot(this);
		}

		// A copy of this hierarchy with its components' serialized fields (no lifecycle calls yet);
		// references to objects inside the hierarchy point at their copies.
		internal GameObject Copy(Dictionary<object, object> map)
		{
			var copy = CopyTree(map);
			foreach (var pair in map.ToList())
				if (pair.Key is Component src && pair.Value is Component dst && !(src is Transform))
					Serialization.CopyFields(src, dst, map);
			return copy;
		}

		// A copy of this hierarchy (no lifecycle calls yet); map receives every original -> copy.
		GameObject CopyTree(Dictionary<object, object> map)
		{
			var copy = new GameObject(name, false, transform is RectTransform);
			copy.m_Active = m_Active;
			copy.m_Tag = m_Tag;
			copy.layer = layer;
			copy.isStatic = isStatic;
			map[this] = copy;
			map[transform] = copy.transform;
			transform.CopyLocalTo(copy.transform);
			Serialization.CopyFields(transform, copy.transform, map);
			foreach (var c in components)
			{
				if (c is Transform || c.destroyed)
					continue;
				var cc = (Component)Serialization.NewInstance(c.GetType());
				if (c is Behaviour b)
					((Behaviour)cc).m_Enabled = b.m_Enabled;
				copy.Attach(cc);
				map[c] = cc;
			}
			foreach (var child in transform.children)
			{
				var childCopy = child.gameObject.CopyTree(map);
				childCopy.transform.m_Parent = copy.transform;
				copy.transform.children.Add(childCopy.transform);
			}
			return copy;
		}
	}
}
