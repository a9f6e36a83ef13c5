/*
 * Collectible pickup that reacts when a collider on one of collectLayers enters its trigger.
 * Collecting plays its sound, turns on its ability for the player vehicle, logs it into a replay
 * being recorded or challenged, and hands the object back to PickupPool. The pool sets index on
 * each spawn, and that index ties the object to its PickupManager slot. Once the player car is
 * more than 25 units past it on z, Update sends it back to the pool as well.
 */
using UnityEngine;

public class Pickup : MonoBehaviour
{
	public Vehicle.Ability abilityType;
	/// <summary>
	/// This reads the manager's table by index, so it only holds after PickupPool.SpawnPickup has
	/// set index and PickupManager.Start has built the table.
	/// </summary>
	public PickupManager.PickupType type => PickupManager.IndexToPickupType(index);
	public AudioManager.SoundType soundEffect;
	public LayerMask collectLayers;

	protected int driverLayer;
	protected int hamsterLayer;
	protected int vehicleLayer;

	[System.NonSerialized]
	public int index;

	private Transform xForm;
	private Rigidbody carRB;

	private void Awake()
	{
		driverLayer = LayerMask.NameToLayer("Driver");
		hamsterLayer = LayerMask.NameToLayer("HamsterBall");
		vehicleLayer = LayerMask.NameToLayer("Vehicle");
		xForm = transform;
		carRB = GameManager.instance.playerVehicle.rBody;
	}

	private void OnTriggerEnter(Collider other)
	{
		Vehicle vehicle = other.GetComponentInParent<Vehicle>();
		// Ghost vehicles in a replay challenge must not take pickups that belong to the live run.
		if (vehicle != null && vehicle.bGhost && BrakesReplayManager.ChallengingReplay())
		{
			return;
		}
		// The collider's layer is tested as one bit of the mask: layer 9, for example, gives 1 <<
		// 9 = 512.
		if ((collectLayers.value & (1 << other.gameObject.layer)) != 0)
		{
			OnCollected(other);
		}
	}

	protected virtual void OnCollected(Collider other)
	{
		AudioManager.instance.PlaySoundEffect(soundEffect, true, false, transform);
		if (abilityType != Vehicle.Ability.None)
		{
			GameManager.instance.playerVehicle.abilityManager.ActivateAbility(abilityType);
		}
		if (BrakesReplayManager.RecordingReplay() || BrakesReplayManager.ChallengingReplay())
		{
			// Pickups without an ability, such as coins, are logged with a duration of 0.
			float duration = (abilityType != Vehicle.Ability.None) ? GameManager.instance.playerVehicle.abilityManager.GetAbilityDuration(abilityType) : 0f;
			BrakesReplayManager.instance.AddClaimedPickupToCurrent(type, duration);
		}
		ReturnToPool();
	}

	private void Update()
	{
		if (carRB == null)
		{
			carRB = GameManager.instance.playerVehicle.rBody;
			return;
		}

		// Recycle when car is 25m past the pickup.
		if (carRB.position.z - xForm.position.z > 25f)
		{
			ReturnToPool();
		}
	}

	// Return pickup to pool
	private void ReturnToPool()
	{
		PickupPool.instance.ReleasePickup(gameObject);
	}
}
