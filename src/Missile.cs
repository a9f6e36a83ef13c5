using UnityEngine;
using System.Collections;

/// <summary>
/// One missile instance is reused: it launches, explodes, parks and relaunches after launchDelay
/// for as long as the Missiles ability stays active.
/// </summary>
public class Missile : MonoBehaviour
{
    public LayerMask explosionMask;

    /// <summary>
    /// Static, so every missile shares these values.
    /// </summary>
    public static float explosionForce = 100f;
    public static float explosionRadius = 10f;

    /// <summary>
    /// Not serialized, so it is null on a fresh instance until the launcher assigns it.
    /// </summary>
    [System.NonSerialized]
    public Transform parentXForm;

    private float launchDelay = 0.5f; // How fast the missile launches
    private float trailDelay = 0.05f; // Delay before showing the trail
    private float endLife; // When the missile runs out of fuel
    public float extraGravityForce = 10f; // Extra gravity force when airborne
    public float startVelocity = 30f; // Start velocity when launched
    public float effectOffset = 1f; // Offset for the effect when hitting things
    private float lifeTime = 3f; // How long the missile has to fly

    private Rigidbody rBody;
    private Transform xForm;
    private int destructibleTriggerLayer;
    private int destructibleSmallLayer;
    private int trafficLayer;
    private int defaultLayer;
    private GameObject exhaust;

    private bool exploded = false;
    private bool launched = false;
    private Renderer myMesh;
    private TrailRenderer myTrail;
    private Collider myCollider;
    private float trailStartTime;

    /// <summary>
    /// Get components and indexes for collision detection
    /// </summary>
    private void Awake()
    {
        rBody = GetComponent<Rigidbody>();
        xForm = transform;
        myMesh = GetComponent<MeshRenderer>();
        myTrail = GetComponentInChildren<TrailRenderer>();
        myCollider = GetComponent<Collider>();
        // The trail time is saved so it can be zeroed while the missile is parked and restored on
        // launch.
        trailStartTime = myTrail.time;

        exhaust = xForm.Find("Exhaust").gameObject;

        trafficLayer = LayerMask.NameToLayer("Vehicle_Traffic");
        destructibleTriggerLayer = LayerMask.NameToLayer("DestructibleTrigger");
        destructibleSmallLayer = LayerMask.NameToLayer("DestructibleSmall");
        defaultLayer = LayerMask.NameToLayer("Default");
    }

    /// <summary>
    /// Launches missile when enabled
    /// </summary>
    private void OnEnable()
    {
        // If we've not started the game, don't do anything.
        if (GameManager.gameStarted && parentXForm != null)
            DelayLaunch();
    }

    /// <summary>
    /// Parents missile to launcher and starts launch coroutine.
    /// </summary>
    private void DelayLaunch()
    {
        xForm.parent = parentXForm;
        xForm.position = parentXForm.position;
        xForm.rotation = parentXForm.rotation;
        myMesh.enabled = true;
        // A zero trail time keeps any trail from showing while the missile sits on the launcher.
        myTrail.time = 0f;
        StartCoroutine(CollectedLaunch());
    }

    /// <summary>
    /// Waits for a time and then launches missile if vehicle is alive and has the missiles ability 
    /// </summary>
    private IEnumerator CollectedLaunch()
    {
        yield return new WaitForSeconds(launchDelay);
        yield return Launch();
    }
    
    /// <summary>
    /// Detach missile from parent and make it fly, will disable missile
    /// if launched without missiles ability or while cliffed
    /// </summary>
    private IEnumerator Launch()
    {
        // Checked on every launch, including each relaunch, so losing the ability or cliffing ends
        // the cycle here.
        if (!GameManager.instance.playerVehicle.abilityManager.IsAbilityActive(Vehicle.Ability.Missiles) ||
            GameManager.instance.playerVehicle.cliffed)
        {
            DisableMissile();
            yield break;
        }

        launched = true;
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.MissileLaunch);
        rBody.interpolation = RigidbodyInterpolation.Interpolate;
        rBody.isKinematic = false;
        myMesh.enabled = true;
        myTrail.time = trailStartTime;
        endLife = Time.time + lifeTime;
        exhaust.SetActive(true);

        Animator animator = parentXForm.GetComponentInParent<Animator>();

        if (animator != null)
        {
            animator.SetTrigger("Fire");
        }
        // Unparented so it flies in world space; the scale is reset because the parent's scale no
        // longer applies.
        xForm.parent = null;
        xForm.localScale = Vector3.one;
        xForm.position = parentXForm.position;
        xForm.rotation = parentXForm.rotation;

        rBody.velocity = xForm.forward * startVelocity;
        exploded = false;
        // Emission waits trailDelay (0.05 s) before the trail starts.
        yield return new WaitForSeconds(trailDelay);
        myTrail.emitting = true;
        myTrail.time = trailStartTime;
    }

    private void FixedUpdate()
    {
        if (!GameManager.gameStarted)
            return;

        if (launched && !exploded) 
        {
            // Added every physics step on top of normal gravity.
            rBody.AddForce(Vector3.down * extraGravityForce);
            //down raycast to detect when there is no ground...
            AboveGroundCheck();
        }
    }

    /// <summary>
    /// Rotate t0 match rBody velocity and detect when it expires
    /// </summary>
    private void Update()
    {
        if (!GameManager.gameStarted)
            return;

        if (launched && !exploded)
        {
            rBody.MoveRotation(Quaternion.Slerp(xForm.rotation, Quaternion.LookRotation(rBody.velocity), 30f * Time.deltaTime));
            // lifeTime (3 s) after launch the missile explodes even without hitting anything.
            if (Time.time > endLife)
            {
                Explode();
            }
        }
    }
    /// <summary>
    /// Inform missile that it hit something and make it explode
    /// </summary>
    /// <param name="other">Other collider involved in onTriggerEnter</param>
    private void OnTriggerEnter(Collider other)
    {
        // Stops a second explosion and hits while the missile is parked.
        if (!GameManager.gameStarted || exploded || !launched)
            return;

        // This was landing on drivers a lot.  Hopefully it's explained somewhere
        if (other.gameObject.layer == defaultLayer && other.isTrigger)
            return;

        Explode();
    }
    /// <summary>
    /// Actual logic for the missile exploding
    /// </summary>
    private void Explode()
    {
        // Flags are set first so Update, FixedUpdate and OnTriggerEnter stop acting on this
        // missile.
        launched = false;
        exploded = true;
        myMesh.enabled = false;
        exhaust.SetActive(false);
        rBody.isKinematic = true;
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.DistantExplosion);
        // The default effect point is one unit behind the missile.
        Vector3 fxPosition = xForm.position - xForm.forward;

        // Do a raycast to account for missiles shooting through terrain and blowing up behind it
        Vector3 rayCastStartPoint = xForm.position - xForm.forward * 5;
        RaycastHit hit;

        // Casting 6 units from 5 behind covers up to 1 unit ahead; a hit moves the effect
        // effectOffset back from the surface.
        if (Physics.Raycast(rayCastStartPoint, xForm.forward, out hit, 6))
        {
            fxPosition = hit.point - xForm.forward * effectOffset;
        }

        FXManager.instance.CreateFX(FXManager.FXType.Explosion, fxPosition, Quaternion.identity);
        FXManager.instance.CreateFX(FXManager.FXType.Spark, fxPosition, Quaternion.identity);

        // QueryTriggerInteraction.Collide includes trigger colliders in explosionMask.
        Collider[] cols = Physics.OverlapSphere(fxPosition, explosionRadius, explosionMask, QueryTriggerInteraction.Collide);
        foreach (Collider col in cols)
        {
            // 15 times explosionForce (1500 by default) over three times the radius, with upward
            // modifier 10.
            Rigidbody trgt = col.gameObject.GetComponent<Rigidbody>();
            if (trgt != null)
                trgt.AddExplosionForce(explosionForce * 15f, fxPosition, explosionRadius * 3f, 10f);
            // Vehicles get a separate push over the plain radius with upward modifier 3. A
            // collider that also has its own Rigidbody gets both pushes.
            Vehicle vhcl = col.GetComponentInParent<Vehicle>();
            if (vhcl != null)
            {
                // Make the explosions a little gentler, makes driver a bit more catchable.
                vhcl.rBody.AddExplosionForce(explosionForce * 15f, fxPosition, explosionRadius, 3f);
            }
            if (col.gameObject.layer == destructibleTriggerLayer || col.gameObject.layer == destructibleSmallLayer)
            {
                // The prop is searched among the parent's children, so the destructible collider
                // needs a parent.
                DestructibleProp prop = col.gameObject.transform.parent.GetComponentInChildren<DestructibleProp>();
                if (prop != null)
                {
                    prop.Destruct(myCollider, true);
                }
            }
            // Do big explosion on traffic cars
            if (col.gameObject.layer == trafficLayer)
            {
                ExplosionTrigger trigger = col.GetComponent<ExplosionTrigger>();
                if (trigger)
                    trigger.Explode();
            }
        }

        // Every explosion schedules a relaunch; Launch then decides whether to fly again.
        StartCoroutine(Relaunch());
    }

    /// <summary>
    /// Explode logic for missile, disables missiles and relaunches them a fixed time after being launched.
    /// </summary>
    private IEnumerator Relaunch()
    {
        myTrail.Clear();
        myTrail.emitting = false;
        yield return new WaitForSeconds(launchDelay);
        yield return Launch();
    }

    /// <summary>
    /// Big dumb downwards facing raycast to detect levels without ground, 
    /// doesn't detect dentroids and would work better with bounding spheres
    /// </summary>
    private void AboveGroundCheck()
    {
        float rayCastlength = 250;
        // No collider within 250 units below counts as no ground and detonates the missile.
        if (!Physics.Raycast(xForm.position, Vector3.down, rayCastlength))
            Explode();
    }

    /// <summary>
    /// Detach missile and disable its functioning components
    /// </summary>
    private void DisableMissile()
    {
        // Parked hidden and kinematic on the launcher point until the next launch.
        xForm.parent = parentXForm;
        xForm.position = parentXForm.position;
        xForm.rotation = parentXForm.rotation;
        myMesh.enabled = false;
        exhaust.SetActive(false);
        rBody.isKinematic = true;
    }
}
