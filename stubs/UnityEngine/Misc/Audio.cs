// Stand-in for Unity's AudioClip, AudioSource and AudioListener, written from the project's callers: the
// source records what it is told and keeps time by the frame clock; no sound is made.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
	/// <summary>A sound: a name and a length in seconds (0 unless the asset gives one).</summary>
	public class AudioClip : Object
	{
		float m_Length;
		int m_Frequency = 44100;
		int m_Channels = 2;

		public AudioClip() { }

		public float length
		{
			get { return m_Length; }
			set { m_Length = value; }
		}

		public int frequency { get { return m_Frequency; } }

		public int channels { get { return m_Channels; } }

		public int samples { get { return (int)(m_Length * m_Frequency); } }
	}

	/// <summary>Plays a clip: isPlaying from Play until Stop, or for a clip that does not loop, until its length has
	/// passed (real time, sped up by pitch). Every call is listed in calls.</summary>
	public class AudioSource : Behaviour
	{
		AudioClip m_Clip;
		float m_Volume = 1f;
		float m_Pitch = 1f;
		bool m_Loop;
		bool m_Mute;
		bool m_PlayOnAwake = true;
		float m_SpatialBlend;
		float m_MinDistance = 1f;
		float m_MaxDistance = 500f;
		int m_Priority = 128;
		AudioMixerGroup m_OutputAudioMixerGroup;

		[NonSerialized] bool m_Playing;
		[NonSerialized] bool m_Paused;
		// Play position in the clip at m_Stamp (Time.unscaledTime).
		[NonSerialized] float m_Position;
		[NonSerialized] float m_Stamp;

		/// <summary>Every call made on this source, in order, e.g. "Play Music", "Stop", "PlayOneShot Coin".</summary>
		[NonSerialized] public List<string> calls = new List<string>();

		public AudioClip clip
		{
			get { return m_Clip; }
			set { m_Clip = value; }
		}

		public float volume
		{
			get { return m_Volume; }
			set { m_Volume = Mathf.Clamp01(value); }
		}

		public float pitch
		{
			get { return m_Pitch; }
			set
			{
				Sync();
				m_Pitch = value;
			}
		}

		public bool loop
		{
			get { return m_Loop; }
			set { m_Loop = value; }
		}

		public bool mute
		{
			get { return m_Mute; }
			set { m_Mute = value; }
		}

		public bool playOnAwake
		{
			get { return m_PlayOnAwake; }
			set { m_PlayOnAwake = value; }
		}

		public float spatialBlend
		{
			get { return m_SpatialBlend; }
			set { m_SpatialBlend = Mathf.Clamp01(value); }
		}

		public float minDistance
		{
			get { return m_MinDistance; }
			set { m_MinDistance = value; }
		}

		public float maxDistance
		{
			get { return m_MaxDistance; }
			set { m_MaxDistance = value; }
		}

		public int priority
		{
			get { return m_Priority; }
			set { m_Priority = value; }
		}

		public AudioMixerGroup outputAudioMixerGroup
		{
			get { return m_OutputAudioMixerGroup; }
			set { m_OutputAudioMixerGroup = value; }
		}

		// ---- Playing ---------------------------------------------------------------------------------

		float Now { get { return Time.unscaledTime; } }

		float ClipLength { get { return m_Clip != null ? m_Clip.length : 0f; } }

		// Where the clip has got to, before wrapping or stopping.
		float RawPosition
		{
			get { return m_Playing && !m_Paused ? m_Position + (Now - m_Stamp) * Math.Abs(m_Pitch) : m_Position; }
		}

		void Sync()
		{
			m_Position = RawPosition;
			m_Stamp = Now;
		}

		public bool isPlaying
		{
			get
			{
				if (!m_Playing || m_Paused || m_Clip == null)
					return false;
				if (!m_Loop && RawPosition > ClipLength)
				{
					m_Playing = false;
					m_Position = 0f;
				}
				return m_Playing;
			}
		}

		/// <summary>The play position in seconds.</summary>
		public float time
		{
			get
			{
				float p = RawPosition;
				float length = ClipLength;
				if (length <= 0f)
					return 0f;
				if (m_Loop)
					return p % length;
				return isPlaying || m_Paused ? Math.Min(p, length) : m_Position;
			}
			set
			{
				m_Position = Math.Max(0f, value);
				m_Stamp = Now;
			}
		}

		public void Play()
		{
			calls.Add("Play " + (m_Clip != null ? m_Clip.name : "null"));
			if (m_Clip == null)
				return;
			// Playing: start again; paused: go on; stopped: start from time (0 unless set).
			if (m_Playing && !m_Paused)
				m_Position = 0f;
			m_Playing = true;
			m_Paused = false;
			m_Stamp = Now;
		}

		public void Play(ulong delay) { Play(); }

		public void PlayDelayed(float delay) { Play(); }

		public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			calls.Add("PlayOneShot " + (clip != null ? clip.name : "null"));
		}

		public void Stop()
		{
			calls.Add("Stop");
			m_Playing = false;
			m_Paused = false;
			m_Position = 0f;
		}

		public void Pause()
		{
			calls.Add("Pause");
			if (!m_Playing || m_Paused)
				return;
			Sync();
			m_Paused = true;
		}

		public void UnPause()
		{
			calls.Add("UnPause");
			if (!m_Paused)
				return;
			m_Paused = false;
			m_Stamp = Now;
		}

		internal override void OnBecameEnabled()
		{
			if (m_PlayOnAwake && m_Clip != null)
				Play();
		}

		internal override void OnBecameDisabled()
		{
			if (m_Playing)
				Stop();
		}
	}

	/// <summary>The listener: the global volume and pause, kept as set.</summary>
	public class AudioListener : Behaviour
	{
		static float s_Volume = 1f;

		public static float volume
		{
			get { return s_Volume; }
			set { s_Volume = Mathf.Clamp01(value); }
		}

		public static bool pause { get; set; }
	}
}
