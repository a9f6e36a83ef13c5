// Stand-in for Unity's Animator, AnimatorStateInfo, RuntimeAnimatorController and AnimationClip, written from the
// project's callers: the animator records what it is told (states played, triggers, parameters) and
// answers from that; nothing is animated, but a trigger named in triggersEndingInactive switches its object off,
// and a trigger named in clipEvents sends the events of the clip it starts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>An animator controller asset: only a name.</summary>
	public class RuntimeAnimatorController : Object
	{
		public RuntimeAnimatorController() { }
	}

	/// <summary>An animation asset: a name and a length in seconds.</summary>
	public class AnimationClip : Object
	{
		float m_Length;

		public AnimationClip() { }

		public float length
		{
			get { return m_Length; }
			set { m_Length = value; }
		}
	}

	/// <summary>The state an animator was last told to play.</summary>
	public struct AnimatorStateInfo
	{
		internal string m_Name;
		internal int m_Hash;
		internal float m_NormalizedTime;
		internal float m_Speed;

		public bool IsName(string name) { return name != null && (name == m_Name || Animator.StringToHash(name) == m_Hash || name.EndsWith("." + m_Name)); }

		public int shortNameHash { get { return m_Hash; } }

		public int fullPathHash { get { return m_Hash; } }

		public int nameHash { get { return m_Hash; } }

		public float normalizedTime { get { return m_NormalizedTime; } }

		/// <summary>
		/// Fixed at 1 in this stub, unlike Unity, which gives the state's length in seconds.
		/// </summary>
		public float length { get { return 1f; } }

		public float speed { get { return m_Speed; } }

		public bool loop { get { return false; } }
	}

	public class Animator : Behaviour
	{
		static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();

		RuntimeAnimatorController m_Controller;
		float m_Speed = 1f;
		bool m_ApplyRootMotion;
		Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
		Dictionary<string, float> m_Floats = new Dictionary<string, float>();
		Dictionary<string, int> m_Integers = new Dictionary<string, int>();
		HashSet<string> m_Triggers = new HashSet<string>();
		Dictionary<int, AnimatorStateInfo> m_States = new Dictionary<int, AnimatorStateInfo>();

		/// <summary>Every call made on this animator, in order, e.g. "Play Active", "SetTrigger Open", "SetBool Active True".</summary>
		[NonSerialized] public List<string> calls = new List<string>();

		/// <summary>Stands in for the controller's clips that end with their object switched off (a clip keying the
		/// object's active state): setting one of these triggers deactivates the object.</summary>
		public string[] triggersEndingInactive;

		/// <summary>Stands in for the events of the controller's clips: setting an event's trigger on an active animator
		/// sends its function from this object up through its parents (SendMessageUpwards).</summary>
		public ClipEvent[] clipEvents;

		[Serializable]
		public class ClipEvent
		{
			public string trigger;
			public string functionName;
		}

		public RuntimeAnimatorController runtimeAnimatorController
		{
			get { return m_Controller; }
			set { m_Controller = value; }
		}

		public float speed
		{
			get { return m_Speed; }
			set { m_Speed = value; }
		}

		public bool applyRootMotion
		{
			get { return m_ApplyRootMotion; }
			set { m_ApplyRootMotion = value; }
		}

		public bool isInitialized { get { return m_Controller != null && isActiveAndEnabled; } }

		/// <summary>A number for a state or parameter name (CRC-32 of the name); the animator also knows it by name.</summary>
		public static int StringToHash(string name)
		{
			uint crc = 0xFFFFFFFF;
			foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			int hash = (int)(crc ^ 0xFFFFFFFF);
			lock (hashNames)
				hashNames[hash] = name ?? "";
			return hash;
		}

		static string NameOf(int hash)
		{
			string name;
			lock (hashNames)
				return hashNames.TryGetValue(hash, out name) ? name : "#" + hash;
		}

		// ---- States ----------------------------------------------------------------------------------

		public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }

		public void Play(string stateName, int layer) { Play(stateName, layer, float.NegativeInfinity); }

		public void Play(string stateName, int layer, float normalizedTime)
		{
			calls.Add("Play " + stateName);
			var info = new AnimatorStateInfo
			{
				m_Name = stateName,
				m_Hash = StringToHash(stateName),
				m_NormalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime,
				m_Speed = m_Speed,
			};
			// Layer -1 is kept as layer 0 here; Unity plays the first state with that name on any
			// layer.
			m_States[layer < 0 ? 0 : layer] = info;
		}

		public void Play(int stateNameHash) { Play(NameOf(stateNameHash), -1, float.NegativeInfinity); }

		public void Play(int stateNameHash, int layer) { Play(NameOf(stateNameHash), layer, float.NegativeInfinity); }

		public void Play(int stateNameHash, int layer, float normalizedTime) { Play(NameOf(stateNameHash), layer, normalizedTime); }

		/// <summary>
		/// Plays at once here, ignoring the duration; Unity blends over it.
		/// </summary>
		public void CrossFade(string stateName, float normalizedTransitionDuration) { Play(stateName); }

		public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { Play(stateName, layer); }

		/// <summary>The state last played on that layer (an empty state if none was).</summary>
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			AnimatorStateInfo info;
			return m_States.TryGetValue(layerIndex, out info) ? info : new AnimatorStateInfo { m_Name = "", m_Speed = m_Speed };
		}

		/// <summary>
		/// Always false here; in Unity a running cross-fade reports a transition.
		/// </summary>
		public bool IsInTransition(int layerIndex) { return false; }

		/// <summary>Back to the start: parameters, triggers and states are forgotten.</summary>
		public void Rebind()
		{
			calls.Add("Rebind");
			m_Bools.Clear();
			m_Floats.Clear();
			m_Integers.Clear();
			m_Triggers.Clear();
			m_States.Clear();
		}

		// ---- Parameters ------------------------------------------------------------------------------

		public void SetTrigger(string name)
		{
			calls.Add("SetTrigger " + name);
			m_Triggers.Add(name);
			if (clipEvents != null && isActiveAndEnabled)
				foreach (var clipEvent in clipEvents)
					if (clipEvent.trigger == name)
						SendMessageUpwards(clipEvent.functionName);
			if (triggersEndingInactive != null && Array.IndexOf(triggersEndingInactive, name) >= 0)
				gameObject.SetActive(false);
		}

		public void SetTrigger(int id) { SetTrigger(NameOf(id)); }

		public void ResetTrigger(string name)
		{
			calls.Add("ResetTrigger " + name);
			m_Triggers.Remove(name);
		}

		public void ResetTrigger(int id) { ResetTrigger(NameOf(id)); }

		public void SetBool(string name, bool value)
		{
			calls.Add("SetBool " + name + " " + value);
			m_Bools[name] = value;
		}

		public void SetBool(int id, bool value) { SetBool(NameOf(id), value); }

		public bool GetBool(string name)
		{
			bool value;
			return m_Bools.TryGetValue(name, out value) ? value : m_Triggers.Contains(name);
		}

		public bool GetBool(int id) { return GetBool(NameOf(id)); }

		public void SetFloat(string name, float value)
		{
			calls.Add("SetFloat " + name + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
			m_Floats[name] = value;
		}

		/// <summary>
		/// Sets the value at once; Unity damps towards it over dampTime.
		/// </summary>
		public void SetFloat(string name, float value, float dampTime, float deltaTime) { SetFloat(name, value); }

		public void SetFloat(int id, float value) { SetFloat(NameOf(id), value); }

		public float GetFloat(string name)
		{
			float value;
			return m_Floats.TryGetValue(name, out value) ? value : 0f;
		}

		public float GetFloat(int id) { return GetFloat(NameOf(id)); }

		public void SetInteger(string name, int value)
		{
			calls.Add("SetInteger " + name + " " + value);
			m_Integers[name] = value;
		}

		public void SetInteger(int id, int value) { SetInteger(NameOf(id), value); }

		public int GetInteger(string name)
		{
			int value;
			return m_Integers.TryGetValue(name, out value) ? value : 0;
		}

		public int GetInteger(int id) { return GetInteger(NameOf(id)); }
	}
}
