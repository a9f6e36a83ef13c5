/*
 * Turns toward the player vehicle and throws pooled projectiles at a point ahead of it. Awake
 * caches the FX and ThrowPoint children and the ObjectPool. OnEnable picks the target and restores
 * the starting rotation, so a re-enabled prop starts fresh. Update allows a throw only when the
 * target is in range, within the facing angle, in clear line of sight, and throwRate has passed.
 */
using UnityEngine;

public class ThrowingHazardProp:MonoBehaviour
{
    public float throwRange;
    private float throwAngleMax=50;
    public float throwForce;
    public float throwRate;
    private float lastThrow;
    public LayerMask throwObstructionMask;
    public float playerPredictionScale;
    private Vector3 playerPredictionPoint;
    public float facingSpeed;
    private Transform xForm;
    private Transform fxRoot;
    private Transform throwPoint;
    private ObjectPool pool;
    private Quaternion startRotation;
   
    void Awake()
    {
        xForm = transform;
        fxRoot = xForm.Find("FX");
        startRotation = xForm.rotation;
        throwPoint = xForm.Find("ThrowPoint");
        pool = GetComponent<ObjectPool>();
    }

    private Vehicle vehicle;
    private Transform targetXForm;
    
    private void OnEnable()
    {
        // Without a GameManager the vehicle stays unset, and Update then treats the prop as
        // offscreen.
        if (!GameManager.instance) return;
        vehicle = GameManager.instance.playerVehicle;
        targetXForm = vehicle.comXForm;
        vehicleCrashed = false;
        xForm.rotation = startRotation;
        fxRoot.gameObject.SetActive(true);
    }

    private int patrolIndex = 0;

    private bool vehicleCrashed;
    void Update()
    {
        bool offscreen = !vehicle || !GameManager.gameStarted || xForm.position.z < -1800;
        //Turn off FX if we're not seen
        fxRoot.gameObject.SetActive(offscreen == false);
        if (offscreen) return;
        // After a crash the target switches once to the driver's body, and the lead then uses that
        // body's velocity.
        if (vehicle.crashed && !vehicleCrashed)
        {
            targetXForm = vehicle.myDriver.mainBody.transform;
            vehicleCrashed = true;
        }
        float distanceToTargetNow = Vector3.Distance(xForm.position, targetXForm.position);

        if (distanceToTargetNow < throwRange)
        {
            LookAt(targetXForm.position);
            //Only Throw forward angle
            if(Vector3.Angle(xForm.forward, (targetXForm.position - xForm.position).normalized) > throwAngleMax) return;
            Vector3 predictionVelocity = vehicleCrashed
                ? vehicle.myDriver.mainBody.velocity
                : vehicle.rBody.velocity;

            // The lead grows with distance. Example: velocity 20, scale 0.5 and a target at half
            // of throwRange put the aim 5 units ahead.
            playerPredictionPoint = targetXForm.position +
                                    predictionVelocity.normalized *
                                    (predictionVelocity.magnitude * playerPredictionScale *
                                     (distanceToTargetNow / throwRange));
            //Make it hit the driver's pixel level of height
            playerPredictionPoint.y += Mathf.Lerp(0f, 3f, (distanceToTargetNow / throwRange));
            
            RaycastHit raycastHit;
            // Line of sight is tested to the target itself, not the predicted point, and trigger
            // colliders are ignored.
            if (Physics.Linecast(throwPoint.position, targetXForm.position, out raycastHit, (int) throwObstructionMask, QueryTriggerInteraction.Ignore)) return;
            
            if (Time.time - lastThrow > throwRate)
            {
                var proj = pool.GetObject(0);
                proj.SetActive(true);
                // Passes the pool so the projectile can release itself.
                proj.GetComponent<ThrowingHazardPropProjectile>().pool = pool;
                proj.transform.position = throwPoint.position;
                proj.transform.rotation = throwPoint.rotation;
                proj.GetComponent<Rigidbody>().velocity = (playerPredictionPoint - throwPoint.position).normalized * throwForce;
                lastThrow = Time.time;

            }
        }
    }

    private void LookAt(Vector3 point)
    {
        Vector3 forward = xForm.forward;
        Vector3 toward = (point - xForm.position).normalized;
        forward.y = toward.y = 0f;
        // The step scales with facingSpeed and frame time, so the turn rate doesn't depend on
        // frame rate.
        Vector3 newForward = Vector3.RotateTowards(forward, toward, 0.017453292f * facingSpeed * Time.deltaTime, 1f);
        xForm.rotation = Quaternion.LookRotation(newForward);
    }
}
