// Stand-in for UnityEngine.Events: listeners added at run time, and the persistent calls wired in
// the editor (a target object and a method name), which the loader fills and Instantiate copies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
	public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

	[Serializable]
	public class PersistentCall
	{
		public Object target;
		public string methodName;
		public string argument;

		internal void Invoke(object[] args)
		{
			if (target == null)
				return;
			var candidates = new List<Object> { target };
			if (target is GameObject go)
				candidates.AddRange(go.GetComponents<Component>());
			foreach (var t in candidates)
			{
				// Takes the first public instance method of that name with at most one parameter.
				// It looks on the target, or, when the target is a GameObject, on the first of its
				// components that has one. Unity resolves a persistent call on its target alone,
				// by name and argument type.
				var method = t.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
				if (method == null)
					continue;
				var ps = method.GetParameters();
				object[] callArgs = null;
				if (ps.Length == 1)
					callArgs = new[] { argument != null ? (ps[0].ParameterType.IsEnum ? Enum.Parse(ps[0].ParameterType, argument) : Convert.ChangeType(argument, ps[0].ParameterType)) : args.Length > 0 ? args[0] : null };
				try
				{
					method.Invoke(t, callArgs);
				}
				catch (TargetInvocationException e)
				{
					Debug.LogException(e.InnerException);
				}
				return;
			}
			Debug.LogError("Persistent call " + methodName + " has no receiver on " + target.name);
		}
	}

	[Serializable]
	public abstract class UnityEventBase
	{
		public List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
		[NonSerialized] internal List<Delegate> listeners = new List<Delegate>();

		public int GetPersistentEventCount() { return m_PersistentCalls.Count; }

		public string GetPersistentMethodName(int index) { return m_PersistentCalls[index].methodName; }

		public Object GetPersistentTarget(int index) { return m_PersistentCalls[index].target; }

		public void RemoveAllListeners() { listeners.Clear(); }

		internal void AddDelegate(Delegate d)
		{
			if (listeners == null)
				listeners = new List<Delegate>();
			listeners.Add(d);
		}

		internal void RemoveDelegate(Delegate d)
		{
			if (listeners != null)
				listeners.Remove(d);
		}

		protected void InvokeAll(params object[] args)
		{
			foreach (var call in m_PersistentCalls.ToArray())
				call.Invoke(args);
			if (listeners == null)
				return;
			foreach (var d in listeners.ToArray())
			{
				try
				{
					d.DynamicInvoke(args);
				}
				catch (TargetInvocationException e)
				{
					Debug.LogException(e.InnerException);
				}
			}
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { AddDelegate(call); }
		public void RemoveListener(UnityAction call) { RemoveDelegate(call); }
		public void Invoke() { InvokeAll(); }
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
		public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }
		public void Invoke(T0 arg0) { InvokeAll(arg0); }
	}

	[Serializable]
	public abstract class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
		public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }
		public void Invoke(T0 arg0, T1 arg1) { InvokeAll(arg0, arg1); }
	}
}
