using System;
using UnityEngine;

// A special prize waiting on the road. When its section comes alive it is decided whether this run is
// eligible for it: a replay being played or challenged answers through onGetEligibility (1 yes, 0 no,
// -1 it has no answer); otherwise chance decides and onSetEligibility reports the outcome so the replay
// being recorded keeps it. Driving into an eligible prize collects it; the end of the run then hands it
// over on the gift screen (HUDManager asks GetCollectedPrize).
public class SpecialPrize : MonoBehaviour
{
	public static event Func<int> onGetEligibility;
	public static event Action<bool> onSetEligibility;

	static bool collectedPrize;

	[Range(0f, 1f)]
	public float chance = 0.1f;
	// What shows the prize on the road; shown only when the run is eligible.
	public GameObject prize;

	bool eligible;

	public static bool GetCollectedPrize()
	{
		return collectedPrize;
	}

	// The gift screen has handed the prize over.
	public static void PrizeGiven()
	{
		collectedPrize = false;
	}

	void OnEnable()
	{
		int answer = onGetEligibility != null ? onGetEligibility() : -1;
		if (answer < 0)
		{
			eligible = UnityEngine.Random.value < chance;
			if (onSetEligibility != null)
				onSetEligibility(eligible);
		}
		else
		{
			eligible = answer == 1;
		}
		if (prize != null)
			prize.SetActive(eligible);
	}

	void OnTriggerEnter(Collider other)
	{
		if (!eligible || other.tag != "Player")
			return;
		eligible = false;
		collectedPrize = true;
		if (prize != null)
			prize.SetActive(false);
	}
}
