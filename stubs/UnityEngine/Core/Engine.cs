// The engine's part of the stand-in: the live scene's root objects, the frame loop (Start,
// FixedUpdate, Invoke, Update, coroutines, LateUpdate, end of frame, deferred Destroy, scene loads),
// and where the game's data folder and its Resources and Scenes folders are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public static class Engine
	{
		static readonly List<GameObject> roots = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<Invocation> invokes = new List<Invocation>();
		static readonly List<(float time, Action action)> scheduled = new List<(float, Action)>();
		static readonly List<Object> destroyQueue = new List<Object>();
		static float fixedAccumulator;
		static string dataFolder;

		/// <summary>Folder of src/Resources as copied next to the game's assembly.</summary>
		public static string resourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");

		/// <summary>Folder of src/Scenes as copied next to the game's assembly.</summary>
		public static string scenesPath = Path.Combine(AppContext.BaseDirectory, "Scenes");

		/// <summary>Set by Application.Quit.</summary>
		public static bool quitRequested { get; internal set; }

		/// <summary>Every message logged, in order ("Log: ...", "Warning: ...", "Error: ...", "Exception: ...").</summary>
		public static readonly List<string> log = new List<string>();

		/// <summary>Echo the log to the console.</summary>
		public static bool echoLog = true;

		/// <summary>The data folder: Application.persistentDataPath, PlayerPrefs and the phone's folders live in it.</summary>
		public static string dataPath
		{
			get
			{
				if (dataFolder == null)
					dataPath = Environment.GetEnvironmentVariable("BRAKES_DATA") ?? Path.Combine(Directory.GetCurrentDirectory(), "data");
				return dataFolder;
			}
			set
			{
				dataFolder = Path.GetFullPath(value);
				Directory.CreateDirectory(dataFolder);
				PlayerPrefs.Reload();
			}
		}

		class Invocation
		{
			public MonoBehaviour target;
			public string method;
			public float time;
			public float repeat;
		}

		// ---- Scene bookkeeping ---------------------------------------------------------------------

		internal static void AddRoot(GameObject go)
		{
			if (!go.isAsset && !roots.Contains(go))
				roots.Add(go);
		}

		internal static void RemoveRoot(GameObject go) { roots.Remove(go); }

		/// <summary>The live root objects of the loaded scenes.</summary>
		public static GameObject[] Roots()
		{
			roots.RemoveAll(r => r.destroyed);
			return roots.ToArray();
		}

		internal static void Register(Component c)
		{
			if (c is MonoBehaviour mb)
				behaviours.Add(mb);
		}

		internal static void QueueDestroy(Object o)
		{
			if (!destroyQueue.Contains(o))
				destroyQueue.Add(o);
		}

		internal static void Schedule(float delay, Action action) { scheduled.Add((Time.time + delay, action)); }

		internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
		{
			invokes.Add(new Invocation { target = target, method = method, time = Time.time + time, repeat = repeat });
		}

		internal static void CancelInvoke(MonoBehaviour target, string method)
		{
			invokes.RemoveAll(i => i.target == target && (method == null || i.method == method));
		}

		internal static bool IsInvoking(MonoBehaviour target, string method)
		{
			return invokes.Any(i => i.target == target && (method == null || i.method == method));
		}

		// ---- The frame ------------------------------------------------------------------------------

		/// <summary>Runs one frame of the game, with time advancing by deltaTime seconds (scaled by Time.timeScale).</summary>
		public static void Step(float deltaTime = 1f / 60f)
		{
			Time.Advance(deltaTime);
			SceneManagement.SceneManager.LoadPending();

			foreach (var mb in Live())
				if (!mb.started && mb.isActiveAndEnabled)
				{
					mb.started = true;
					mb.CallMessage("Start", null);
				}

			// Only behaviours started by now get this frame's calls, so one list serves them all.
			var started = Live().Where(mb => mb.started).ToArray();
			fixedAccumulator += Time.frameDelta;
			for (int steps = 0; fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f && steps < 10; steps++)
			{
				fixedAccumulator -= Time.fixedDeltaTime;
				Time.fixedTime += Time.fixedDeltaTime;
				Time.inFixedUpdate = true;
				try
				{
					CallAll(started, "FixedUpdate");
				}
				finally
				{
					Time.inFixedUpdate = false;
				}
			}

			foreach (var s in scheduled.Where(s => s.time <= Time.time).ToArray())
			{
				scheduled.Remove(s);
				s.action();
			}
			foreach (var i in invokes.Where(i => i.time <= Time.time).ToArray())
			{
				if (i.target == null)
				{
					invokes.Remove(i);
					continue;
				}
				if (i.repeat > 0f)
					i.time += i.repeat;
				else
					invokes.Remove(i);
				if (i.target.isActiveAndEnabled || i.repeat <= 0f)
					i.target.CallMessage(i.method, null);
			}

			CallAll(started, "Update");
			RunCoroutines(false);
			CallAll(started, "LateUpdate");
			RunCoroutines(true);
			FlushDestroyed();
		}

		/// <summary>Runs frames until the predicate holds or maxFrames have run; true if it held.</summary>
		public static bool StepUntil(Func<bool> predicate, int maxFrames = 600, float deltaTime = 1f / 60f)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (predicate())
					return true;
				Step(deltaTime);
			}
			return predicate();
		}

		/// <summary>Runs the given number of frames.</summary>
		public static void Steps(int frames, float deltaTime = 1f / 60f)
		{
			for (int i = 0; i < frames; i++)
				Step(deltaTime);
		}

		static MonoBehaviour[] Live()
		{
			behaviours.RemoveAll(b => b.destroyed);
			return behaviours.ToArray();
		}

		static void CallAll(MonoBehaviour[] started, string message)
		{
			foreach (var mb in started)
				if (mb.isActiveAndEnabled && mb.HasMessage(message))
					mb.CallMessage(message, null);
		}

		static void RunCoroutines(bool endOfFrame)
		{
			coroutines.RemoveAll(c => c.done);
			foreach (var c in coroutines.ToArray())
			{
				if (c.owner == null || !c.owner.gameObject.alive)
				{
					c.Stop();
					continue;
				}
				if (c.Ready(endOfFrame))
					c.Step();
			}
		}

		internal static void FlushDestroyed()
		{
			while (destroyQueue.Count > 0)
			{
				var batch = destroyQueue.ToArray();
				destroyQueue.Clear();
				foreach (var o in batch)
					Object.DestroyImmediate(o);
			}
		}

		/// <summary>Sends OnApplicationPause(paused) to every live behaviour, as the phone does when the app goes to the background.</summary>
		public static void ApplicationPause(bool paused)
		{
			foreach (var mb in Live())
				if (mb.isActiveAndEnabled)
					mb.CallMessage("OnApplicationPause", paused);
		}

		internal static void UnloadScene()
		{
			foreach (var root in Roots())
				if (!root.dontDestroyOnLoad)
					root.DestroyHierarchy();
			scheduled.Clear();
		}

		/// <summary>Destroys everything and starts again at time zero, with the same data folder.</summary>
		public static void Reset()
		{
			foreach (var root in Roots())
				root.DestroyHierarchy();
			roots.Clear();
			behaviours.Clear();
			coroutines.Clear();
			invokes.Clear();
			scheduled.Clear();
			destroyQueue.Clear();
			log.Clear();
			fixedAccumulator = 0f;
			quitRequested = false;
			Time.Reset();
			SceneManagement.SceneManager.Reset();
			Resources.ClearCache();
		}
	}
}
