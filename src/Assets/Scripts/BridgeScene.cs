/*
 * On start, frees unused assets, runs garbage collection and then loads the scene at build index
 * 1.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class BridgeScene : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
		Resources.UnloadUnusedAssets();
		System.GC.Collect();
		SceneManager.LoadScene(1);
	}
}
