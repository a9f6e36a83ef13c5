/*
 * A pooled projectile that faces along its velocity and returns to its pool after five seconds.
 * When it touches a layer in burstMask, it bursts, pushing the vehicle or breaking small
 * destructible props.
 */
using UnityEngine;

public class ThrowingHazardPropProjectile:MonoBehaviour
{
    public LayerMask burstMask;
    private int vehicleLayer;
    private int destructibleSmallLayer;
    public  float hitForce;
    private Rigidbody rBody;
    [System.NonSerialized]
    public ObjectPool pool;
    //Flags
    private float startTime;
    private float disablingTime;

    void Awake()
    {
        // Layer indices are looked up once for the trigger checks.
        vehicleLayer = LayerMask.NameToLayer("Vehicle");
        destructibleSmallLayer = LayerMask.NameToLayer("DestructibleSmall");
        rBody = GetComponent<Rigidbody>();
    }

    void OnEnable() 
    {
        // Restarts the five-second lifetime each time the pool reactivates the projectile.
        startTime = Time.time;
    }

    void Update()
    {
        transform.forward = rBody.velocity.normalized;
        if (Time.time - startTime > 5f) 
        {
            pool.ReleaseObject(gameObject);
        }
    }

    void OnTriggerEnter(Collider col)
    {
        int layer = col.gameObject.layer;
        // Bit test against the mask; other layers are ignored and the projectile keeps flying.
        if ((this.burstMask & 1 << layer) == 0)
            return;
        if (layer == vehicleLayer)
        {
            Rigidbody compt = col.GetComponentInParent<Rigidbody>();
            // The push is applied only when the player vehicle could not survive the hit.
            if (!GameManager.instance.playerVehicle.CouldSurviveHit())
                compt.AddForce(rBody.velocity.normalized * hitForce, ForceMode.Impulse);
            Vector3 velocity =  compt.velocity;
            // Example: vehicle velocity (2, -1, 10) gives a burst velocity of (10, 5, 10).
            velocity = new Vector3(velocity.x * 5f, Mathf.Max(velocity.y, 5f), velocity.z);
            FXManager.instance.CreateFX(FXManager.FXType.SnowballBurst, transform.position, Quaternion.identity, velocity);
        }
        else
        {
            if (layer == destructibleSmallLayer)
            {
                DestructibleProp p = col.GetComponent<DestructibleProp>();
                if (p)
                {
                    p.Destruct(GetComponent<Collider>(), false);
                }
            }

            FXManager.instance.CreateFX(FXManager.FXType.SnowballBurst, transform.position, Quaternion.identity);
        }

        // pool must have been set by the thrower before any hit.
        pool.ReleaseObject(gameObject);
    }
}
