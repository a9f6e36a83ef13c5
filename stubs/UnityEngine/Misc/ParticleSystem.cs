// Stand-in for Unity's ParticleSystem (with its Particle struct and the main, emission and shape
// modules), written from the project's callers: it records Play/Stop/Clear/Emit and keeps the particles
// it was given or emitted; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

	public class ParticleSystem : Component
	{
		public struct Particle
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
			public float remainingLifetime { get; set; }
			public float startLifetime { get; set; }
			public float startSize { get; set; }
			public float rotation { get; set; }
			public Color32 startColor { get; set; }
		}

		/// <summary>The main settings; a view onto the system, as in Unity (setting a property changes the system).</summary>
		public struct MainModule
		{
			readonly ParticleSystem system;

			internal MainModule(ParticleSystem system) { this.system = system; }

			public int maxParticles { get { return system.m_MaxParticles; } set { system.m_MaxParticles = Math.Max(0, value); } }
			public float duration { get { return system.m_Duration; } set { system.m_Duration = value; } }
			public bool loop { get { return system.m_Loop; } set { system.m_Loop = value; } }
			public bool playOnAwake { get { return system.m_PlayOnAwake; } set { system.m_PlayOnAwake = value; } }
			public float simulationSpeed { get { return system.m_SimulationSpeed; } set { system.m_SimulationSpeed = value; } }
			public float startLifetimeMultiplier { get { return system.m_StartLifetime; } set { system.m_StartLifetime = value; } }
			public float startSizeMultiplier { get { return system.m_StartSize; } set { system.m_StartSize = value; } }
		}

		public struct EmissionModule
		{
			readonly ParticleSystem system;

			internal EmissionModule(ParticleSystem system) { this.system = system; }

			public bool enabled { get { return system.m_EmissionEnabled; } set { system.m_EmissionEnabled = value; } }
			public float rateOverTimeMultiplier { get { return system.m_RateOverTime; } set { system.m_RateOverTime = value; } }
		}

		public struct ShapeModule
		{
			readonly ParticleSystem system;

			internal ShapeModule(ParticleSystem system) { this.system = system; }

			public bool enabled { get { return system.m_ShapeEnabled; } set { system.m_ShapeEnabled = value; } }
			public Vector3 position { get { return system.m_ShapePosition; } set { system.m_ShapePosition = value; } }
			public Vector3 rotation { get { return system.m_ShapeRotation; } set { system.m_ShapeRotation = value; } }
			public Vector3 scale { get { return system.m_ShapeScale; } set { system.m_ShapeScale = value; } }
			public float radius { get { return system.m_ShapeRadius; } set { system.m_ShapeRadius = value; } }
		}

		// Module state (the prefab loader may set these fields by name).
		internal int m_MaxParticles = 1000;
		internal float m_Duration = 5f;
		internal bool m_Loop = true;
		internal bool m_PlayOnAwake = true;
		internal float m_SimulationSpeed = 1f;
		internal float m_StartLifetime = 5f;
		internal float m_StartSize = 1f;
		internal bool m_EmissionEnabled = true;
		internal float m_RateOverTime = 10f;
		internal bool m_ShapeEnabled = true;
		internal Vector3 m_ShapePosition;
		internal Vector3 m_ShapeRotation;
		internal Vector3 m_ShapeScale = Vector3.one;
		internal float m_ShapeRadius = 1f;

		[NonSerialized] bool m_Playing;
		[NonSerialized] bool m_Paused;
		[NonSerialized] float m_PlayStart;
		[NonSerialized] List<Particle> m_Particles = new List<Particle>();

		/// <summary>Every call made on this system, in order: "Play", "Stop", "Pause", "Clear", "Emit 5".</summary>
		[NonSerialized] public List<string> calls = new List<string>();

		public MainModule main { get { return new MainModule(this); } }

		public EmissionModule emission { get { return new EmissionModule(this); } }

		public ShapeModule shape { get { return new ShapeModule(this); } }

		/// <summary>Playing from Play until Stop or Pause, or for a system that does not loop, until its duration has passed.</summary>
		public bool isPlaying
		{
			get
			{
				if (m_Playing && !m_Paused && !m_Loop && (Time.time - m_PlayStart) * m_SimulationSpeed >= m_Duration)
					m_Playing = false;
				return m_Playing && !m_Paused;
			}
		}

		public bool isPaused { get { return m_Paused; } }

		public bool isStopped { get { return !isPlaying && !m_Paused && m_Particles.Count == 0; } }

		public bool isEmitting { get { return isPlaying && m_EmissionEnabled; } }

		public int particleCount { get { return m_Particles.Count; } }

		public float time { get { return m_Playing ? (Time.time - m_PlayStart) * m_SimulationSpeed : 0f; } }

		IEnumerable<ParticleSystem> Systems(bool withChildren)
		{
			if (!withChildren)
				return new[] { this };
			return GetComponentsInChildren<ParticleSystem>(true);
		}

		public void Play() { Play(true); }

		public void Play(bool withChildren)
		{
			foreach (var ps in Systems(withChildren))
			{
				ps.calls.Add("Play");
				// Paused: go on; already playing: nothing changes; stopped: start the clock.
				if (!ps.m_Paused && !ps.isPlaying)
					ps.m_PlayStart = Time.time;
				ps.m_Playing = true;
				ps.m_Paused = false;
			}
		}

		public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }

		public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }

		public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
		{
			foreach (var ps in Systems(withChildren))
			{
				ps.calls.Add("Stop");
				ps.m_Playing = false;
				ps.m_Paused = false;
				if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
					ps.m_Particles.Clear();
			}
		}

		public void Pause() { Pause(true); }

		public void Pause(bool withChildren)
		{
			foreach (var ps in Systems(withChildren))
			{
				ps.calls.Add("Pause");
				if (ps.m_Playing)
					ps.m_Paused = true;
			}
		}

		public void Clear() { Clear(true); }

		public void Clear(bool withChildren)
		{
			foreach (var ps in Systems(withChildren))
			{
				ps.calls.Add("Clear");
				ps.m_Particles.Clear();
			}
		}

		/// <summary>Adds count particles at the emitter (no more than maxParticles in all).</summary>
		public void Emit(int count)
		{
			calls.Add("Emit " + count);
			var at = transform.TransformPoint(m_ShapePosition);
			for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
				m_Particles.Add(new Particle
				{
					position = at,
					startLifetime = m_StartLifetime,
					remainingLifetime = m_StartLifetime,
					startSize = m_StartSize,
					startColor = new Color32(255, 255, 255, 255),
				});
		}

		/// <summary>Copies the live particles into the array (as many as fit); answers how many were copied.</summary>
		public int GetParticles(Particle[] particles)
		{
			if (particles == null)
				return 0;
			int n = Math.Min(particles.Length, m_Particles.Count);
			m_Particles.CopyTo(0, particles, 0, n);
			return n;
		}

		/// <summary>The first size particles of the array become the live particles.</summary>
		public void SetParticles(Particle[] particles, int size)
		{
			m_Particles.Clear();
			if (particles == null)
				return;
			size = Math.Min(Math.Min(size, particles.Length), m_MaxParticles);
			for (int i = 0; i < size; i++)
				m_Particles.Add(particles[i]);
		}

		public void SetParticles(Particle[] particles) { SetParticles(particles, particles != null ? particles.Length : 0); }

		internal override void OnBecameEnabled()
		{
			if (m_PlayOnAwake)
				Play(false);
		}
	}
}
