// Stand-in for the IronSource mediation SDK's entry point (IronSource.Agent), written from its callers
// AdMediation.cs and InterstitialAd.cs. No ad network answers here: no rewarded video is available and
// every interstitial load fails, unless a test makes a video available with MakeVideoAvailable. The SDK's
// answers reach the game as messages to the IronSourceEvents object, delivered over the engine's frames.
using System;
using System.Collections.Generic;
using UnityEngine;

public class IronSource
{
	static IronSource agent;

	public static IronSource Agent
	{
		get { return agent ?? (agent = new IronSource()); }
	}

	/// <summary>How long a rewarded video plays before it rewards and closes (real time).</summary>
	public static float videoSeconds = 2f;

	/// <summary>Set by init with an app key.</summary>
	public string appKey { get; private set; }
	public string userId { get; private set; }
	public bool initialized { get; private set; }
	public bool paused { get; private set; }
	public bool trackingNetworkState { get; private set; }

	static bool videoAvailable;
	static string rewardName;
	static int rewardAmount;

	// Messages for the IronSourceEvents object: when they are due (Time.realtimeSinceStartup) and what they raise.
	static readonly List<KeyValuePair<float, Action>> messages = new List<KeyValuePair<float, Action>>();

	// ---- Test hooks -------------------------------------------------------------------------------

	/// <summary>Test hook: an ad network fills a rewarded video whose placements reward this amount.</summary>
	public static void MakeVideoAvailable(string rewardName, int amount)
	{
		IronSource.rewardName = rewardName;
		rewardAmount = amount;
		videoAvailable = true;
		if (Agent.initialized)
			Send(0f, () => IronSourceEvents.RaiseAvailabilityChanged(true));
	}

	/// <summary>Test hook: back to no video, no pending message and no listener (the SDK stays initialized, as the app process does).</summary>
	public static void ResetTestState()
	{
		IronSourceEvents.ClearListeners();
		videoAvailable = false;
		rewardName = null;
		rewardAmount = 0;
		messages.Clear();
	}

	// ---- Messages -----------------------------------------------------------------------------------

	static void Send(float delay, Action message)
	{
		messages.Add(new KeyValuePair<float, Action>(Time.realtimeSinceStartup + delay, message));
	}

	// Called by IronSourceEvents each frame: raises the messages that are due, in the order sent.
	internal static void DeliverDue()
	{
		while (true)
		{
			int index = messages.FindIndex(m => m.Key <= Time.realtimeSinceStartup);
			if (index < 0)
				return;
			var message = messages[index].Value;
			messages.RemoveAt(index);
			message();
		}
	}

	// ---- Set-up -------------------------------------------------------------------------------------

	public void setUserId(string id)
	{
		userId = id;
	}

	public void init(string appKey)
	{
		if (string.IsNullOrEmpty(appKey))
		{
			Debug.LogWarning("IronSource: init without an app key");
			return;
		}
		this.appKey = appKey;
		initialized = true;
		if (videoAvailable)
			Send(0f, () => IronSourceEvents.RaiseAvailabilityChanged(true));
	}

	public void validateIntegration()
	{
		Debug.Log("IronSource: integration " + (initialized ? "initialized with app key " + appKey : "not initialized"));
	}

	public void shouldTrackNetworkState(bool track)
	{
		trackingNetworkState = track;
	}

	public void onApplicationPause(bool isPaused)
	{
		paused = isPaused;
	}

	// ---- Rewarded video -----------------------------------------------------------------------------

	public bool isRewardedVideoAvailable()
	{
		return initialized && videoAvailable;
	}

	/// <summary>The placement's reward as configured for the app; null before init or when none is configured.</summary>
	public IronSourcePlacement getPlacementInfo(string placementName)
	{
		if (!initialized || rewardName == null)
			return null;
		return new IronSourcePlacement(placementName ?? "DefaultRewardedVideo", rewardName, rewardAmount);
	}

	public void showRewardedVideo()
	{
		showRewardedVideo("DefaultRewardedVideo");
	}

	public void showRewardedVideo(string placementName)
	{
		if (!isRewardedVideoAvailable())
		{
			Debug.Log("IronSource: no rewarded video to show for " + placementName);
			return;
		}
		var placement = getPlacementInfo(placementName);
		videoAvailable = false;
		Send(0f, IronSourceEvents.RaiseOpened);
		Send(0f, () => IronSourceEvents.RaiseAvailabilityChanged(false));
		Send(0f, IronSourceEvents.RaiseStarted);
		Send(videoSeconds, () => IronSourceEvents.RaiseRewarded(placement));
		Send(videoSeconds, IronSourceEvents.RaiseClosed);
	}

	// ---- Interstitials: no network fills one here ---------------------------------------------------

	public void loadInterstitial()
	{
		if (!initialized)
		{
			Debug.LogWarning("IronSource: loadInterstitial before init");
			return;
		}
		Send(0f, () => IronSourceEvents.RaiseInterstitialLoadFailed(new IronSourceError(509, "No ads to show")));
	}

	public bool isInterstitialReady()
	{
		return false;
	}

	public void showInterstitial()
	{
		Debug.Log("IronSource: no interstitial to show");
	}
}
