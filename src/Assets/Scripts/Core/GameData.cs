/*
 * Holds one player's saved progress and the game-wide purchase state behind a set of static
 * accessors. A private instance, `current`, stores the persisted fields: flags, unlock bitmasks,
 * coin and consumable ledgers, lifetime stats, present and trial counters. Static fields hold
 * store purchases, promos and the per-run session stats. `Load` must run before most accessors,
 * since they dereference `current`; it builds the instance from the save file or from defaults.
 * During play, session stats accumulate and `ApplySessionStats` folds them into lifetime totals.
 * `Save` serialises `current` through `SaveData`, whose field order `Load_v_0_X` reads back
 * version by version.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Every public member is static and works on the single loaded instance or on static purchase
/// state, so callers never hold a GameData reference.
/// </summary>
public class GameData
{
	/// <summary>
	/// Bit values for `current.flags`; the flag helpers test, set and clear these bits by mask.
	/// </summary>
	[Flags]
	public enum GameFlag : uint
	{
		None = 0x0,
		PowerupPopupOne = 0x2,
		PowerupPopupTwo = 0x1, // its own bit; saves set it with One's (0x3), which reads the same
		PowerupPopupThree = 0x4,
	};
	/// <summary>
	/// Driver 0 and driver 1 each have their own default costume, and the costume arrays are sized
	/// by DRIVER_COUNT.
	/// </summary>
	public const int DEFAULT_DRIVER = 0;
	public const int DRIVER_COUNT = 2;
	public const int DEFAULT_COSTUME_PHIL = 0;
	public const int DEFAULT_COSTUME_ANITA = 1;
	/// <summary>
	/// Each byte holds eight costume bits, so 18 bytes address indices 0 to 143; the index is split
	/// as byte index / 8 and bit index &amp; 7.
	/// </summary>
	private const int COSTUME_BYTES = 18; // redim these bytes on changes to CostumeInfoSet
	public const int DEFAULT_VEHICLE = 0;
	/// <summary>
	/// Twenty-two bytes address vehicle indices 0 to 175; for example, vehicle 51 is byte 6, bit 3.
	/// </summary>
	private const int VEHICLE_BYTES = 22; // redim these bytes on changes to VehicleInfoSet
	/// <summary>
	/// Minimum gap between two regular presents; `TimeToNextPresent` adds it to the last award
	/// time.
	/// </summary>
	private const double PRESENT_INTERVAL_HOURS = 6.0;
	/// <summary>
	/// Trial offer countdowns: the initial value, the value after a trial is taken or rejected, and
	/// the number of runs one trial lasts.
	/// </summary>
	private const int TRIAL_OFFER_INTERVAL_INITIAL = 10;
	private const int TRIAL_OFFER_INTERVAL = 25;
	private const int TRIAL_RUNS = 3;
	/// <summary>
	/// Bytes per "all items collected" set bitmask, enough for sixteen map indices.
	/// </summary>
	private const int SET_BYTES = 2;
	
	// save file header
	private const uint MAGIC_NONCE = 3503356439u;
	/// <summary>
	/// `LoadData` accepts only major version 0 and a minor version up to this value, and
	/// `Load_v_0_X` branches on the minor version for each optional field.
	/// </summary>
	private const ushort VERSION_MAJOR = 0;
	private const ushort VERSION_MINOR = 28;
	
	// IAPs and ad rewards
	private static byte [] costumesIAP = new byte [COSTUME_BYTES];
	private static byte [] vehiclesIAP = new byte [VEHICLE_BYTES];
	private static bool adsRemoved = false;
	private static bool piggybankOwned = false;
	/// <summary>
	/// The coin doubler product is mapped to this vehicle index, and owning it sets
	/// `piggybankOwned`, which doubles coin value.
	/// </summary>
	public const int PIGGYBANK_VEHICLE = (int) 51;
	private static bool distanceDoublerOwned = false;
	private static int coinsFromIAP = 0;
	/// <summary>
	/// Index of a vehicle or costume currently given free; -1 matches no item.
	/// </summary>
	private static int vehiclePromo = -1;
	private static int costumePromo = -1;
	
	// Special case unlocked vehicles
	private const int SKYLINE_MOD_VEHICLE = 76;
	/// <summary>
	/// When true, `Load_v_0_X` sets the unlock bit for SKYLINE_MOD_VEHICLE after reading the
	/// vehicle mask.
	/// </summary>
	private static bool ownSkylineModHack = false;

	// Special case unlocked costumes
	private const int PEWDIEPIE_COSTUME = 45;
	private const int DAN_TDM_COSTUME = 66;
	private const int SEPTIC_COSTUME = 77;
	
	/// <summary>
	/// Index 124 is byte 15, bit 4 of the vehicle mask, the bit that `Load_v_0_X` sets for saves of
	/// minor version 13 or lower.
	/// </summary>
	public const int DRAGULA_VEHICLE = 124;
	
	// session stats
	public static float travelledDistance;
	public static float thrownDistance;
	public static float thrownHeight;
	public static int carFlips;
	public static int treesHit;
	public static int coinsCollected;
	
	//Misc.
	private uint flags;
	private int prizesCollected;
	private int presentsCollected;
	/// <summary>
	/// Both award times are kept in UTC and stored as ticks.
	/// </summary>
	private System.DateTime presentLastAwardedTime = System.DateTime.UtcNow;
	private int presentsForSeasonCollected;
	private System.DateTime presentForSeasonLastAwardedTime = System.DateTime.UtcNow;
	private long presentsForSeasonIdentifier;
	private int presentsForSeasonCollectedStreak;
	private int trialsUsed;
	/// <summary>
	/// Counts runs down to the next trial offer; `ApplySessionStats` decrements it on non-trial
	/// runs.
	/// </summary>
	private int trialOfferRunsTilNext = TRIAL_OFFER_INTERVAL_INITIAL;
	private int trialRunsRemaining;
	/// <summary>
	/// -1 means no trial vehicle; `IsTrialComplete` relies on a non-negative index surviving after
	/// the trial runs reach zero.
	/// </summary>
	private int trialVehicleIndex = -1;
	private int coinsSpentPrizes;
	private int coinsSpentProducts;
	private int coinsSpentRevives;
	private int coinsCollectedTotal;
	private int coinsByAd;
	private int coinsByPresent;
	private int coinsByMission;
	private int coinsfromcarsforcoins;
	private int coinsPurchased;
	private int coinsFromMilestones;
	private int driverIndex;
	private int vehicleIndex;
	/// <summary>
	/// Earned unlock bitmasks, separate from `vehiclesIAP` and `costumesIAP`; availability checks
	/// OR the two together.
	/// </summary>
	private byte [] vehiclesUnlocked;
	private int [] costumeIndex;
	private byte [] costumesUnlocked;
	private float travelledDistanceMax;
	private float travelledDistanceTotal;
	private float thrownDistanceMax;
	private float thrownDistanceTotal;
	private float thrownHeightMax;
	private int carFlipsMax;
	private int carFlipsTotal;
	private int treesHitTotal;
	/// <summary>
	/// Bonus distances added outside normal driving. The "applied" counterparts track how much
	/// distance has already been credited, and `GetAppliedDistanceTotal` sums them.
	/// </summary>
	private float distanceFromPurchase;
	private float distanceFromReward;
	private float distanceFromAds;
	private float appliedDistanceFromPurchase;
	private float appliedTravelDistance;
	private float appliedDistanceFromAds;

	/// <summary>
	/// Each consumable has milestone and purchase counters that only grow and a "spent" counter
	/// that only shrinks from zero, so the spendable count is the plain sum of the three.
	/// </summary>
	private int shieldsByMilestone;
	private int shieldsByPurchase;
	private int shieldsSpent;
	private int lmgsByMilestone;
	private int lmgsByPurchase;
	private int lmgsSpent;
	private int armorByMilestone;
	private int armorByPurchase;
	private int armorSpent;
	private int rocketsByMilestone;
	private int rocketsByPurchase;
	private int rocketsSpent;
	
	/// <summary>
	/// One bit per theme map index, set by `ProcessSetsUnlocked` once every eligible prize in that
	/// map is owned, so each completion is reported only once.
	/// </summary>
	private byte [] costumeSetsUnlocked;
	private byte [] vehicleSetsUnlocked;

	/// <summary>
	/// Non-zero for saves written before minor version 17; `Load_v_0_X` sets it to 1 for them.
	/// </summary>
	private byte version1player;
	private DateTime creationDate;

	// when a game is loaded, this is set to the game in question. when not, it's null
	private static GameData current = null;
	/// <summary>
	/// Default save: only vehicle 0 and the two default costumes unlocked, so `costumesUnlocked[0]`
	/// ends as 0x03 and `vehiclesUnlocked[0]` as 0x01. The loops that write zero only restate the
	/// zero-filled state of a new byte array.
	/// </summary>
	private GameData()
	{
		// default settings
		this.vehiclesUnlocked = new byte [VEHICLE_BYTES];
		for(int i = 0; i < VEHICLE_BYTES; ++i)
		{
			this.vehiclesUnlocked[i] = 0x0; // bitmask of whether or not vehicle unlocked
		}
		// With DEFAULT_VEHICLE 0 this is byte 0, bit 0.
		this.vehiclesUnlocked[DEFAULT_VEHICLE / 8] |= (byte)(1 << (DEFAULT_VEHICLE & 0x7));
		
		this.costumeIndex = new int [] {DEFAULT_COSTUME_PHIL, DEFAULT_COSTUME_ANITA}; // costume worn by each player
		this.costumesUnlocked = new byte [COSTUME_BYTES];
		for(int i = 0; i < COSTUME_BYTES; ++i)
		{
			this.costumesUnlocked[i] = 0x0; // bitmask of whether or not costume unlocked
		}
		// Unlocks whatever costume each driver starts wearing, so the default costumes pass
		// `GetCostumeAvailable` through the unlock mask.
		for(int i = 0; i < DRIVER_COUNT; ++i)
		{
			int index = this.costumeIndex[i];
			this.costumesUnlocked[index / 8] |= (byte)(1 << (index & 0x7));
		}
		creationDate = DateTime.UtcNow;

		this.costumeSetsUnlocked = new byte [SET_BYTES];
		this.vehicleSetsUnlocked = new byte [SET_BYTES];
	}
	/// <summary>
	/// Safe to call before `Load`, unlike most accessors here, because it checks `current` for
	/// null.
	/// </summary>
	public static bool GetIsVersion1Player()
	{
		return current != null && current.version1player > 0;
	}
	/// <summary>
	/// Initialised from Time.time when the class is first used, so a hit within 0.75 s of that
	/// moment is not counted.
	/// </summary>
	private static float lastTreeHit = Time.time;
	
	/// <summary>
	/// Counts at most one tree per 0.75 s of game time; hits inside that window are dropped without
	/// moving the window.
	/// </summary>
	public static void HitTree()
	{
		if((Time.time - lastTreeHit) > 0.75f) // cheeky debouncing hack
		{
			lastTreeHit = Time.time;
			treesHit++;
		}
	}
	// flags
	public static bool GetFlag(GameFlag flag) { return (current.flags & (uint)flag) == (uint)flag; }
	/// <summary>
	/// `GetFlag` above returns true only when every bit of the given mask is set, so a combined
	/// value such as PowerupPopupOne | PowerupPopupTwo needs both bits.
	/// </summary>
	public static void SetFlag(GameFlag flag) { current.flags |= (uint)flag; }
	public static void ClearFlag(GameFlag flag) { current.flags &= ~(uint)flag; }
	public static void SetFlag(GameFlag flag, bool state)
	{
		if(state)
		{
			SetFlag(flag);
		}
		else
		{
			ClearFlag(flag);
		}
	}
	
	// IAP
	public const string UNLOCK_ADS_PRODUCT_ID = "brakes.removeads";
	
	public static bool HasPaidToRemoveAds()
	{
	    return adsRemoved;
	}
	
	public const string COIN_DOUBER_ID = "fb.doubler.1";
	public static bool HasCoinDoubler()
	{
	    return piggybankOwned;
	}
	
	public const string DISTANCE_DOUBLER_ID = "fb.doublerdistance.1";
	public static bool HasDistanceDoubler()
	{
	    return distanceDoublerOwned;
	}
	
	// driver
	public static void SetDriver(int index)
	{
		current.driverIndex = index;
	}
	public static int GetDriver()
	{
		return current.driverIndex;
	}
	
	// costumes
	public static void SetCostumeUnlocked(int index) // call when milestone or ath
	{
		// Sets the bit in place; an index of 144 or more goes past the 18-byte mask.
		current.costumesUnlocked[index / 8] |= (byte)(1 << (index & 0x7));
	}
	public static bool GetCostumeUnlocked(int index)
	{
		// Shifts the mask byte right by the bit position and tests bit 0; index 9, for example,
		// reads byte 1, bit 1.
		return (current.costumesUnlocked[index / 8] >> (index & 0x7) & 1) != 0x0;
	}
	public static bool GetCostumePurchased(int index)
	{
		return (costumesIAP[index / 8] >> (index & 0x7) & 1) != 0x0;
	}
	public static void SetCostumePromo(int index) // this is free
	{
		costumePromo = index;
	}
	public static int GetCostumePromo() // this is free
	{
		return costumePromo;
	}
	
	// these are free
	private static bool IsCostumeFree(int index)
	{
		// The free set is the current promo plus three fixed special costume indices, so those
		// three are available to every player.
		return index == costumePromo
			|| index == PEWDIEPIE_COSTUME
			|| index == DAN_TDM_COSTUME
			|| index == SEPTIC_COSTUME;
	}
	/// <summary>
	/// A costume that bundles a vehicle counts as owned when that vehicle is available by any
	/// route, including the vehicle promo.
	/// </summary>
	private static bool IsCostumeOwnedViaVehicleOwnership(int index)
	{
		// Indexes the costume table directly, so `index` must lie within
		// `CostumeInfoSet.instance.data`.
		VehicleInfo vehicle = CostumeInfoSet.instance.data[index].bundledVehicle;
		return vehicle != null && GetVehicleAvailable(vehicle.index);
	}
	
	// Centralised availability
	public static bool GetCostumeAvailable(int index)
	{
		// The single ownership test used by stats, prize filtering and `GetCostume`: earned,
		// bought, free, or bundled with an owned vehicle.
		return GetCostumeUnlocked(index) || GetCostumePurchased(index) || IsCostumeFree(index) || IsCostumeOwnedViaVehicleOwnership(index);
	}
	
	public static void SetCostume(int driver, int index)
	{
		current.costumeIndex[driver] = index;
	}
	
	public static int GetCostume(int driver)
	{
		// Self-corrects the worn costume: if it is no longer available, for example after a promo
		// ends, the driver falls back to their default and that choice is stored.
		if(!GetCostumeAvailable(current.costumeIndex[driver]))
		{
			SetCostume(driver, driver == 0 ? DEFAULT_COSTUME_PHIL : DEFAULT_COSTUME_ANITA);
		}
		return current.costumeIndex[driver];
	}
	
	public static bool HasInAppPurchasedAnyCostume()
	{
		// ORs all purchase bytes together; the result is non-zero only if at least one costume bit
		// is set.
		byte combined = 0x0;
		foreach(byte b in GameData.costumesIAP)
		{
		    combined |= b;
		}
		return combined != 0x0;
	}
	
	// vehicles
	public static void SetVehicleUnlocked(int index) // call when milestone or ath
	{
		current.vehiclesUnlocked[index / 8] |= (byte)(1 << (index & 0x7));
	}
	public static bool GetVehicleUnlocked(int index)
	{
		return (current.vehiclesUnlocked[index / 8] >> (index & 0x7) & 1) != 0x0;
	}
	public static bool GetVehiclePurchased(int index)
	{
		return (vehiclesIAP[index / 8] >> (index & 0x7) & 1) != 0x0;
	}
	public static void SetVehiclePromo(int index) // this is free
	{
		vehiclePromo = index;
	}
	public static int GetVehiclePromo() // this is free
	{
		return vehiclePromo;
	}
	
	/// <summary>
	/// Only the single promo index counts as a free vehicle; there are no fixed free vehicles.
	/// </summary>
	private static bool IsVehicleFree(int index)
	{
		return index == vehiclePromo;
	}
	
	// Centralised availability
	public static bool GetVehicleAvailable(int index)
	{
		// Earned unlocks, store purchases and the promo are combined here, so callers should use
		// this method rather than reading either mask directly.
		return GetVehicleUnlocked(index) || GetVehiclePurchased(index) || IsVehicleFree(index);
	}
	
	// primary
	public static void SetVehicle(int index)
	{
		current.vehicleIndex = index;
	}
	public static int GetPrimaryVehicle()
	{
		// Resets an unavailable primary choice to vehicle 0 and keeps that reset in the save.
		if(!GetVehicleAvailable(current.vehicleIndex))
		{
			SetVehicle(DEFAULT_VEHICLE);
		}
		return current.vehicleIndex;
	}
	
	// any
	public static int GetVehicle()
	{
		// During a trial the trial vehicle replaces the primary choice, without any ownership
		// check on it.
		return IsTrial() ? current.trialVehicleIndex : GetPrimaryVehicle();
	}
	public static bool HasInAppPurchasedAnyVehicle()
	{
	    byte combined = 0x0;
	    foreach(byte b in GameData.vehiclesIAP)
	    {
	        combined |= b;
	    }
	    return combined != 0x0;
	}
	
	// paying
	public static bool HasInAppPurchasedAnything()
	{
		// Counts vehicle and costume purchases and ad removal; the doublers are not tested here,
		// though the coin doubler also sets a vehicle bit.
		return HasInAppPurchasedAnyVehicle() || HasInAppPurchasedAnyCostume() || HasPaidToRemoveAds();
	}
	
	public static void AppendUnlockedThemes(ref List<int> list)
	{
		// Older players get three extra theme indices appended to the caller's list.
		if (current.version1player != 0)
		{
			list.Add(10);
			list.Add(11);
			list.Add(12);
		}
	}
	
	// presents
	public static void AddPrizeCollected()
	{
		current.prizesCollected++;
	}
	public static void SetPresentCollected()
	{
		current.presentLastAwardedTime = System.DateTime.UtcNow;
		current.presentsCollected++;
	}
	public static TimeSpan TimeToNextPresent()
	{
		// ready - 1st time
		if(current.presentsCollected == 0)
		{
			// A player who has never collected a present may take one at once.
			return TimeSpan.Zero;
		}
		
		// The result goes negative once the interval has passed; for example, an award at 10:00
		// UTC read at 17:00 UTC gives -1 hour.
		DateTime previousCollectionTime = current.presentLastAwardedTime;
		DateTime nextCollectionTime = previousCollectionTime.AddHours(PRESENT_INTERVAL_HOURS);
		DateTime timeNow = DateTime.UtcNow;
		return nextCollectionTime.Subtract(timeNow);
	}
	public static int GetPresentsCollected()
	{
		return current.presentsCollected;
	}
	public static void SetPresentForSeasonCollected()
	{
		current.presentForSeasonLastAwardedTime = System.DateTime.UtcNow;
		current.presentsForSeasonCollected++;
		// Records the season the present belongs to, so `GetPresentsForSeasonCollectedStreak` can
		// reset the streak when the season changes.
		current.presentsForSeasonIdentifier = SeasonsBase.getPresentsSeasonIdentifier;
		current.presentsForSeasonCollectedStreak++;
	}
	
	public static bool EligibleForPresentForSeason()
	{
		// first time seasonal presents is available, always allow the player to take one.
		if(current.presentsForSeasonCollected == 0)
		{
			return true;
		}
		else
		{
			DateTime lastPresent = current.presentForSeasonLastAwardedTime;
			// DateTime.Today is local midnight, and converting it to UTC lets it be compared with
			// the stored UTC award time, so one seasonal present is allowed per local calendar
			// day.
			DateTime today = DateTime.Today.ToUniversalTime();
			return lastPresent < today;
		}
	}
	public static int GetPresentsForSeasonCollected()
	{
		return current.presentsForSeasonCollected;
	}
	public static int GetPresentsForSeasonCollectedStreak()
	{
		// The streak is reset and stored as zero when the season has changed or the last present
		// is too old; reading the streak can therefore change the save.
		if(SeasonsBase.getPresentsSeasonIdentifier != current.presentsForSeasonIdentifier)
		{
			current.presentsForSeasonCollectedStreak = 0;
		}
		else
		{
			DateTime lastPresent = current.presentForSeasonLastAwardedTime;
			DateTime today = DateTime.Today.ToUniversalTime();
			// Whole days from the last award to today's local midnight. An award two days ago at
			// 20:00 gives 28 hours, so Days is 1 and the streak holds; anything 48 hours or more
			// before midnight resets it.
			if((today - lastPresent).Days > 1)
			{
				current.presentsForSeasonCollectedStreak = 0;
			}
		}
		return current.presentsForSeasonCollectedStreak;
	}
	
	// trial
	// 1. I get a trial for number x
	// 2. runs_until_offer is set to TRIAL_OFFER_INTERVAL
	// trial count is incremented (for statistical purposes only)
	// number of runs available for the trial is set to TRIAL_RUNS
	// index of vehicle trial is for is stored
	// 3. I complete the trial run
	// number of runs available for the trial is decremented
	
	// Trials are disabled: entering a trial is never offered.
	public static bool IsTrialAvailable()
	{
		// The steps above describe the trial flow, but with this returning false no trial is
		// entered through the offer path.
		return false;
	}
	/// <summary>
	/// Starts a trial: resets the offer countdown, grants TRIAL_RUNS runs and stores the vehicle
	/// that `GetVehicle` will return while runs remain.
	/// </summary>
	public static void ActivateTrial(int index)
	{
		current.trialsUsed++;
		current.trialOfferRunsTilNext = TRIAL_OFFER_INTERVAL;
		current.trialRunsRemaining = TRIAL_RUNS;
		current.trialVehicleIndex = index;
	}
	public static void RejectTrial()
	{
		current.trialOfferRunsTilNext = TRIAL_OFFER_INTERVAL;
	}
	public static void CancelTrial()
	{
		ClearTrialVehicle();
		current.trialRunsRemaining = 0;
	}
	public static bool IsTrial()
	{
		// A trial is active only while runs remain; `ApplySessionStats` counts them down once per
		// applied run.
		return current.trialRunsRemaining > 0;
	}
	public static bool IsTrialComplete()
	{
		// True after the runs are used up but before `ClearTrialVehicle`, letting the end-of-trial
		// case be detected once.
		return !IsTrial() && current.trialVehicleIndex >= 0;
	}
	public static int GetTrialRunsRemaining()
	{
		return current.trialRunsRemaining;
	}
	public static int GetTrialVehicle()
	{
		return current.trialVehicleIndex;
	}
	public static void ClearTrialVehicle()
	{
		current.trialVehicleIndex = -1;
	}
	
	// coins
	public static void SpendCoinsOnPrize(int count)
	{
		current.coinsSpentPrizes += count;
	}
	public static void SpendCoinsOnProduct(int count)
	{
		current.coinsSpentProducts += count;
	}
	public static void SpendCoinsOnRevive(int count)
	{
		current.coinsSpentRevives += count;
	}
	public static int GetCoinValue()
	{
		// The coin doubler makes each collected coin worth 2.
		return HasCoinDoubler() ? 2 : 1;
	}
	public static void AddCollectedCoin()
	{
		coinsCollected += GetCoinValue();
	}
	public static void AddCoinsByAd(int count)
	{
		current.coinsByAd += count;
	}
	public static void AddPresentCoins(int count)
	{
		current.coinsByPresent += count;
	}
	public static void AddMissionCoins(int count)
	{
		current.coinsByMission += count;
	}
	public static void AddCoinsByCoinsForCars(int count)
	{
		current.coinsfromcarsforcoins+= count;
	}
	public static void AddMilestoneCoins(int count)
	{
		current.coinsFromMilestones += count;
	}
	public static void AddCoinsByPurchase(int count)
	{
		current.coinsPurchased += count;
	}
	

	public static int GetTotalCoinCount()
	{
		// Balance is derived rather than stored: every earning source minus every spending
		// counter.
		return GetCoinEarnTotal() - (current.coinsSpentPrizes + current.coinsSpentProducts + current.coinsSpentRevives);
	}
	public static int GetCoinEarnTotal()
	{
		// Includes `coinsFromIAP`, a static that `SaveData` does not write and that
		// `ApplyNonConsumable` rebuilds from purchase bonuses.
		return current.coinsCollectedTotal + current.coinsByAd + current.coinsByPresent + current.coinsByMission + current.coinsfromcarsforcoins +  current.coinsPurchased + coinsFromIAP + current.coinsFromMilestones;
	}
	
	// Weapons
	public static void SpendShield()
	{
		// The spent counter moves down by one, so the sum in `GetTotalShieldCount` drops by one;
		// for example, 3 from milestones, 2 bought and -4 spent leaves 1.
		current.shieldsSpent -= 1;
	}
	public static void AddShieldsFromMilstone(int count)
	{
		current.shieldsByMilestone += count;
	}
	public static void AddShieldsFromPurchases(int count)
	{
		current.shieldsByPurchase += count;
	}
	public static int GetTotalShieldCount()
	{
		// The same three-counter sum is used for LMGs, rockets and armor below.
		return current.shieldsByMilestone + current.shieldsByPurchase + current.shieldsSpent;
	}
	public static void SpendLMG()
	{
		current.lmgsSpent -= 1;
	}
	public static void AddLMGsFromMilstone(int count)
	{
		current.lmgsByMilestone += count;
	}
	public static void AddLMGsFromPurchases(int count)
	{
		current.lmgsByPurchase += count;
	}
	public static int GetTotalLMGCount()
	{
		return current.lmgsByMilestone + current.lmgsByPurchase + current.lmgsSpent;
	}
	public static void SpendRocket()
	{
		current.rocketsSpent -= 1;
	}
	public static void AddRocketsFromMilstone(int count)
	{
		current.rocketsByMilestone += count;
	}
	public static void AddRocketsFromPurchases(int count)
	{
		current.rocketsByPurchase += count;
	}
	public static int GetTotalRocketCount()
	{
		return current.rocketsByMilestone + current.rocketsByPurchase + current.rocketsSpent;
	}
	public static void SpendArmor()
	{
		current.armorSpent -= 1;
	}
	public static void AddArmorFromMilstone(int count)
	{
		current.armorByMilestone += count;
	}
	public static void AddArmorFromPurchases(int count)
	{
		current.armorByPurchase += count;
	}
	public static int GetTotalArmorCount()
	{
		return current.armorByMilestone + current.armorByPurchase + current.armorSpent;
	}
	// Whole number of miles
	public static void AddDistanceFromPurchase(float count)
	{
		// Purchased distance is kept apart from driven distance, and `GetTravelledDistanceTotal`
		// adds it back.
		current.distanceFromPurchase += count;
	}

	public static float GetDistanceFromPurchase()
	{
		return current. distanceFromPurchase;
	}

	public static void AddDistanceFromReward(float count)
	{
		current.distanceFromReward += count;
	}

	public static float GetDistanceFromReward()
	{
		return current.distanceFromReward;
	}

	public static void AddDistanceFromAds(float count)
	{
		current.distanceFromAds += count;
	}

	public static float GetDistanceFromAds()
	{
		return current.distanceFromAds;
	}

	public static void AddAppliedDistanceFromPurchase(float count)
	{
		current.appliedDistanceFromPurchase += count;
	}

	public static float GetAppliedDistanceFromPurchase()
	{
		return current.appliedDistanceFromPurchase;
	}

	public static void AddAppliedTravelDistance(float count)
	{
		current.appliedTravelDistance += count;
	}

	public static float GetAppliedTravelDistance()
	{
		return current.appliedTravelDistance;
	}

	public static float GetAppliedDistanceTotal()
	{
		// Uses `distanceFromReward` directly because reward distance has no separate applied
		// counter.
		return current.appliedDistanceFromPurchase + current.appliedTravelDistance + current.distanceFromReward + current.appliedDistanceFromAds;
	}

	public static void AddAppliedDistanceFromAds(float count)
	{
		current.appliedDistanceFromAds += count;
	}

	public static float GetAppliedDistanceFromAds()
	{
		return current.appliedDistanceFromAds;
	}

	// for collecting prize cars
	public static VehicleInfo [] GetEligiblePrizeCars()
	{
		// Uses the map index of the current theme as the set to filter on.
		return GetEligiblePrizeCars(ThemeMapDatabase.instance.GetMapIndex(ThemeInfo.currentIndex));
	}
	public static VehicleInfo [] GetEligiblePrizeCars(int set)
	{
		VehicleInfo [] data = VehicleInfoSet.instance.data;
		List<VehicleInfo> result = new List<VehicleInfo>(data.Length);
		for(int i = 0; i < data.Length; ++i)
		{
			// Excludes vehicle 0, vehicles not in the prize pool, specials, bought vehicles, the
			// vehicle in use, vehicles already available, and vehicles from other sets, leaving
			// only prizes the player could still win in this set.
			if(i == 0) continue; // exclude the default car
			if(!data[i].available_prizepool) continue; // not in prize pool

			if(data[i].special) continue; // exclude specials
			if(GetVehiclePurchased(i)) continue;
			// `GetVehicle` may return a trial vehicle, which is excluded as well.
			if(i == GetVehicle()) continue;
			if(GetVehicleAvailable(i)) continue;

			// Exclude the cars from other sets now
			if(set != data[i].set) continue;
			
			result.Add(data[i]);
		}
		return result.ToArray();
	}

	public static CostumeItemInfo [] GetEligiblePrizeCostumes()
	{
		return GetEligiblePrizeCostumes(ThemeMapDatabase.instance.GetMapIndex(ThemeInfo.currentIndex));
	}
	/// <summary>
	/// Same filtering idea for costumes. `GetCostume(GetDriver())` runs on each pass and may reset
	/// the worn costume as a side effect.
	/// </summary>
	public static CostumeItemInfo [] GetEligiblePrizeCostumes(int set)
	{
		CostumeItemInfo [] data = CostumeInfoSet.instance.data;
		List<CostumeItemInfo> result = new List<CostumeItemInfo>(data.Length);
		for(int i = 0; i < data.Length; ++i)
		{
			CostumeItemInfo costume = CostumeInfoSet.instance.GetCostume(i);
			if(i == 0 || i == 1) continue; // exclude the default onesies
			if(GetCostumePurchased(i)) continue;
			if(i == GetCostume(GetDriver())) continue;
			// exclude specials
			if(costume.specialAbility != CrashEffect.Effect.None) continue;
			// only opt in, everything else excluded by default
			if(!costume.available_prizepool) continue;
			// Costume promos are tied to purchases of vehicles
			if(costume.bundledVehicle != null) continue;
			// Costumes that are free, earned, bought or bundled with an owned vehicle are dropped
			// by this one test.
			if(GetCostumeAvailable(i)) continue;
			// Exclude the costumes from other sets now
			if(set != data[i].set) continue;
			
			result.Add(data[i]);
		}
		return result.ToArray();
	}
	
	// for the Stats screen (and transferring to the total counts)
	public static void ApplySessionStats()
	{
		current.travelledDistanceMax = Mathf.Max(travelledDistance, current.travelledDistanceMax);
		// The running maximum ignores the distance doubler, while the lifetime total counts the
		// run twice when the doubler is owned; a 100 m run adds 200 m.
		current.travelledDistanceTotal += travelledDistance * (distanceDoublerOwned ? 2 : 1);
		
		current.thrownDistanceMax = Mathf.Max(thrownDistance, current.thrownDistanceMax);
		current.thrownDistanceTotal += thrownDistance;
		current.thrownHeightMax = Mathf.Max(thrownHeight, current.thrownHeightMax);
		current.carFlipsMax = Mathf.Max(carFlips, current.carFlipsMax);
		current.carFlipsTotal += carFlips;
		current.treesHitTotal += treesHit;
		current.coinsCollectedTotal += coinsCollected;
		
		// Only coins are cleared here; the other session stats stay until `ResetSessionStats`.
		coinsCollected = 0;
		
		// Each applied run either spends a trial run or moves the next trial offer one run closer.
		if(IsTrial())
		{
			current.trialRunsRemaining--;
		}
		else
		{
			current.trialOfferRunsTilNext--;
		}
	}
	public static void ResetSessionStats()
	{
		// Clears all per-run counters before a new run; it does not touch lifetime totals.
		travelledDistance = 0.0f;
		thrownDistance = 0.0f;
		thrownHeight = 0.0f;
		carFlips = 0;
		treesHit = 0;
		coinsCollected = 0;
	}
	
	// for fetching lifetime stats for each individual item on the pause screen
	public static float GetTravelledDistanceMax()
	{
		return current.travelledDistanceMax;
	}
	public static float GetBaseTravelledDistanceTotal()
	{
		return current.travelledDistanceTotal;
	}
	// ^ does not include distance from IAP
	public static float GetTravelledDistanceTotal()
	{
		// The displayed total adds purchased, rewarded and ad distance to driven distance, while
		// `GetBaseTravelledDistanceTotal` returns driven distance alone.
		return current.travelledDistanceTotal + current.distanceFromPurchase + current.distanceFromReward + current.distanceFromAds;
	}
	public static float GetThrownDistanceMax()
	{
		return current.thrownDistanceMax;
	}
	public static float GetThrownDistanceTotal()
	{
		return current.thrownDistanceTotal;
	}
	public static float GetThrownHeightMax()
	{
		return current.thrownHeightMax;
	}
	public static int GetCarFlipsMax()
	{
		return current.carFlipsMax;
	}
	public static int GetCarFlipsTotal()
	{
		return current.carFlipsTotal;
	}
	public static int GetTreesHitTotal()
	{
		return current.treesHitTotal;
	}
	public static float VehiclesOwned(bool storeOnly = true)
	{
		// With `storeOnly`, only vehicles sold in the store are counted. If the filtered list is
		// empty, 0 / 0f gives NaN.
		VehicleInfo[] vehicles = storeOnly ? Array.FindAll(VehicleInfoSet.instance.data, (vehicle) => vehicle.available_store) : VehicleInfoSet.instance.data;
		int owned = 0;
		for(int i = 0; i < vehicles.Length; ++i)
		{
			if(GetVehicleAvailable(vehicles[i].index))
			{
				owned++;
			}
		}
		// Returns a fraction from 0 to 1, which the percentage helper scales and formats with no
		// decimals; 30 of 120 vehicles gives "25%".
		return owned / (float)vehicles.Length;
	}
	public static string VehiclesOwnedPercentage(bool storeOnly = true)
	{
		return (VehiclesOwned(storeOnly) * 100.0f).ToString("N0") + "%";
	}
	public static float CostumesOwned(bool storeOnly = true)
	{
		CostumeItemInfo[] costumes = storeOnly ? Array.FindAll(CostumeInfoSet.instance.data, (costume) => costume.available_store) : CostumeInfoSet.instance.data;
		int owned = 0;
		for(int i = 0; i < costumes.Length; ++i)
		{
			if(GetCostumeAvailable(costumes[i].index))
			{
				owned++;
			}
		}
		return owned / (float)costumes.Length;
	}
	public static string CostumesOwnedPercentage(bool storeOnly = true)
	{
		return (CostumesOwned(storeOnly) * 100.0f).ToString("N0") + "%";
	}
	
	private static void AddStatPair(string descLookup, string value, ref List<string> list)
	{
		// Each stat adds two list entries, a translated label ending in a colon and its formatted
		// value, so the ticker array alternates label and value.
		list.Add(Translation.Get(descLookup) + ":");
		list.Add(value);
	}
	public static string [] GetStatsForTicker()
	{
		List<string> uintStats = new List<string>();
		AddStatPair("statsticker.travelledDistanceMax", current.travelledDistanceMax.ToString("N1") + "m", ref uintStats);
		AddStatPair("statsticker.travelledDistanceTotal", current.travelledDistanceTotal.ToString("N1") + "m", ref uintStats);
		AddStatPair("statsticker.coinsCollected", current.coinsCollectedTotal .ToString(), ref uintStats);
		AddStatPair("statsticker.vehicles", VehiclesOwnedPercentage(), ref uintStats);
		AddStatPair("statsticker.costumes", CostumesOwnedPercentage(), ref uintStats);
		AddStatPair("statsticker.thrownDistanceMax", current.thrownDistanceMax.ToString("N1") + "m", ref uintStats);
		AddStatPair("statsticker.thrownDistanceTotal", current.thrownDistanceTotal.ToString("N1") + "m", ref uintStats);
		AddStatPair("statsticker.thrownHeightMax", current.thrownHeightMax.ToString("N1") + "m", ref uintStats);
		AddStatPair("statsticker.treesHitTotal", current.treesHitTotal.ToString(), ref uintStats);
		AddStatPair("statsticker.carFlipsMax", current.carFlipsMax.ToString(), ref uintStats);
		AddStatPair("statsticker.carFlipsTotal", current.carFlipsTotal.ToString(), ref uintStats);
		
		return uintStats.ToArray();
	}
	
	/// <summary>
	/// Puts the pre-crash distance back into the session and subtracts from the lifetime total the
	/// same amount `ApplySessionStats` added for it, doubler included, so applying the run again
	/// after the revive counts it only once.
	/// </summary>
	public static void Revive(float previousTravelledDistance)
	{
		// restore
		travelledDistance = previousTravelledDistance;
		
		// subtract total
		current.travelledDistanceTotal -= previousTravelledDistance * (distanceDoublerOwned ? 2 : 1);
	}
	
	// Add achievements progress
	public static void ApplyAchievements()
	{
		// Distance achievements report a fraction clamped to 0..1 of each target in metres.
		Achievements.SetProgress("runbronze", Mathf.Clamp01(current.travelledDistanceMax / 500.0f));
		Achievements.SetProgress("runsilver", Mathf.Clamp01(current.travelledDistanceMax / 1500.0f));
		Achievements.SetProgress("rungold", Mathf.Clamp01(current.travelledDistanceMax / 3000.0f));
		
		Achievements.SetProgress("distancebronze", Mathf.Clamp01(current.travelledDistanceTotal / 500.0f));
		Achievements.SetProgress("distancesilver", Mathf.Clamp01(current.travelledDistanceTotal / 5000.0f));
		Achievements.SetProgress("distancegold", Mathf.Clamp01(current.travelledDistanceTotal / 50000.0f));
		
		Achievements.SetProgress("flybronze", Mathf.Clamp01(current.thrownDistanceTotal / 100.0f));
		Achievements.SetProgress("flysilver", Mathf.Clamp01(current.thrownDistanceTotal / 1000.0f));
		Achievements.SetProgress("flygold", Mathf.Clamp01(current.thrownDistanceTotal / 10000.0f));
		
		int coins = GetCoinEarnTotal();
		// Count-based achievements pass the raw count and the target to the other `SetProgress`
		// overload.
		Achievements.SetProgress("coinbronze", coins, 500);
		Achievements.SetProgress("coinsilver", coins, 1500);
		Achievements.SetProgress("coingold", coins, 5000);
		
		Achievements.SetProgress("treebronze", current.treesHitTotal, 10);
		Achievements.SetProgress("treesilver", current.treesHitTotal, 100);
		Achievements.SetProgress("treegold", current.treesHitTotal, 1000);
		
		Achievements.SetProgress("flipbronze", current.carFlipsTotal, 1);
		Achievements.SetProgress("flipsilver", current.carFlipsTotal, 10);
		Achievements.SetProgress("flipgold", current.carFlipsTotal, 100);
		
		Achievements.ReportAll();
	}
	
	//
	// Applying consumables to their respective properties
	//
	public static bool IsConsumable(string product_id)
	{
		ShopItemDataSet.ShopItemData data = ShopItemDataSet.instance.GetItem(product_id);
		// Unknown product ids are treated as non-consumable.
		return data != null ? data.consumable : false;
	}
	public static bool ApplyConsumable(string product_id, long quantity)
	{
		ShopItemDataSet.ShopItemData data = ShopItemDataSet.instance.GetItem(product_id);
		// Applies the grant, saves it synchronously and undoes it on save failure, so an unsaved
		// grant is not left in memory; the purchase is recorded only after a successful save.
		if(data == null) return false;
		if(!AddShopItem(data, quantity)) return false;
		
		// Persist changes
		if(!Save(true)) // save without sync is bad because something crashes while saving
		{
			// Remove changes, not saved
			AddShopItem(data, -quantity);
			return false;
		}
		
		// Runs only when both the grant and the save succeeded.
		BrakesOffers.RecordPurchase(product_id);
		return true;
	}
	private static bool AddShopItem(ShopItemDataSet.ShopItemData item, long quantity)
	{
		// A pack grants each of its items scaled by quantity and returns true whatever each item's
		// result was; a single item needs a positive value.
		if(item.type == ShopItemDataSet.ShopItemData.ConsumableType.PACK)
		{
			for(int i = 0; i < item.packItems.Length; ++i)
			{
				// `quantity` is cast to int before multiplying, and a negative quantity (the
				// rollback in `ApplyConsumable`) subtracts the same amounts.
				ApplyConsumableShopItem(item.packItems[i].type, item.packItems[i].value * (int)quantity);
			}
			return true;
		}
		else if(item.value > 0)
		{
			return ApplyConsumableShopItem(item.type, item.value * (int)quantity);
		}
		return false;
	}
	private static bool ApplyConsumableShopItem(ShopItemDataSet.ShopItemData.ConsumableType type, int value)
	{
		// Routes a value to the purchase counter of its consumable type; any other type returns
		// false, so `AddShopItem` reports that nothing was granted.
		switch(type)
		{
			case ShopItemDataSet.ShopItemData.ConsumableType.COINS:
				AddCoinsByPurchase(value);
				break;
			case ShopItemDataSet.ShopItemData.ConsumableType.SHIELD:
				AddShieldsFromPurchases(value);
				break;
			case ShopItemDataSet.ShopItemData.ConsumableType.ARMOR:
				AddArmorFromPurchases(value);
				break;
			case ShopItemDataSet.ShopItemData.ConsumableType.LMG:
				AddLMGsFromPurchases(value);
				break;
			case ShopItemDataSet.ShopItemData.ConsumableType.ROCKETS:
				AddRocketsFromPurchases(value);
				break;
			case ShopItemDataSet.ShopItemData.ConsumableType.MILES:
				AddDistanceFromPurchase(value);
				break;
			default:
				return false;
		}
		return true;
	}

	public static void ApplyNonConsumable(string product_id)
	{
		// The coin doubler is bought as its own product but is stored as the piggybank vehicle's
		// product id.
		if(product_id == COIN_DOUBER_ID)
		{
			product_id = "car.pig";
		}
		// An id can match a vehicle, a costume, ad removal, the distance doubler or a pack; each
		// check runs in turn unless an earlier branch returns.
		int index = VehicleInfoSet.instance.GetIndex(product_id);
		if(index >= 0 && index < (vehiclesIAP.Length * 8))
		{
			// Returns at once if this vehicle was already bought, which also stops the costume,
			// ads and pack checks for this id and prevents its bonus coins being added twice.
			if(GetVehiclePurchased(index)) return;
			vehiclesIAP[index / 8] |= (byte)(1 << (index & 0x7));
			if(index == PIGGYBANK_VEHICLE)
			{
			    piggybankOwned = true;
			}
			VehicleInfo info = VehicleInfoSet.instance.data[index];
			if(info.bonusCoins > 0)
			{
				coinsFromIAP += info.bonusCoins;
			}
		}
		int index2 = CostumeInfoSet.instance.GetIndex(product_id);
		if(index2 >= 0 && index2 < (costumesIAP.Length * 8))
		{
			// Same duplicate guard for costumes, so bonus coins are added once per costume.
			if(GetCostumePurchased(index2)) return;
			costumesIAP[index2 / 8] |= (byte)(1 << (index2 & 0x7));
			CostumeItemInfo costumeInfo = CostumeInfoSet.instance.data[index2];
			if(costumeInfo.bonusCoins > 0)
			{
				coinsFromIAP += costumeInfo.bonusCoins;
			}
		}
		if(product_id == UNLOCK_ADS_PRODUCT_ID)
		{
			adsRemoved = true;
			return;
		}
		if(product_id == DISTANCE_DOUBLER_ID)
		{
			distanceDoublerOwned = true;
			return;
		}
		// A pack product applies each contained product id by calling this method again.
		PurchasePacks.Pack pack = PurchasePacks.GetPackFromPackProductID(product_id);
		if(pack != null)
		{
			foreach(string product in pack.productIDs)
			{
				GameData.ApplyNonConsumable(product);
			}
		}
	}
	
	/// <summary>
	/// Cached app files directory; `GetSaveGamePath` fills it on first use if it is still null.
	/// </summary>
	internal static string androidSavePath;
	
	// easily obtain savegame reference without duplication throughout multiple classes
	private static string GetSaveGamePath()
	{
		// Asks the Android activity for its internal files directory through JNI once, then reuses
		// the cached path; the using blocks dispose the Java references.
		if(androidSavePath == null)
		{
			using (var actClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			{
				using(var act = actClass.GetStatic<AndroidJavaObject>("currentActivity"))
				{
					using(var dir = act.Call<AndroidJavaObject>("getFilesDir"))
					{
						androidSavePath = dir.Call<string>("getAbsolutePath");
					}
				}
			}
		}
		return androidSavePath;
	}
	
	public static bool Save(bool sync = false)
	{
		// Uses one base name with three extensions: the live file, a temporary file and a backup,
		// all passed to `Persist` with `SaveData` as the writer.
		var saveGamePath = GetSaveGamePath() + "/savegame";
		var saveFile = saveGamePath + ".dat";
		var tmpFile = saveGamePath + ".tmp";
		var bakFile = saveGamePath + ".old";
		// The synchronous path is used by `ApplyConsumable`, where the result decides whether a
		// purchase grant is kept.
		bool result = sync ?
			Persist.SaveDataWithBackupSync(saveFile, tmpFile, bakFile, current.SaveData, true) :
			Persist.SaveDataWithBackup(saveFile, tmpFile, bakFile, current.SaveData, true);
		return result;
	}

	public static event Action gameLoaded;
	
	/// <summary>
	/// Reads into a fresh default instance, so fields absent from older save versions keep their
	/// defaults. On failure a new default save becomes current, `IsNewSaveGame` then returns true,
	/// and listeners to `gameLoaded` run in either case.
	/// </summary>
	public static bool Load()
	{
		var saveGamePath = GetSaveGamePath() + "/savegame";
		
		// hacky!
		GameData.current = null;
		
		GameData backup = new GameData();
		// `LoadData` is the reader for each file `Persist` tries, and its false return marks a
		// file as unusable.
		bool bSuccess = Persist.LoadDataOrBackup(saveGamePath + ".dat", saveGamePath + ".tmp", saveGamePath + ".old", backup.LoadData, true);
		if(bSuccess)
		{
			GameData.current = backup;
		}
		else
		{
			GameData.current = new GameData();
		}
		
		// Cache whether we are in a new game
		newSaveGame = !bSuccess;
		if(gameLoaded != null)
		{
			gameLoaded();
		}
		return bSuccess;
	}
	public static bool IsLoaded()
	{
		return GameData.current != null;
	}
	
	// tutorial + window
	private static bool newSaveGame = false;
	public static bool IsNewSaveGame()
	{
		return newSaveGame;
	}
	
	public static DateTime GetCreationDate()
	{
		// Returns the stored UTC creation time, or local now when nothing is loaded.
		return current != null ? current.creationDate : DateTime.Now;
	}

	//
	// save game data
	//
	private void SaveData(Stream output)
	{
		// The write order here must match the read order in `Load_v_0_X` exactly, and a new field
		// needs a VERSION_MINOR bump plus a matching version-gated read.
		BinaryWriter bout = new BinaryWriter(output);
		
		// serialize the header
		bout.Write(MAGIC_NONCE); // magic header nonce
		bout.Write(VERSION_MAJOR);
		bout.Write(VERSION_MINOR);
		
		// Only the instance flags are saved; static purchase and promo state is not written.
		bout.Write(flags);
		bout.Write(this.creationDate.Ticks);
		bout.Write(this.prizesCollected);
		bout.Write(this.presentsCollected);
		bout.Write(this.presentLastAwardedTime.Ticks);
		bout.Write(this.presentsForSeasonCollected);
		bout.Write(this.presentForSeasonLastAwardedTime.Ticks);
		bout.Write(this.presentsForSeasonIdentifier);
		bout.Write(this.presentsForSeasonCollectedStreak);
		bout.Write(this.trialsUsed);
		bout.Write(this.trialOfferRunsTilNext);
		bout.Write(this.trialRunsRemaining);
		bout.Write(this.trialVehicleIndex);
		bout.Write(this.coinsSpentPrizes);
		bout.Write(this.coinsSpentProducts);
		bout.Write(this.coinsSpentRevives);
		bout.Write(this.coinsCollectedTotal);
		bout.Write(this.coinsByAd);
		bout.Write(this.coinsByPresent);
		bout.Write(this.coinsByMission);
		bout.Write(this.coinsfromcarsforcoins);
		bout.Write(this.coinsPurchased);
		bout.Write(this.coinsFromMilestones);
		bout.Write(this.driverIndex);
		bout.Write(this.costumeIndex[0]);
		bout.Write(this.costumeIndex[1]);
		// Byte arrays are written raw with no length prefix, so the reader must know the size:
		// currently COSTUME_BYTES here and VEHICLE_BYTES for vehicles.
		bout.Write(this.costumesUnlocked);
		bout.Write(this.vehicleIndex);
		bout.Write(this.vehiclesUnlocked);
		bout.Write(this.travelledDistanceMax);
		bout.Write(this.travelledDistanceTotal);
		bout.Write(this.thrownDistanceMax);
		bout.Write(this.thrownDistanceTotal);
		bout.Write(this.thrownHeightMax);
		bout.Write(this.carFlipsMax);
		bout.Write(this.carFlipsTotal);
		bout.Write(this.treesHitTotal);
		// Written as a single byte, matching `ReadByte` in the loader.
		bout.Write(this.version1player);
		bout.Write(this.shieldsSpent);
		bout.Write(this.shieldsByMilestone);
		bout.Write(this.shieldsByPurchase);
		bout.Write(this.lmgsSpent);
		bout.Write(this.lmgsByMilestone);
		bout.Write(this.lmgsByPurchase);
		bout.Write(this.rocketsSpent);
		bout.Write(this.rocketsByMilestone);
		bout.Write(this.rocketsByPurchase);
		bout.Write(this.armorSpent);
		bout.Write(this.armorByMilestone);
		bout.Write(this.armorByPurchase);
		bout.Write(this.distanceFromPurchase);
		bout.Write(this.distanceFromReward);
		bout.Write(this.appliedDistanceFromPurchase);
		bout.Write(this.vehicleSetsUnlocked);
		bout.Write(this.costumeSetsUnlocked);
		bout.Write(this.appliedTravelDistance);
		bout.Write(this.distanceFromAds);
		bout.Write(this.appliedDistanceFromAds);
		// trailing nonce
		bout.Write(MAGIC_NONCE);
	}

	private bool LoadData(Stream input)
	{
		// Returns false rather than reading further when the leading nonce, the version or the
		// trailing nonce does not match.
		BinaryReader bin = new BinaryReader(input);

		// attempt to read and verify the header
		// if the first nonce fails we don't want to read
		// any further and are probably reading binary files
		// of some ilk
		uint header = bin.ReadUInt32();
		// Stopping at a wrong nonce avoids treating an unrelated file as a save.
		if(header != MAGIC_NONCE)
		{
			return false;
		}

		// read file version
		ushort versionMajor = bin.ReadUInt16();
		ushort versionMinor = bin.ReadUInt16();
		
		// check versioning
		// only major version 0 up to the current minor version is supported
		if(versionMajor == 0 && versionMinor <= VERSION_MINOR)
		{
			// Every supported version goes through one reader that skips fields newer than
			// `versionMinor`.
			return Load_v_0_X(bin, versionMajor, versionMinor);
		}

		return false;
	}
	/// <summary>
	/// `BinaryReader.Read` may return fewer bytes than asked, so this loops until `count` bytes are
	/// read and throws IOException if the stream ends first.
	/// </summary>
	private void BufferRead(BinaryReader bin, byte [] buffer, int count)
	{
		int read = 0;
		while(read < count)
		{
			int chunk = bin.Read(buffer, read, count - read);
			if(chunk <= 0)
			{
				throw new IOException();
			}
			read += chunk;
		}
	}
	/// <summary>
	/// Reads fields in the order `SaveData` writes them, skipping each one added after the file's
	/// minor version so an older file stays aligned.
	/// </summary>
	private bool Load_v_0_X(BinaryReader bin, ushort versionMajor, ushort versionMinor)
	{
		// there are some potential long words in the upper region of the buffer
		// so we need to account for how they may affect the serialized object
		int costume_bytes = versionMinor >= 21 ? COSTUME_BYTES : versionMinor >= 9 ? 16 : versionMinor >= 8 ? 12 : 8;
		// Bitmask sizes grew over versions, so only the bytes an old file holds are read into the
		// larger arrays and the rest stay zero; for example, minor version 10 reads 16 costume and
		// 16 vehicle bytes.
		int vehicle_bytes = versionMinor >= 21 ? VEHICLE_BYTES : versionMinor >= 13 ? 20 : versionMinor >= 9 ? 16 : versionMinor >= 5 ? 12 : 8;
		
		// Set bitmasks have been two bytes since they were added at minor version 26.
		int set_bytes = 2;
		// `flags` is read straight after the 8-byte header checked by `LoadData`.
		flags = bin.ReadUInt32();
		if(versionMinor >= 19)
		{
			// Saves older than version 19 have no creation time, so the load time is used.
			creationDate = new DateTime(bin.ReadInt64(), DateTimeKind.Utc);
		}
		else
		{
			creationDate = DateTime.UtcNow;
		}
		prizesCollected = bin.ReadInt32();
		presentsCollected = bin.ReadInt32();
		presentLastAwardedTime = new DateTime(bin.ReadInt64(), DateTimeKind.Utc);
		if(versionMinor >= 11)
		{
			presentsForSeasonCollected = bin.ReadInt32();
			presentForSeasonLastAwardedTime = new DateTime(bin.ReadInt64(), DateTimeKind.Utc);
		}
		if(versionMinor >= 15)
		{
			presentsForSeasonIdentifier = bin.ReadInt64();
			presentsForSeasonCollectedStreak = bin.ReadInt32();
		}
		if(versionMinor >= 2) // These aren't in the initial version of the game...
		{
			trialsUsed = bin.ReadInt32();
			trialOfferRunsTilNext = bin.ReadInt32();
			trialRunsRemaining = bin.ReadInt32();
		}
		if(versionMinor >= 6)
		{
			trialVehicleIndex = bin.ReadInt32();
		}

		// Spending and earning counters absent from the file stay zero.
		coinsSpentPrizes = bin.ReadInt32();
		if(versionMinor >= 10) // coinsSpentProducts
		{
			coinsSpentProducts = bin.ReadInt32();
		}
		if(versionMinor >= 16)
		{
			coinsSpentRevives = bin.ReadInt32();
		}
		coinsCollectedTotal = bin.ReadInt32();
		coinsByAd = bin.ReadInt32();
		coinsByPresent = bin.ReadInt32();  
		if(versionMinor >= 7)
		{
			coinsByMission = bin.ReadInt32();   
		}
		if(versionMinor >= 12)
		{
			coinsfromcarsforcoins = bin.ReadInt32();
		}
		if(versionMinor >= 18)
		{
			coinsPurchased = bin.ReadInt32();
		}
		if(versionMinor >= 20)
		{
			coinsFromMilestones = bin.ReadInt32();
		}
		if(versionMinor >= 3)
		{
			driverIndex = bin.ReadInt32();
		}
		// Before version 4 no costume data exists, so the constructor's default costumes and
		// unlocks remain.
		if(versionMinor >= 4)
		{
			costumeIndex[0] = bin.ReadInt32();
			costumeIndex[1] = bin.ReadInt32();
			BufferRead(bin, costumesUnlocked, costume_bytes);
		}
		
		// The vehicle index and vehicle mask are present in every version.
		vehicleIndex = bin.ReadInt32();
		BufferRead(bin, vehiclesUnlocked, vehicle_bytes);
		if(versionMinor <= 13)
		{
			// For saves of version 13 or lower this sets byte 15, bit 4, vehicle index 124.
			vehiclesUnlocked[15] |= 16;
		}
		travelledDistanceMax = bin.ReadSingle();
		travelledDistanceTotal = bin.ReadSingle();
		thrownDistanceMax = bin.ReadSingle();
		thrownDistanceTotal = bin.ReadSingle();
		thrownHeightMax = bin.ReadSingle();
		carFlipsMax = bin.ReadInt32();
		carFlipsTotal = bin.ReadInt32();
		treesHitTotal = bin.ReadInt32();
		// In version 5 or older saves, an active trial was stored as the current vehicle, so it
		// moves to `trialVehicleIndex` and the primary vehicle resets to the default.
		if(versionMinor <= 5)
		{
			if(trialRunsRemaining > 0)
			{
				trialVehicleIndex = vehicleIndex;
				// Scout doesn't get used if we have the trial version
				vehicleIndex = DEFAULT_VEHICLE;
			}
		}
		// A version 8 save with trial runs but no trial vehicle has its trial cancelled so
		// `GetVehicle` never returns -1.
		if(versionMinor == 8)
		{
			if((trialRunsRemaining > 0) && (trialVehicleIndex < 0))
			{
				trialRunsRemaining = 0;
			}
		}
		

		// Uses the static flag rather than file data, so the grant applies to any loaded version.
		if(ownSkylineModHack)
		{
			vehiclesUnlocked[SKYLINE_MOD_VEHICLE / 8] |= (byte)(1 << (SKYLINE_MOD_VEHICLE & 0x7));
		}
		
		// Saves before version 17 mark the player as version 1 and switch the theme and its
		// preference to index 13.
		if(versionMinor >= 17)
		{
			version1player = bin.ReadByte();
		}
		else
		{
			version1player = 1;
			ThemeInfo.SetTheme(13);
			ThemeInfo.SetThemePreference(13); // This needs to occur too for continue game etc...
		}
		
		// Consumable counters exist from version 22, read in the same spent, milestone, purchase
		// order as written.
		if(versionMinor >= 22)
		{
		    this.shieldsSpent = bin.ReadInt32();
		    this.shieldsByMilestone = bin.ReadInt32();
		    this.shieldsByPurchase = bin.ReadInt32();
		    this.lmgsSpent = bin.ReadInt32();
		    this.lmgsByMilestone = bin.ReadInt32();
		    this.lmgsByPurchase = bin.ReadInt32();
		    this.rocketsSpent = bin.ReadInt32();
		    this.rocketsByMilestone = bin.ReadInt32();
		    this.rocketsByPurchase = bin.ReadInt32();
		    this.armorSpent = bin.ReadInt32();
		    this.armorByMilestone = bin.ReadInt32();
		    this.armorByPurchase = bin.ReadInt32();
		}
		if(versionMinor >= 23)
		{
			this.distanceFromPurchase = bin.ReadSingle();
		}
		if(versionMinor >= 24)
		{
			this.distanceFromReward = bin.ReadSingle();
		}
		if(versionMinor >= 25)
		{
			this.appliedDistanceFromPurchase = bin.ReadSingle();
		}
		if(versionMinor >= 26)
		{
			BufferRead(bin, vehicleSetsUnlocked, set_bytes);
			BufferRead(bin, costumeSetsUnlocked, set_bytes);
		}
		// Older saves take their whole driven total as already applied, so it is not credited
		// again as new travel.
		if(versionMinor >= 27)
		{
			this.appliedTravelDistance = bin.ReadSingle();
		}
		else
		{
			// Reclaim distance stats in this session and prevous sessions
			this.appliedTravelDistance = this.travelledDistanceTotal;
		}
		if(versionMinor >= 28)
		{
			this.distanceFromAds = bin.ReadSingle();
			this.appliedDistanceFromAds = bin.ReadSingle();
		}

		// A trailing nonce that does not match means the field layout disagreed with the file, and
		// the load fails.
		uint realHeader = bin.ReadUInt32();
		return realHeader == MAGIC_NONCE;
	}

	/// <summary>
	/// For each theme map not yet marked, marks a costume or vehicle set as complete once no
	/// eligible prize remains in it, and reports the completion to analytics. Returns true if any
	/// new bit was set, and false when no game is loaded.
	/// </summary>
	public static bool ProcessSetsUnlocked()
	{
		bool bProcessed = true;
		bool bAnyProcessed = false;
		if(current == null)
		{
			return false;
		}
		// Map index i is both the set number passed to the prize filters and the bit position, so
		// the two-byte masks cover up to sixteen maps.
		ThemeMapDatabase.MapLocation [] maps = ThemeMapDatabase.instance.content;
		for(int i = 0; i < maps.Length; ++i)
		{
			bool bCostumeSetUnlocked = (current.costumeSetsUnlocked[i / 8] >> (i & 0x7) & 1) != 0x0;
			if(bCostumeSetUnlocked) continue;
			
			CostumeItemInfo [] availablePrizeCostumes = GetEligiblePrizeCostumes(i);
			if(availablePrizeCostumes.Length > 0) continue;
			Analytics.UnlockedAllCostumesInTheme(maps[i].theme.themeUIname);
			current.costumeSetsUnlocked[i / 8] |= (byte)(1 << (i & 0x7));
			// `bProcessed` is always true, so this records that at least one set was newly marked.
			bAnyProcessed |= bProcessed;
		}
		// Same pass for vehicle sets, using `GetEligiblePrizeCars`.
		for(int i = 0; i < maps.Length; ++i)
		{
			bool bVehicleSetUnlocked = (current.vehicleSetsUnlocked[i / 8] >> (i & 0x7) & 1) != 0x0;
			if(bVehicleSetUnlocked) continue;
			
			VehicleInfo [] availablePrizeCar = GetEligiblePrizeCars(i);
			if(availablePrizeCar.Length > 0) continue;
			Analytics.UnlockedAllVehiclesInTheme(maps[i].theme.themeUIname);
			current.vehicleSetsUnlocked[i / 8] |= (byte)(1 << (i & 0x7));
			bAnyProcessed |= bProcessed;
		}
		// The new set bits are only in memory until the next `Save`.
		return bAnyProcessed;
	}
}
