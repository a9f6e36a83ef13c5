// Stand-in for Unity's AudioMixer and AudioMixerGroup (UnityEngine.Audio), written from the project's
// callers: named placeholders; the mixer keeps the exposed parameters set on it.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		Dictionary<string, float> m_Parameters = new Dictionary<string, float>();

		public AudioMixer() { }

		public bool SetFloat(string name, float value)
		{
			m_Parameters[name] = value;
			return true;
		}

		public bool GetFloat(string name, out float value) { return m_Parameters.TryGetValue(name, out value); }

		public bool ClearFloat(string name) { return m_Parameters.Remove(name); }
	}

	public class AudioMixerGroup : Object
	{
		AudioMixer m_AudioMixer;

		public AudioMixerGroup() { }

		public AudioMixer audioMixer
		{
			get { return m_AudioMixer; }
			set { m_AudioMixer = value; }
		}
	}
}
