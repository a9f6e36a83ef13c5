/*
 * Asset holding post-run popup banners, their conditions and their rewards, loaded lazily from
 * Resources. GetEligiblePopup counts down one tracker per banner in GameManager.popupTracker on
 * each run that meets the banner's distance rule. Banners whose count reaches zero become
 * candidates, and the one with the lowest priority value is returned. ProcessReward then grants
 * the chosen banner's coins, distance and ability rewards.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;

[CreateAssetMenu(fileName = "PopupDatabase", menuName = "Dataset/Popup Database")]
public class PopUpBannerDatabase : ScriptableObject
{
	[Serializable]
	public class PopupBanner
	{
		[Header("Label - only used in editor for sanity")]
		public string label;

		[HideInInspector]
		public string title
		{
			get
			{
				// A random ID is picked and its index kept, so description must be read after
				// title to show the matching text.
				translationIdIndex = UnityEngine.Random.Range(0, translationIDs.Length);
				return Translation.Get(translationIDs[translationIdIndex]);
			}
		}
		[HideInInspector]
		public string description
		{
			get
			{
				return Translation.Get(translationIDs[translationIdIndex]+".desc");
			}
		}
		[Header("ID")]
		public string[] translationIDs;
		public string iconURL;
		public int priority;

		[HideInInspector]
		public int translationIdIndex;

		public float distance;
		[Header("Conditions")]
		public bool distanceGreater = true;
		public int totalRuns;
		public bool inARow;

		[Header("Rewards")]
		public int coins;		
		public RewardType[] rewardTypes;
	}

	[Serializable]
	public class RewardType
	{
		public enum Type
		{
			DoubleDistance,
			Armor,
			Shield,
			LMG,
			Missiles
		}
		public Type reward;
	}
	public PopupBanner[] data;
	public bool haveDoubledDistance;

	static PopUpBannerDatabase _instance = null;
	public static PopUpBannerDatabase instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = Resources.Load<PopUpBannerDatabase>(Global.ResourceRoot + "/PopupDatabase");
			}
			return _instance;
		}
	}

	public PopupBanner GetEligiblePopup(float runDistance)
	{
		List<PopupBanner> popupsToShow = new List<PopupBanner>();

		if(GameManager.popupTracker == null)
		{
			GameManager.popupTracker = GetRewardConditions();
		}

		for(int i=0;i<data.Length;i++)
		{
			bool success = false;
			// distanceGreater chooses between at-least and at-most the banner's distance.
			if(data[i].distanceGreater)
			{
				if(runDistance >= data[i].distance)
				{
					success = true;
				}
			}else
			{
				if(runDistance <= data[i].distance)
				{
					success = true;
				}
			}

			if(success)
			{				
				// With totalRuns 3, three qualifying runs count 3 to 2 to 1 to 0; the banner is
				// shown, then reset to 3. Every banner that reaches zero is reset, even if another
				// one is shown.
				GameManager.popupTracker[i]--;
				if(GameManager.popupTracker[i] <=0)
				{
					popupsToShow.Add(data[i]);
					GameManager.popupTracker[i] = data[i].totalRuns;
				}
			} else
			{
				// With inARow, a failed run resets the count, so the qualifying runs must come one
				// after another.
				if (data[i].inARow)
				{
					GameManager.popupTracker[i] = data[i].totalRuns;
				}
			}
		}

		if(popupsToShow.Count == 0)
		{
			return null;
		}

		// Sorting is ascending and stable, so ties keep their order in data.
		popupsToShow = popupsToShow.OrderBy(x => x.priority).ToList();
		return popupsToShow[0];
	}

	public int[] GetRewardConditions()
	{
		List<int> tracker = new List<int>();
		for (int i = 0; i < data.Length; i++)
		{
			tracker.Add(data[i].totalRuns);
		}
		return tracker.ToArray();
	}

	public void ProcessReward(PopupBanner reward)
	{
		GameManager.DelayInterstitialAd();
		if(reward.coins>0)
		{
			GameData.AddCoinsByAd(reward.coins);

			CoinBlinger.instance.SpawnBling(Vector3.zero, reward.coins);
		}
		
		for(int i=0;i<reward.rewardTypes.Length;i++)
		{
			switch(reward.rewardTypes[i].reward)
			{
				case RewardType.Type.DoubleDistance:
					// Adding the run's own travelled distance again doubles it.
					float runDistance = GameData.travelledDistance; 
					GameData.AddDistanceFromAds(runDistance);
					haveDoubledDistance = true;
					break;
				case RewardType.Type.Armor:
					GameManager.instance.playerVehicle.abilityManager.SetAdDuration(Vehicle.Ability.Armor, 3);
					break;
				case RewardType.Type.Shield:
					GameManager.instance.playerVehicle.abilityManager.SetAdDuration(Vehicle.Ability.Shield, 20);
					break;
				case RewardType.Type.LMG:
					GameManager.instance.playerVehicle.abilityManager.SetAdDuration(Vehicle.Ability.LMG, 20);
					break;
				case RewardType.Type.Missiles:
					GameManager.instance.playerVehicle.abilityManager.SetAdDuration(Vehicle.Ability.Missiles, 20);
					break;
			}
		}
	}
}
