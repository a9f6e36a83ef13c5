using System;
using System.Collections;
using System.Threading;
using UnityEngine;

// The boot object of scene 0: lives through every scene, hosts coroutines for static code and
// starts what nothing else starts.
public class Global : MonoBehaviour
{
	public static Global instance;

	// The folder under Resources that holds this edition's assets.
	public static string ResourceRoot = "Brakes";

	// This edition's extra translation folders, under <ResourceRoot>/Translation/ and Common/Translation/:
	// each holds a table per language that adds to the main one and overrides its keys. Brakes has none.
	public string[] additionalTranslationFiles = new string[0];
	public string[] additionalCommonTranslationFiles = new string[0];

	// The ad networks' keys for this edition, set in scene 0.
	public string supersonicAppKey = "";
	public string admobBannerAdUnit = "";

	public string[] GetAdditionalTranslationFiles()
	{
		return additionalTranslationFiles;
	}

	public string[] GetAdditionalCommonTranslationFiles()
	{
		return additionalCommonTranslationFiles;
	}

	void Awake()
	{
		if (instance != null && instance != this)
		{
			Destroy(gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad(gameObject);
		AdMediation.supersonicAppKey = supersonicAppKey;
		BannerAd.admobBannerAdUnit = admobBannerAdUnit;
		AdConfiguration.Setup();
	}

	void Start()
	{
		CloudSettings.Refresh(DraranorMessages.GetMessagesFromServer);
		XPromo.SetupXPromoNotification();
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	// Runs the action once the wait is over.
	public static void After(YieldInstruction wait, Action action)
	{
		instance.StartCoroutine(AfterWait(wait, action));
	}

	public static void After(CustomYieldInstruction wait, Action action)
	{
		instance.StartCoroutine(AfterWait(wait, action));
	}

	static IEnumerator AfterWait(object wait, Action action)
	{
		yield return wait;
		action();
	}

	// A semaphore that a worker thread releases when it is done; the callback then runs on the main thread.
	public static Semaphore CreateWaiter(Action callback, out Coroutine coroutine)
	{
		var waiter = new Semaphore(0, 1);
		coroutine = instance.StartCoroutine(Wait(waiter, callback));
		return waiter;
	}

	public static void ReleaseWaiter(Semaphore waiter)
	{
		waiter.Release();
	}

	static IEnumerator Wait(Semaphore waiter, Action callback)
	{
		while (!waiter.WaitOne(0))
			yield return null;
		waiter.Close();
		callback();
	}
}
