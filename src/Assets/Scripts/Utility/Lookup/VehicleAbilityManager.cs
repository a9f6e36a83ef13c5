using System;
using UnityEngine;

// The power-ups of a vehicle. Shield, machine guns (LMG), missiles and the hourglass last a while;
// armour is points, one lost per hit. They start from a pick-up during the run, or are stored before
// it (a purchased one equipped from the stock in GameData, or an ad's reward) and start, the stock
// spent, when the run starts. Every start and end is told through onPickupStatusChanged.
public class VehicleAbilityManager : MonoBehaviour
{
	public static event Action<Vehicle.Ability, bool> onPickupStatusChanged;

	const int ABILITY_COUNT = 5; // Missiles, Shield, Armor, LMG, Hourglass

	[Header("Pick-ups (seconds; armour in points)")]
	public float missilesDuration = 15f;
	public float shieldDuration = 10f;
	public int armorPerPickup = 1;
	public float lmgDuration = 10f;
	public float hourglassDuration = 5f;
	public int maxArmorPoints = 3;

	[Header("Purchased power-ups (seconds; armour in points)")]
	public float iapMissilesDuration = 30f;
	public float iapShieldDuration = 30f;
	public int iapArmorPoints = 3;
	public float iapLmgDuration = 30f;

	// Stored for the next run: kept across vehicles (the player's vehicle is made anew for each run).
	static readonly float[] storedDurations = new float[ABILITY_COUNT];
	static readonly bool[] iapReady = new bool[ABILITY_COUNT];

	readonly float[] endTimes = new float[ABILITY_COUNT];
	readonly float[] durations = new float[ABILITY_COUNT];
	readonly bool[] active = new bool[ABILITY_COUNT];
	readonly bool[] fromStore = new bool[ABILITY_COUNT];
	int armorPoints;

	Vehicle vehicle;
	GameObject shieldFX;

	static bool Valid(Vehicle.Ability ability)
	{
		return ability >= Vehicle.Ability.Missiles && ability <= Vehicle.Ability.Hourglass;
	}

	void Awake()
	{
		vehicle = GetComponent<Vehicle>();

		Transform body = transform.Find("Body");
		if (body == null)
		{
			return;
		}

		Transform shield = body.Find("FX/ShieldFX");
		if (shield != null)
		{
			shieldFX = shield.gameObject;
		}

		// The armour rings fit themselves around the body.
		ArmorEffectsController armorFX = GetComponentInChildren<ArmorEffectsController>(true);
		if (armorFX != null)
		{
			armorFX.SetScale(body);
		}
	}

	void OnEnable()
	{
		GameManager.onGameStarted += ActivateStoredAbilities;
	}

	void OnDisable()
	{
		GameManager.onGameStarted -= ActivateStoredAbilities;
	}

	bool IsPlayer()
	{
		return vehicle != null && !vehicle.bGhost && GameManager.instance != null && GameManager.instance.playerVehicle == vehicle;
	}

	public bool IsAbilityActive(Vehicle.Ability ability)
	{
		if (!Valid(ability))
		{
			return false;
		}
		return ability == Vehicle.Ability.Armor ? armorPoints > 0 : active[(int)ability];
	}

	public int GetCurrentArmorPoints()
	{
		return armorPoints;
	}

	// How long the ability lasts (armour: its points) as last started.
	public float GetAbilityDuration(Vehicle.Ability ability)
	{
		if (!Valid(ability))
		{
			return 0f;
		}
		return durations[(int)ability];
	}

	// An equipped purchase or an ad's reward waits for the run, or is running from one.
	public bool HasStoredAbility(int ability)
	{
		if (ability < 0 || ability >= ABILITY_COUNT)
		{
			return false;
		}
		return storedDurations[ability] > 0f || fromStore[ability];
	}

	// A purchased power-up is equipped for the next run (its stock is spent when the run starts).
	public bool IsIAPReady(Vehicle.Ability ability)
	{
		return Valid(ability) && iapReady[(int)ability];
	}

	// Equips one purchased power-up from the stock for the next run.
	public void SetIAPItemDuration(Vehicle.Ability ability)
	{
		if (!Valid(ability) || StockOf(ability) <= 0)
		{
			return;
		}

		iapReady[(int)ability] = true;
		storedDurations[(int)ability] = IAPDuration(ability);
	}

	// An ad's reward: the power-up for the next run, for this long (armour: points).
	public void SetAdDuration(Vehicle.Ability ability, int duration)
	{
		if (!Valid(ability))
		{
			return;
		}
		storedDurations[(int)ability] = Mathf.Max(storedDurations[(int)ability], duration);
	}

	// A pick-up was collected.
	public void ActivateAbility(Vehicle.Ability ability)
	{
		if (!Valid(ability))
		{
			return;
		}

		if (ability == Vehicle.Ability.Armor)
		{
			AddArmor(armorPerPickup);
			return;
		}
		StartAbility(ability, PickupDuration(ability));
	}

	// A replay starts the ability that the recorded run picked up, for as long as it lasted then.
	public void ActivateAbilityForReplay(Vehicle.Ability ability, float duration)
	{
		if (!Valid(ability))
		{
			return;
		}

		if (ability == Vehicle.Ability.Armor)
		{
			AddArmor(Mathf.Max(1, Mathf.RoundToInt(duration)));
			return;
		}
		StartAbility(ability, duration > 0f ? duration : PickupDuration(ability));
	}

	// Ends an ability now; armour loses one point (a hit).
	public void DeactivateAbility(Vehicle.Ability ability)
	{
		if (!Valid(ability))
		{
			return;
		}

		if (ability == Vehicle.Ability.Armor)
		{
			if (armorPoints <= 0)
			{
				return;
			}
			armorPoints--;
			if (armorPoints == 0)
			{
				fromStore[(int)ability] = false;
				Notify(ability, false);
			}
			return;
		}

		if (active[(int)ability])
		{
			active[(int)ability] = false;
			fromStore[(int)ability] = false;
			ShowShield(ability, false);
			Notify(ability, false);
		}
	}

	public void DestroyAllArmor()
	{
		if (armorPoints <= 0)
		{
			return;
		}
		armorPoints = 0;
		fromStore[(int)Vehicle.Ability.Armor] = false;
		Notify(Vehicle.Ability.Armor, false);
	}

	void Update()
	{
		for (int i = 0; i < ABILITY_COUNT; i++)
		{
			if (active[i] && Time.time >= endTimes[i])
			{
				DeactivateAbility((Vehicle.Ability)i);
			}
		}
	}

	void StartAbility(Vehicle.Ability ability, float duration)
	{
		int i = (int)ability;
		durations[i] = duration;
		endTimes[i] = Mathf.Max(active[i] ? endTimes[i] : 0f, Time.time + duration);
		active[i] = true;
		ShowShield(ability, true);
		Notify(ability, true);
	}

	void AddArmor(int points)
	{
		armorPoints = Mathf.Min(maxArmorPoints, armorPoints + points);
		durations[(int)Vehicle.Ability.Armor] = armorPoints;
		if (armorPoints > 0)
		{
			Notify(Vehicle.Ability.Armor, true);
		}
	}

	// The run starts: what was stored for it starts, and an equipped purchase leaves the stock.
	void ActivateStoredAbilities()
	{
		if (!IsPlayer())
		{
			return;
		}

		for (int i = 0; i < ABILITY_COUNT; i++)
		{
			float duration = storedDurations[i];
			if (duration <= 0f)
			{
				continue;
			}

			Vehicle.Ability ability = (Vehicle.Ability)i;
			if (iapReady[i])
			{
				SpendStock(ability);
				iapReady[i] = false;
			}
			storedDurations[i] = 0f;
			fromStore[i] = true;

			if (ability == Vehicle.Ability.Armor)
			{
				AddArmor(Mathf.RoundToInt(duration));
			}
			else
			{
				StartAbility(ability, duration);
			}
		}
	}

	float PickupDuration(Vehicle.Ability ability)
	{
		switch (ability)
		{
		case Vehicle.Ability.Missiles:
			return missilesDuration;
		case Vehicle.Ability.Shield:
			return shieldDuration;
		case Vehicle.Ability.Armor:
			return armorPerPickup;
		case Vehicle.Ability.LMG:
			return lmgDuration;
		default:
			return hourglassDuration;
		}
	}

	float IAPDuration(Vehicle.Ability ability)
	{
		switch (ability)
		{
		case Vehicle.Ability.Missiles:
			return iapMissilesDuration;
		case Vehicle.Ability.Shield:
			return iapShieldDuration;
		case Vehicle.Ability.Armor:
			return iapArmorPoints;
		case Vehicle.Ability.LMG:
			return iapLmgDuration;
		default:
			return hourglassDuration;
		}
	}

	static int StockOf(Vehicle.Ability ability)
	{
		switch (ability)
		{
		case Vehicle.Ability.Missiles:
			return GameData.GetTotalRocketCount();
		case Vehicle.Ability.Shield:
			return GameData.GetTotalShieldCount();
		case Vehicle.Ability.Armor:
			return GameData.GetTotalArmorCount();
		case Vehicle.Ability.LMG:
			return GameData.GetTotalLMGCount();
		default:
			return 0;
		}
	}

	static void SpendStock(Vehicle.Ability ability)
	{
		switch (ability)
		{
		case Vehicle.Ability.Missiles:
			GameData.SpendRocket();
			break;
		case Vehicle.Ability.Shield:
			GameData.SpendShield();
			break;
		case Vehicle.Ability.Armor:
			GameData.SpendArmor();
			break;
		case Vehicle.Ability.LMG:
			GameData.SpendLMG();
			break;
		}
		BrakesMissions.UseAbility(ability);
	}

	void ShowShield(Vehicle.Ability ability, bool on)
	{
		if (ability == Vehicle.Ability.Shield && shieldFX != null && !vehicle.bGhost)
		{
			shieldFX.SetActive(on);
		}
	}

	static void Notify(Vehicle.Ability ability, bool isOn)
	{
		if (onPickupStatusChanged != null)
		{
			onPickupStatusChanged(ability, isOn);
		}
	}
}
