/*
 * Chooses which pickup goes to each spawn point, using a weighted random roll over shared static
 * tables. RefreshCloudSettings fills spawnChances and rangeLimits from CloudSettings; index 0 is
 * the coin and 1 to 6 are the other types. Start builds one PickupInfo per index, or resets the
 * existing ones on later loads. RequestSpawn filters by the caller's mask and each PickupInfo's
 * eligibility, rolls, spawns through PickupPool and records lastSpawnType. When a pickup goes back
 * to the pool, ReleasePickup clears its onField flag. Two optional delegates let outside code
 * force the pull beforehand and observe it afterwards.
 */
using System;
using UnityEngine;

public class PickupManager : MonoBehaviour
{
	/// <summary>
	/// Each value is one bit, and bit i matches table index i (coin index 0 = 1, hourglass index 6
	/// = 64), so one PickupType can carry a set of types as a mask.
	/// </summary>
	public enum PickupType
	{
		CoinPickup = 1,
		CrashEffectPickup = 2,
		ArmorPickup = 4,
		ShieldPickup = 8,
		LMGPickup = 16,
		LauncherPickup = 32,
		HourglassPickup = 64
	};

	public class PickupInfo
	{
		public int index;
		public float chance;
		public bool onField;

		private float rangeLimit;

		public PickupInfo(int i, float c, float r)
		{
			index = i;
			chance = c;
			rangeLimit = r;
		}
		/// <summary>
		/// The index becomes a bit: index 4 gives 1 &lt;&lt; 4 = 16, which is LMGPickup.
		/// </summary>
		public PickupType type => (PickupType)(1 << index);

		public void Reset()
		{
			nextDistanceAllowed = 0f;
			onField = false;
		}

		/// <summary>
		/// Coins always qualify. Any other type is rejected when it matches the last spawned type,
		/// is already on the field, or the shared distance gate is still ahead. Crash effects need
		/// no active crash effect, armor needs fewer than 3 points, and ability pickups need that
		/// ability not to be stored already.
		/// </summary>
		public bool isEligible()
		{
			if (type == PickupType.CoinPickup)
			{
				return true;
			}

			// A gate value of 0 means no gate has been set yet.
			if (lastSpawnType == type ||
				onField ||
				nextDistanceAllowed != 0 && GameData.travelledDistance < nextDistanceAllowed)
			{
				return false;
			}

			switch (type)
			{
				case PickupType.CrashEffectPickup:
					if (GameManager.instance.currentCrashEffect != CrashEffect.Effect.None)
					{
						return false;
					}
					break;
				case PickupType.ArmorPickup:
					if (GameManager.instance.playerVehicle.abilityManager.GetCurrentArmorPoints() == 3)
					{
						return false;
					}
					break;
			}

			Vehicle.Ability ability = VehicleAbilityByPickupType(type);
			if (ability != Vehicle.Ability.None && GameManager.instance.playerVehicle.abilityManager.HasStoredAbility((int)ability))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The field is static, so one gate covers every non-coin type. If armor spawns at 1200
		/// with a limit of 500, no non-coin pickup can spawn until 1700.
		/// </summary>
		private static float nextDistanceAllowed = 0;

		public void Spawn(Transform location, bool parentTo)
		{
			PickupPool.instance.SpawnPickup(location, index, parentTo);
			SetNextSpawnDistance();
			onField = true;
		}

		public void SetNextSpawnDistance()
		{
			if (type != PickupType.CoinPickup)
			{
				// The static table is read, so limits from the latest cloud refresh apply.
				nextDistanceAllowed = GameData.travelledDistance + rangeLimits[index];
			}
		}
	}

	static PickupInfo[] pickups;
	/// <summary>
	/// Indices run 0 to 6 and line up with the PickupType bits.
	/// </summary>
	static float[] spawnChances = new float[7];
	static float[] rangeLimits = new float[7];

	static PickupType lastSpawnType = PickupType.CoinPickup;
	static bool bPowerupsDisabled = false;

	/// <summary>
	/// Returns a PickupType value to force, or -1 to let the normal roll run.
	/// </summary>
	public delegate int HandlePercentilesBefore();
	public static HandlePercentilesBefore onHandlePercentilesBefore;
	/// <summary>
	/// Receives the PickupType value of the pickup that was spawned.
	/// </summary>
	public delegate void HandlePercentilesAfter(int id);
	public static HandlePercentilesAfter onHandlePercentilesAfter;

	public static Vehicle.Ability VehicleAbilityByPickupType(PickupType type)
	{
		switch (type)
		{
			case PickupType.ArmorPickup:
				return Vehicle.Ability.Armor;
			case PickupType.ShieldPickup:
				return Vehicle.Ability.Shield;
			case PickupType.LMGPickup:
				return Vehicle.Ability.LMG;
			case PickupType.LauncherPickup:
				return Vehicle.Ability.Missiles;
			default:
				return Vehicle.Ability.None;
		}
	}

	public static PickupType PickupTypebyVehicleAbility(Vehicle.Ability ability)
	{
		switch (ability)
		{
			case Vehicle.Ability.Armor:
				return PickupType.ArmorPickup;
			case Vehicle.Ability.Shield:
				return PickupType.ShieldPickup;
			case Vehicle.Ability.LMG:
				return PickupType.LMGPickup;
			case Vehicle.Ability.Missiles:
				return PickupType.LauncherPickup;
			default:
				return PickupType.CoinPickup;
		}
	}

	public static PickupType IndexToPickupType(int index)
	{
		return pickups[index].type;
	}

	public static void ReleasePickup(int index)
	{
		pickups[index].onField = false;
	}

	void Start()
	{
		CloudSettings.onRefresh += RefreshCloudSettings;
		// The tables are refreshed first so they are filled before the PickupInfo constructors
		// copy from them. The roll itself reads spawnChances directly.
		RefreshCloudSettings();
		if (pickups != null)
		{
			// The static PickupInfo objects survive into a later load, so they are reset rather
			// than rebuilt.
			for (int i = 0; i < pickups.Length; i++)
			{
				pickups[i].Reset();
			}
			lastSpawnType = PickupManager.PickupType.CoinPickup;
		}
		else
		{
			pickups = new PickupInfo[spawnChances.Length];
			for (int i = 0; i < pickups.Length; i++)
			{
				pickups[i] = new PickupInfo(i, spawnChances[i], rangeLimits[i]);
			}
		}
	}

	private void OnDestroy()
	{
		CloudSettings.onRefresh -= RefreshCloudSettings;
	}

	private static void RefreshCloudSettings()
	{
		int i_crash = 1;
		int i_armor = 2;
		int i_shield = 3;
		int i_lmg = 4;
		int i_missile = 5;
		int i_timer = 6;
		// Coins have no distance gate, because rangeLimits[0] is never set and stays 0.
		bPowerupsDisabled = CloudSettings.GetBoolean("powerups-disabled", false);
		float distanceScale = CloudSettings.GetFloat("powerups-distance-scaler", 1.0f);
		rangeLimits[i_crash] = CloudSettings.GetFloat("powerups-distance-crash-effect", 1000.0f) * distanceScale;
		rangeLimits[i_armor] = CloudSettings.GetFloat("powerups-distance-armor", 500.0f) * distanceScale;
		rangeLimits[i_shield] = CloudSettings.GetFloat("powerups-distance-shield", 1000.0f) * distanceScale;
		rangeLimits[i_lmg] = CloudSettings.GetFloat("powerups-distance-lmg", 750.0f) * distanceScale;
		rangeLimits[i_missile] = CloudSettings.GetFloat("powerups-distance-missiles", 750.0f) * distanceScale;
		rangeLimits[i_timer] = CloudSettings.GetFloat("powerups-distance-slow-time", 500.0f) * distanceScale;

		// These are relative weights, not probabilities. With all defaults and every type eligible
		// the sum is 2.0, so a coin comes up 1.0 / 2.0 = 50% of the time.
		float[] defaults = { 1.0f, 0.1f, 0.125f, 0.15f, 0.175f, 0.2f, 0.25f };
		float chanceScale = CloudSettings.GetFloat("powerups-chance-scaler", 1.0f);
		spawnChances[0] = 1.0f;
		spawnChances[i_crash] = CloudSettings.GetFloat("powerups-chance-crash-effect", defaults[i_crash]) * chanceScale;
		spawnChances[i_armor] = CloudSettings.GetFloat("powerups-chance-armor", defaults[i_armor]) * chanceScale;
		spawnChances[i_shield] = CloudSettings.GetFloat("powerups-chance-shield", defaults[i_shield]) * chanceScale;
		spawnChances[i_lmg] = CloudSettings.GetFloat("powerups-chance-lmg", defaults[i_lmg]) * chanceScale;
		spawnChances[i_missile] = CloudSettings.GetFloat("powerups-chance-missiles", defaults[i_missile]) * chanceScale;
		spawnChances[i_timer] = CloudSettings.GetFloat("powerups-chance-slow-time", defaults[i_timer]) * chanceScale;
	}

	// Spawn a random pickup, unparented, at a given location.
	public static void RequestSpawn(Transform location, bool parentTo, PickupType pickupMask)
	{
		if (PickupPool.instance == null)
		{
			return;
		}

		if (onHandlePercentilesBefore != null)
		{
			// The forced value is matched against the type bit, not the index: 8 picks
			// ShieldPickup. A forced pull skips eligibility, leaves lastSpawnType unchanged and
			// does not call the after-delegate.
			int mockPull = onHandlePercentilesBefore();
			if (mockPull > -1)
			{
				PickupInfo pickupToSpawn = Array.Find(pickups, (info) => { return (int)info.type == mockPull; } );
				if (pickupToSpawn != null)
				{
					pickupToSpawn.Spawn(location, parentTo);
				}
				return;
			}
		}

		int pullIndex = -1;
		if (bPowerupsDisabled)
		{
			// With powerups disabled a coin is always pulled, whatever the mask says.
			pullIndex = 0;
		}
		else
		{
			bool[] elligibleForRoll = new bool[pickups.Length];
			// Some pickups have additional rules about spawning
			for (int i = 0; i < pickups.Length; i++)
			{
				PickupType pickupMaskType = (PickupType)(1 << i);
				bool bIsTypeAllowed = (pickupMask & pickupMaskType) != 0;
				bool bIsPickupActive = pickups[i].isEligible();
				elligibleForRoll[i] = (bIsPickupActive && bIsTypeAllowed);
			}

			// Calculate the sum of all activated pickups for the roll
			float sum = 0.0f;
			for (int i = 0; i < pickups.Length; i++)
			{
				if (elligibleForRoll[i])
				{
					sum += spawnChances[i];
				}
			}

			// Make the roll
			float roll = UnityEngine.Random.Range(0.0f, sum);
			int lastEligible = -1;
			pullIndex = 0;
			// Each eligible weight is subtracted until the roll falls to zero or below. Example:
			// coin 1.0 and armor 0.125 are eligible, so the sum is 1.125; a roll of 1.05 leaves
			// 0.05 after the coin and -0.075 after armor, so armor is pulled.
			while (pullIndex < pickups.Length)
			{
				if (!elligibleForRoll[pullIndex])
				{
					pullIndex++;
					continue;
				}
				lastEligible = pullIndex;
				roll -= spawnChances[pullIndex];
				if (roll <= 0.0f)
				{
					break;
				}
				pullIndex++;
			}
			// Rounding can leave the roll just above zero: the last eligible one is pulled; none under the mask, nothing spawns
			pullIndex = pullIndex < pickups.Length ? pullIndex : lastEligible;
			if (pullIndex < 0)
			{
				return;
			}
		}

		// The type is recorded before spawning so that the next isEligible rejects the same type
		// twice in a row.
		lastSpawnType = pickups[pullIndex].type;
		pickups[pullIndex].Spawn(location, parentTo);
		if (onHandlePercentilesAfter != null)
		{
			onHandlePercentilesAfter((int)lastSpawnType);
		}
	}

	public static void SetNextPickupDistance(Vehicle.Ability type)
	{
		for (int i = 0; i < pickups.Length; i++)
		{
			// Only the first match is updated. Ability.None matches the coin at index 0, and a
			// coin sets no gate.
			if (type == VehicleAbilityByPickupType(pickups[i].type))
			{
				pickups[i].SetNextSpawnDistance();
				return;
			}
		}
	}

	public static void ApplyPickup(PickupType type, float duration=0)
	{
		// Replays restore abilities with the stored duration; coin, crash-effect and hourglass
		// types do nothing here.
		Vehicle.Ability ability = VehicleAbilityByPickupType(type);
		if (ability != Vehicle.Ability.None)
		{
			GameManager.instance.playerVehicle.abilityManager.ActivateAbilityForReplay(ability, duration);
		}
	}
}
