using UnityEngine;
using System.Collections;

/// <summary>
/// Spawns pooled objects from the player driver's body after a crash or rest, according to the
/// selected TrailType.
/// </summary>
public class ObjectTrail : MonoBehaviour
{
    // Enum for trail types
    public enum Trail
    {
        None = -1,
        Christmas
    }

    // Hacky singleton to get around not wanting too much cross-dependencies
    public static ObjectTrail instance;

    // Array of trails
    public TrailType[] objectTrailTypes;

    // The current trail being used
    private TrailType currentTrail;
    // The object that is spawning the trail
    private Transform emissionPoint;

    private AudioSource source;

    [System.NonSerialized]
    public ObjectPool pool;
    [System.NonSerialized]
    public Driver driver;

    // Used to stop trail when player is not generating an object
    private bool spawningTrail;
    // Used to calculate pile timers
    private bool spawning = false;

    private float duration = 5;

    private void Awake()
    {
        // The last ObjectTrail to wake becomes instance.
        instance = this;
        source = GetComponent<AudioSource>();
        pool = GetComponent<ObjectPool>();
    }

    /// <summary>
    /// When we init, we create our pool based on the type of trail we selected.
    /// </summary>
    /// <param name="trail">Trail type.</param>
    public void Init(Trail trail)
    {
        // If no entry matches, currentTrail keeps its previous value.
        for(int i = 0; i < objectTrailTypes.Length; i++)
        {
            if(trail == objectTrailTypes[i].trailType)
            {
                currentTrail = objectTrailTypes[i];
                break;
            }
        }

        pool.Init(currentTrail.trailObjects, true);

	    // Pile trails start when the driver rests and stop after duration. Other trails run from
	    // the vehicle crash until the driver rests or the game over screen shows.
	    if(currentTrail.isPile)
        {
            Driver.onDriverRested += StartSpawning;
	    }
        else
        {
            Vehicle.onVehicleCrashed += StartSpawning;

            Driver.onDriverRested += StopSpawning;
            GameOverScreen.onDisplayed += StopSpawning;
        }
    }

    private void OnDisable()
    {
        // Nothing was subscribed before Init chose a trail.
        if (currentTrail == null)
        {
            return;
        }

        // Unsubscribes the same set Init chose by isPile, so isPile must not change after Init.
        if (currentTrail.isPile)
        {
            Driver.onDriverRested -= StartSpawning;
        }
        else
        {
            Vehicle.onVehicleCrashed -= StartSpawning;
            Driver.onDriverRested -= StopSpawning;
            GameOverScreen.onDisplayed -= StopSpawning;
        }
    }
    /// <summary>
    /// Get the emission point and start trail when game begins.
    /// </summary>
    private void StartSpawning()
    {
        driver = GameManager.instance.playerVehicle.myDriver;
        emissionPoint = driver.mainBody.transform;

        if (currentTrail.audioFX)
        {
            source.clip = currentTrail.audioFX;
            source.Play();
        }

        if (!currentTrail.isPile)
            spawningTrail = true;

        StartCoroutine(Spawn());
    }

    /// <summary>
    /// Stop trail when driver has no more health.
    /// </summary>
    private void StopSpawning()
    {
        if (!currentTrail.isPile)
            spawningTrail = false;

        // Deactivating also runs OnDisable, which removes the subscriptions.
        gameObject.SetActive(false);
        StopAllCoroutines();
    }

    // Spawns the trail at a given rate until stopped by player death
    private IEnumerator Spawn()
    {
        // Blocks a second spawn loop when a start event fires twice.
        if (spawning)
            yield break;
        spawning = true;
        float startTime = Time.time;

        // Used to spawn objects in order
        int spawnIndex = 0;

        // With spawnInOrder the index advances before the first use; e.g. three objects spawn as
        // 1, 2, 0, 1. Each spawn waits 1 / objPerSecond seconds, e.g. 0.25 s at 4 per second.
        while(spawning)
        {
            // Calculate which index to use
            if (currentTrail.trailObjects.Length > 1)
            {
                // Calculate the next object to use
                if (currentTrail.spawnInOrder)
                    spawnIndex = (spawnIndex + 1) % currentTrail.trailObjects.Length;
                else
                    spawnIndex = Random.Range(0, currentTrail.trailObjects.Length);
            }

            ObjectTrailObject obj = pool.GetObject(spawnIndex).GetComponent<ObjectTrailObject>();
            obj.gameObject.SetActive(true);
            obj.transform.rotation = Random.rotation;
            obj.transform.position = emissionPoint.position;

            // Apply variance if scatter value is higher then 0
            if (currentTrail.scatterValue > 0)
            {
                float depart = currentTrail.scatterValue;
                obj.transform.position += new Vector3(Random.Range(-depart, depart), Random.Range(-depart, depart), Random.Range(-depart, depart));
            }

            obj.Init(this);

            if (currentTrail.isPile)
            {
                // Pile objects appear 5 units above the emission point. They keep spawning until
                // duration (5 s) has passed.
                obj.transform.position += Vector3.up * 5f;

                if(Time.time - startTime > duration)
                {
                    spawning = false;
                }
            }
            else
            {
                if (currentTrail.inheritVelocityScale > 0)
                    obj.GetComponent<Rigidbody>().velocity = driver.pelvis.velocity * currentTrail.inheritVelocityScale;

                if (!spawningTrail)
                    spawning = false;
            }

            // Calculate when to spawn the next object
            yield return new WaitForSeconds(1 / currentTrail.objPerSecond);
        }

        // When we're done spawning, stop.
        StopSpawning();
    }

    /// <summary>
    /// One entry per Trail value; Init takes the first match.
    /// </summary>
    [System.Serializable]
    public class TrailType
    {
        public Trail trailType;
        public GameObject[] trailObjects;
        public AudioClip audioFX;
        public float objPerSecond;
        public float scatterValue;
        public bool isPile;
        public bool spawnInOrder;
        public float inheritVelocityScale = 0;
    }
}
