/*
 * Game-specific hooks for MissionsSystem. Rewards named coins and miles are added to GameData and
 * announced through events, and GameData is saved once granting finishes. Session stats are pushed
 * as mission stats, and power-up uses are counted. Create adds the component to the Global object.
 */
using UnityEngine;
using System;

public class BrakesMissions : MissionsSystem {
	public static event System.Action<int> onAddMissionCoins;
	public static event System.Action<int> onAddMissionMiles;

	public static void Create() {
		BrakesMissions missions = Global.instance.gameObject.AddComponent<BrakesMissions>();
	}

	protected override bool _Allowed() {
		return true;
	}

	protected override void GrantDigitalProduct(string product, int quantity) {
		// Product names other than coins and miles are ignored.
		if ( product.CompareTo("coins") == 0 ) {
			GameData.AddMissionCoins(quantity);
			if ( onAddMissionCoins != null ) {
				onAddMissionCoins(quantity);
			}
		} else if ( product.CompareTo("miles") == 0 ) {
			GameData.AddDistanceFromReward(quantity);
			if ( onAddMissionMiles != null ) {
				onAddMissionMiles(quantity);
			}
		}
	}

	protected override void GrantDigitalProductFinalize() {
		// Saving happens here rather than in each GrantDigitalProduct call.
		GameData.Save(false);
	}

	protected override bool ApplySessionStats() {
		if ( !MissionsSystem.Allowed() ) {
			// Returns true even when missions are not allowed.
			return true;
		}

		// Distances and height are multiplied by 1000 and truncated, so 1.2345 is stored as 1234.
		MissionsSystem.IncrementStat("distance_travelled", (int) (GameData.travelledDistance * 1000f));
		MissionsSystem.IncrementStat("distance_thrown", (int) (GameData.thrownDistance * 1000f));
		MissionsSystem.IncrementStat("height_thrown", (int) (GameData.thrownHeight * 1000f));
		MissionsSystem.IncrementStat("car_flips", GameData.carFlips);
		MissionsSystem.IncrementStat("trees_hit", GameData.treesHit);
		MissionsSystem.IncrementStat("coins_collected", GameData.coinsCollected);
		return true;
	}

	protected override void LinkAnalytics() {
		onMissionsRefreshed += Analytics.RequestedNewMissions;
		onRewardOwedAwarded += Analytics.ClaimedRewardForMissions;
		onRewardOwed += Analytics.CompletedAssignedMissions;
	}

	public static void UseAbility(Vehicle.Ability ability) {
		if ( !MissionsSystem.Allowed() ) {
			return;
		}

		// Abilities not listed leave the key empty, so nothing is counted.
		string key = string.Empty;
		switch ( ability ) {
		case Vehicle.Ability.Missiles:
			key = "used_powerup_missiles";
			break;
		case Vehicle.Ability.Shield:
			key = "used_powerup_shield";
			break;
		case Vehicle.Ability.Armor:
			key = "used_powerup_armor";
			break;
		case Vehicle.Ability.LMG:
			key = "used_powerup_lmg";
			break;
		}

		if ( !string.IsNullOrEmpty(key) ) {
			MissionsSystem.IncrementStat(key, 1);
		}
	}

	public static void AddStat(string key) {
		// Unlike UseAbility, this increments the stat without checking MissionsSystem.Allowed().
		MissionsSystem.IncrementStat(key, 1);
	}
}
