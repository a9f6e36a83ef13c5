// Stand-in for UnityEngine.Time: advanced by Engine.Step, one frame at a time.
namespace UnityEngine
{
	public static class Time
	{
		static float m_TimeScale = 1f;
		internal static bool inFixedUpdate;
		internal static float frameDelta;

		public static float time { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static float realtimeSinceStartup { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static float smoothDeltaTime { get; internal set; }
		public static float fixedTime { get; internal set; }
		public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }
		internal static float levelLoadTime;
		public static int frameCount { get; internal set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float maximumDeltaTime { get; set; } = 0.3333333f;
		public static float fixedUnscaledDeltaTime { get { return fixedDeltaTime; } }

		public static float deltaTime { get { return inFixedUpdate ? fixedDeltaTime : frameDelta; } }

		public static float timeScale
		{
			get { return m_TimeScale; }
			set { m_TimeScale = value < 0f ? 0f : value; }
		}

		internal static void Advance(float dt)
		{
			unscaledDeltaTime = dt;
			frameDelta = (dt > maximumDeltaTime ? maximumDeltaTime : dt) * m_TimeScale;
			smoothDeltaTime = frameCount == 0 ? frameDelta : smoothDeltaTime + (frameDelta - smoothDeltaTime) * 0.2f;
			time += frameDelta;
			unscaledTime += dt;
			// realtimeSinceStartup grows only by the stepped dt, so it stands still between
			// frames. Unity's reads the real clock.
			realtimeSinceStartup += dt;
			frameCount++;
		}

		internal static void Reset()
		{
			time = unscaledTime = realtimeSinceStartup = unscaledDeltaTime = smoothDeltaTime = fixedTime = levelLoadTime = frameDelta = 0f;
			frameCount = 0;
			m_TimeScale = 1f;
			fixedDeltaTime = 0.02f;
		}
	}
}
