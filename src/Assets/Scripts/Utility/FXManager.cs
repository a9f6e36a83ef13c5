using UnityEngine;

// The game's one-shot effects (sparks, armour pieces, coin bursts, explosions, snow bursts): a pool of
// effect prefabs on this object, objects[i] for FXType i. An effect is placed, given the velocity of
// what made it, played, and goes back to the pool after its time (its TimedDisableOnEnable). Effects
// of a recorded run are written into the replay, which plays them back through here.
[RequireComponent(typeof(ObjectPool))]
public class FXManager : MonoBehaviour
{
	public enum FXType
	{
		Spark,
		ArmorBreak,
		CoinCollect,
		Explosion,
		SnowballBurst
	}

	public static FXManager instance;

	// How long an effect without its own TimedDisableOnEnable stays out.
	public float defaultLifetime = 2f;

	ObjectPool pool;

	void Awake()
	{
		instance = this;
		pool = GetComponent<ObjectPool>();
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public void CreateFX(FXType type, Vector3 position, Quaternion rotation)
	{
		Spawn(type, position, rotation, Vector3.zero);
		if (BrakesReplayManager.RecordingReplay() || BrakesReplayManager.ChallengingReplay())
		{
			BrakesReplayManager.SpawnFx(type, position, rotation);
		}
	}

	public void CreateFX(FXType type, Vector3 position, Quaternion rotation, Vector3 velocity)
	{
		Spawn(type, position, rotation, velocity);
		if (BrakesReplayManager.RecordingReplay() || BrakesReplayManager.ChallengingReplay())
		{
			BrakesReplayManager.SpawnFx(type, position, rotation, velocity);
		}
	}

	GameObject Spawn(FXType type, Vector3 position, Quaternion rotation, Vector3 velocity)
	{
		int index = (int)type;
		if (pool.objects == null || index >= pool.objects.Length || pool.objects[index] == null)
		{
			Debug.LogWarning("No effect for " + type);
			return null;
		}

		GameObject fx = pool.GetObject(index);
		fx.transform.position = position;
		fx.transform.rotation = rotation;

		TimedDisableOnEnable timer = fx.GetComponent<TimedDisableOnEnable>();
		if (timer == null)
		{
			timer = fx.AddComponent<TimedDisableOnEnable>();
			timer.delay = defaultLifetime;
		}
		timer.pool = pool;

		fx.SetActive(true);

		foreach (Rigidbody body in fx.GetComponentsInChildren<Rigidbody>())
		{
			body.velocity = velocity;
		}
		foreach (ParticleSystem particles in fx.GetComponentsInChildren<ParticleSystem>())
		{
			particles.Play();
		}
		return fx;
	}
}
