using System;
using System.Collections;
using System.Linq;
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
	public string facebookAppId = "";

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
		GameData.Load();
		BrakesMissions.Create();
		PurchasePacks.LoadAllFromCache();
		PurchasePacks.LoadAllFromResources();
		StoreManager.Create(GetNonConsumableProductIds, GetConsumableProductIds);
		GameCenter_GPGSManager.Create();
		Facebook.RegisterDeeplinkHandlers();
		ChallengeScreen.RegisterDeeplinkHandlers();
		VehicleShopUI.RegisterDeeplinkHandlers();
		CostumeShopUI.RegisterDeeplinkHandlers();
	}

	// What the store sells for money: the shop's non-consumables, the packs, and the vehicles and costumes in the store.
	static string[] GetNonConsumableProductIds()
	{
		return ShopItemDataSet.instance.data.Where(item => !item.consumable).Select(item => item.ID)
			.Concat(PurchasePacks.GetPackIDs())
			.Concat(VehicleInfoSet.instance.data.Where(vehicle => vehicle.available_store).Select(vehicle => vehicle.id))
			.Concat(CostumeInfoSet.instance.data.Where(costume => costume.available_store).Select(costume => costume.GetId()))
			.ToArray();
	}

	static string[] GetConsumableProductIds()
	{
		return ShopItemDataSet.instance.data.Where(item => item.consumable).Select(item => item.ID).ToArray();
	}

	void Start()
	{
		CloudSettings.Refresh(DraranorMessages.GetMessagesFromServer);
		XPromo.SetupXPromoNotification();
		Facebook.OnLaunch(facebookAppId);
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

	// Hands a message (and an image, if any) to the phone's share sheet; tform is where a tablet anchors the sheet.
	public static void Share(Transform tform, string subject, string message, string imagePath)
	{
		var intent = new AndroidJavaObject("android.content.Intent", "android.intent.action.SEND");
		intent.Call<AndroidJavaObject>("setType", string.IsNullOrEmpty(imagePath) ? "text/plain" : "image/png");
		intent.Call<AndroidJavaObject>("putExtra", "android.intent.extra.SUBJECT", subject);
		intent.Call<AndroidJavaObject>("putExtra", "android.intent.extra.TEXT", message);
		if (!string.IsNullOrEmpty(imagePath))
		{
			var uri = new AndroidJavaClass("android.net.Uri").CallStatic<AndroidJavaObject>("parse", "file://" + imagePath);
			intent.Call<AndroidJavaObject>("putExtra", "android.intent.extra.STREAM", uri);
		}
		var activity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
		activity.Call("startActivity", intent);
	}

	// Opens the store page of an app: this game's when none is named.
	public static void GoToStore(string appId)
	{
		Application.OpenURL("market://details?id=" + (string.IsNullOrEmpty(appId) ? Application.identifier : appId));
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
