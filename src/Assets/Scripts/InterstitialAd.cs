using UnityEngine;

// The game's full-screen (interstitial) ads through IronSource. AdMediation.SupersonicInit calls
// CallbacksSetup once, before the SDK is initialized; a load is asked for afterwards, only while the
// ad policy (AdConfiguration.interstitials) allows interstitials, and shown only when one is ready.
public static class InterstitialAd
{
	static bool callbacksSet;

	/// <summary>Why the last load failed (null when none failed).</summary>
	public static string lastLoadError { get; private set; }

	public static void CallbacksSetup()
	{
		if (callbacksSet)
			return;
		callbacksSet = true;
		IronSourceEvents.onInterstitialAdLoadFailedEvent += OnLoadFailed;
	}

	public static void Load()
	{
		if (!AdConfiguration.interstitials || !AdMediation.bSupersonicStarted)
			return;
		IronSource.Agent.loadInterstitial();
	}

	public static bool IsReady()
	{
		return AdConfiguration.interstitials && AdMediation.bSupersonicStarted && IronSource.Agent.isInterstitialReady();
	}

	// Shows a ready interstitial; false when there is none to show.
	public static bool Show()
	{
		if (!IsReady())
			return false;
		IronSource.Agent.showInterstitial();
		return true;
	}

	static void OnLoadFailed(IronSourceError error)
	{
		lastLoadError = error.getDescription();
		Debug.Log("Interstitial failed to load: " + error.getCode() + " " + lastLoadError);
	}
}
