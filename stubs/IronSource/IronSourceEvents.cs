// Stand-in for the IronSource SDK's IronSourceEvents component, written from its callers AdMediation.cs
// and InterstitialAd.cs: the object the SDK sends its messages to. Each frame it raises the messages
// that are due as the static events the game listens to.
using System;
using UnityEngine;

public class IronSourceEvents : MonoBehaviour
{
	public static event Action onRewardedVideoAdOpenedEvent;
	public static event Action onRewardedVideoAdStartedEvent;
	public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
	public static event Action onRewardedVideoAdClosedEvent;
	public static event Action<bool> onRewardedVideoAvailabilityChangedEvent;
	public static event Action<IronSourceError> onInterstitialAdLoadFailedEvent;

	// The SDK's message object lives through scene loads, as the app's ad session does.
	void Awake()
	{
		DontDestroyOnLoad(gameObject);
	}

	void Update()
	{
		IronSource.DeliverDue();
	}

	// A new app process: nobody listens yet.
	internal static void ClearListeners()
	{
		onRewardedVideoAdOpenedEvent = null;
		onRewardedVideoAdStartedEvent = null;
		onRewardedVideoAdRewardedEvent = null;
		onRewardedVideoAdClosedEvent = null;
		onRewardedVideoAvailabilityChangedEvent = null;
		onInterstitialAdLoadFailedEvent = null;
	}

	internal static void RaiseOpened() { onRewardedVideoAdOpenedEvent?.Invoke(); }
	internal static void RaiseStarted() { onRewardedVideoAdStartedEvent?.Invoke(); }
	internal static void RaiseRewarded(IronSourcePlacement placement) { onRewardedVideoAdRewardedEvent?.Invoke(placement); }
	internal static void RaiseClosed() { onRewardedVideoAdClosedEvent?.Invoke(); }
	internal static void RaiseAvailabilityChanged(bool available) { onRewardedVideoAvailabilityChangedEvent?.Invoke(available); }
	internal static void RaiseInterstitialLoadFailed(IronSourceError error) { onInterstitialAdLoadFailedEvent?.Invoke(error); }
}
