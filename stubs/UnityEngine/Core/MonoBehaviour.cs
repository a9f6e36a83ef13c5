// Stand-in for UnityEngine.MonoBehaviour: message methods found by reflection (private ones too),
// coroutines, Invoke/InvokeRepeating, and the per-frame calls made by Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		static readonly Dictionary<(Type, string), MethodInfo[]> methodCache = new Dictionary<(Type, string), MethodInfo[]>();

		public bool useGUILayout { get; set; }

		public static void print(object message) { Debug.Log(message); }

		internal static MethodInfo[] FindMethods(Type type, string name)
		{
			MethodInfo[] found;
			var key = (type, name);
			lock (methodCache)
				if (methodCache.TryGetValue(key, out found))
					return found;
			var list = new List<MethodInfo>();
			for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && !m.IsGenericMethodDefinition && !list.Any(o => o.GetBaseDefinition() == m.GetBaseDefinition()))
						list.Add(m);
			found = list.ToArray();
			lock (methodCache)
				methodCache[key] = found;
			return found;
		}

		internal bool HasMessage(string name) { return FindMethods(GetType(), name).Length > 0; }

		// Calls a message method by name, with the argument if it takes one. True when the method exists.
		internal bool CallMessage(string name, object arg)
		{
			var methods = FindMethods(GetType(), name);
			if (methods.Length == 0)
				return false;
			var m = methods.FirstOrDefault(x => x.GetParameters().Length == (arg == null ? 0 : 1)) ?? methods[0];
			var ps = m.GetParameters();
			object[] args = ps.Length == 0 ? null : new object[ps.Length];
			if (ps.Length > 0)
				args[0] = arg;
			for (int i = 1; i < ps.Length; i++)
				args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
			if (ps.Length > 0 && arg == null && ps[0].ParameterType.IsValueType)
				args[0] = Activator.CreateInstance(ps[0].ParameterType);
			object result;
			try
			{
				result = m.Invoke(m.IsStatic ? null : this, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return true;
			}
			if (result is IEnumerator routine && (name == "Start" || name.StartsWith("On")))
				StartCoroutine(routine);
			return true;
		}

		internal override void OnAwake() { CallMessage("Awake", null); }
		internal override void OnBecameEnabled() { CallMessage("OnEnable", null); }
		internal override void OnBecameDisabled()
		{
			CallMessage("OnDisable", null);
			if (!m_GameObject.alive)
				StopAllCoroutines();
		}
		internal override void OnDestroyed()
		{
			StopAllCoroutines();
			CancelInvoke();
			CallMessage("OnDestroy", null);
		}

		// ---- Coroutines ----------------------------------------------------------------------------

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
				throw new NullReferenceException("routine is null");
			if (m_GameObject == null || !m_GameObject.alive)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var c = new Coroutine(this, routine);
			Engine.coroutines.Add(c);
			c.Step();
			return c;
		}

		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

		public Coroutine StartCoroutine(string methodName, object value)
		{
			var m = FindMethods(GetType(), methodName).FirstOrDefault();
			// A method name that is not found gives null with nothing logged; Unity logs an error
			// saying the coroutine couldn't be started.
			if (m == null)
				return null;
			var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
			return StartCoroutine(routine);
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null)
				routine.Stop();
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (var c in Engine.coroutines.ToArray())
				if (c.owner == this && c.routine == routine)
					c.Stop();
		}

		public void StopCoroutine(string methodName)
		{
			foreach (var c in Engine.coroutines.ToArray())
				if (c.owner == this && c.methodName == methodName)
					c.Stop();
		}

		public void StopAllCoroutines()
		{
			foreach (var c in Engine.coroutines.ToArray())
				if (c.owner == this)
					c.Stop();
		}

		// ---- Invoke --------------------------------------------------------------------------------

		public void Invoke(string methodName, float time) { Engine.AddInvoke(this, methodName, time, -1f); }

		public void InvokeRepeating(string methodName, float time, float repeatRate) { Engine.AddInvoke(this, methodName, time, repeatRate); }

		public void CancelInvoke() { Engine.CancelInvoke(this, null); }

		public void CancelInvoke(string methodName) { Engine.CancelInvoke(this, methodName); }

		public bool IsInvoking() { return Engine.IsInvoking(this, null); }

		public bool IsInvoking(string methodName) { return Engine.IsInvoking(this, methodName); }
	}
}
