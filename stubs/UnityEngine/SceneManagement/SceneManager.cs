// Stand-in for UnityEngine.SceneManagement: scene n is the file src/Scenes/<n>-<Name>.scene; a load
// happens at the start of the next frame, destroying every root not kept with DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public struct Scene
	{
		internal int index;
		internal string sceneName;

		public int buildIndex { get { return index; } }
		public string name { get { return sceneName; } }
		public bool isLoaded { get { return SceneManager.GetActiveScene().index == index; } }
		public bool IsValid() { return index >= 0; }

		/// <summary>
		/// This gives the current non-kept roots for any Scene value, whatever its index. Unity
		/// gives only the roots of the scene this struct names.
		/// </summary>
		public GameObject[] GetRootGameObjects() { return Engine.Roots().Where(r => !r.dontDestroyOnLoad).ToArray(); }
	}

	public static class SceneManager
	{
		static Scene active = new Scene { index = -1, sceneName = "" };
		static string pendingFile;
		static AsyncOperation pendingOperation;

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

		public static int sceneCount { get { return active.index >= 0 ? 1 : 0; } }

		public static int sceneCountInBuildSettings { get { return Loader.SceneCount(); } }

		public static Scene GetActiveScene() { return active; }

		public static void LoadScene(int sceneBuildIndex) { Queue(Loader.SceneFile(sceneBuildIndex), sceneBuildIndex.ToString()); }

		public static void LoadScene(string sceneName) { Queue(Loader.SceneFile(sceneName), sceneName); }

		/// <summary>
		/// The mode is ignored, so every load replaces the scene. In Unity, LoadSceneMode.Additive
		/// keeps the loaded scenes and adds the new one; here even Additive unloads all roots not
		/// kept with DontDestroyOnLoad.
		/// </summary>
		public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { LoadScene(sceneBuildIndex); }

		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
		{
			LoadScene(sceneBuildIndex);
			return pendingOperation;
		}

		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			LoadScene(sceneName);
			return pendingOperation;
		}

		static void Queue(string file, string what)
		{
			if (file == null)
			{
				Debug.LogError("Scene '" + what + "' couldn't be loaded because it has not been added to the build settings");
				return;
			}
			pendingFile = file;
			pendingOperation = new AsyncOperation();
		}

		internal static void LoadPending()
		{
			if (pendingFile == null)
				return;
			var file = pendingFile;
			var op = pendingOperation;
			pendingFile = null;
			pendingOperation = null;
			Engine.UnloadScene();
			var stem = Path.GetFileNameWithoutExtension(file);
			var dash = stem.IndexOf('-');
			active = new Scene { index = int.Parse(stem.Substring(0, dash)), sceneName = stem.Substring(dash + 1) };
			Time.levelLoadTime = Time.time;
			var roots = Loader.LoadScene(file);
			foreach (var root in roots)
				Engine.AddRoot(root);
			foreach (var root in roots)
				if (!root.destroyed)
					root.Activate();
			sceneLoaded?.Invoke(active, LoadSceneMode.Single);
			op.Finish();
		}

		internal static void Reset()
		{
			pendingFile = null;
			pendingOperation = null;
			active = new Scene { index = -1, sceneName = "" };
		}
	}
}
