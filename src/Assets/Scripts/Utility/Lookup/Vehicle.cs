/*
 * Controls one vehicle body as a Unity component. Awake caches its rigidbody, wheels, effects and
 * audio by fixed child paths. Update turns steering input into a steering angle, motor torque and
 * engine pitch. FixedUpdate applies steering torques, drag, down force and bike lean forces to the
 * rigidbody. The crashed, cliffed, flipped and airborne flags are shared between these loops, and
 * once crashed or cliffed the per-frame driving stops. Crash, Cliffed and Explode end a run and
 * raise static events, while TakeHit lets shield and armor abilities absorb hits; a driver must be
 * seated through SetDriverIndex before any driving happens.
 */
using System;
using UnityEngine;

public class Vehicle : MonoBehaviour
{
	public Color paintColor = Color.white;

	/// <summary>
	/// Set each Update from the sign of steeringAngle; FixedUpdate compares it with
	/// lastSteeringDirection to damp spin when the direction changes.
	/// </summary>
	[NonSerialized]
	public SteeringDirection steerDirection;
	/// <summary>
	/// When true, OnEnable seats driver 0, Update holds the brake at 1000 and skips driving, and
	/// CheckCrash never crashes the vehicle.
	/// </summary>
	public bool testSteering;

	//PLAYER CONSTRAINTS
	public VehicleInfo vehicleInfo;
	[Header("Constraints")]
	public bool flipRoll;
	public bool orientationXConstraint = true;
	public bool orientationYConstraint = true;
	public bool orientationZConstraint = true;
	/// <summary>
	/// Limits in degrees for the rotation checks; eulerAngles run 0..360, so a limit of 15 accepts
	/// 0..15 and 345..360 on that axis.
	/// </summary>
	public float maxYawRange = 15f;
	public float maxPitchRange = 15f;
	public float maxRollRange = 15f;

	//AUDIO	
	[Header("Sound Settings")]
    public float idleVolume = 0.25f;
    public float runningVolume = 0.25f;

	/// <summary>
	/// With the defaults the engine stays at engineMinPitch up to 15 units/s and reaches
	/// engineMaxPitch at 24; EngineSound compares their squares with the squared speed.
	/// </summary>
	public float engineMinPitch = 0.8f;
	public float engineMaxPitch = 1.2f;

	public float peakPitchVelocity = 24f;
	private float sqrPeakPitchVelocity;

	public float basePitchVelocity = 15f;
	private float sqrBasePitchVelocity;

	public float enginePitchChangeRate = 1f;
	public bool resetPitchOnStart = true;

	public AudioClip idleClip;
	public AudioClip runningClip;

	private AudioSource roadNoiseSoundSource;
	public AudioSource engineSoundSource;

	//BIKE SPECIFIC
	[Header("Bikes")]
	public float maxAngularVelocity = 1f;
	public bool isBike;
	public float leanTorque = 200f;
	public float airborneLeanTorque = 100f;
	public float counterTorque = 3000f;
	/// <summary>
	/// Largest input the bike's auto-steer produces, reached at a lean of 70 degrees either way.
	/// </summary>
	public float autoSteerInputRange = 0.5f;
	/// <summary>
	/// Set by CheckLean (and ClampRotation) when roll is past maxRollRange toward that side; on the
	/// ground a steering input toward a side is ignored until the bike leans that way.
	/// </summary>
	[NonSerialized]
	public bool leanedLeft = false;
	[NonSerialized]
	public bool leanedRight = false;
	/// <summary>
	/// Signed roll in degrees from CheckLean: positive when leaned right (eulerAngles.z above 180),
	/// negative when leaned left.
	/// </summary>
	[NonSerialized]
	public float currentLeanAngle = 0f;

	//CRASH
	public const float crashVelocityLossMin = 8f;
	/// <summary>
	/// Speed under which CheckCrash crashes a driven vehicle; compared squared, so 10 becomes 100.
	/// </summary>
	public const float crashVelocityMin = 10f;
	private float sqrCrashVelocityMin;
	/// <summary>
	/// Top speed for the motor cut-off and extra drag; Awake stores its square, 24.5 × 24.5 =
	/// 600.25, in sqrMaxVelocity.
	/// </summary>
	private const float maxVelocityCutoff = 24.5f;

	[NonSerialized]
	public bool airborne = false;
	[NonSerialized]
	public bool crashed;
	[NonSerialized]
	public bool cliffed;
	[NonSerialized]
	public bool flipped;

	/// <summary>
	/// Time.time after which Update explodes a cliffed vehicle; Cliffed sets it to the current time
	/// plus cliffedTimeDisable.
	/// </summary>
	private float timeToDisable;
	public float cliffedTimeDisable = 7f;

	/// <summary>
	/// Static, so subscribers hear from every Vehicle; onVehicleCrashed and the ghost-recording
	/// event fire only for GameManager's player vehicle, and onVehicleCliffed only for non-ghost
	/// vehicles.
	/// </summary>
	public static event Action onVehicleCrashed;
	public static event Action onVehicleCliffed;
	public static event Action onVehicleCrashNotifyGhostRecording;

    [NonSerialized]
    public float steeringAngle;

	[NonSerialized]
	public Rigidbody rBody;
	private Transform steeringWheelRoot;

	[NonSerialized]
	public Wheel[] wheels;

	[NonSerialized]
	public Vector3 lastContactPoint;
	/// <summary>
	/// Velocity captured at the end of each active FixedUpdate; Crash passes it to the prop ejector
	/// and SpawnArmorBreak aims its effect along it.
	/// </summary>
	[NonSerialized]
	public Vector3 lastVelocity;

	[NonSerialized]
	public Transform driverSeat;
	[NonSerialized]
	public Transform leftHandIKTarget;
	[NonSerialized]
	public Transform rightHandIKTarget;
	[NonSerialized]
	public Transform camTarget;
	[NonSerialized]
	public Transform cockpitCamPosition;

	private Transform rBodyXform;
	private MeshRenderer[] meshes;
	private Animator[] animators;
	private Rotator[] rotators;

	//FX
	private GameObject exhaustFX;
	private GameObject engineSmokeFX;
	private ParticleSystem crashFX;
	private GameObject explosionSmokeFX;
	private GameObject explosion;
	private GameObject explosionLight;
	private PropEjector propEjectFX;

    [NonSerialized]
	public Driver myDriver;

	private GameObject windscreen;
	public GameObject windscreenCollider;

	[NonSerialized]
	public float inputvalue;

	[Header("Physics & Handling")]
	public float maxSteeringAngle = 15f;
	public float steeringWheelMultiplier = 2f;

	public float startVelocity = 25f;
	public float motorTorque = 100f;

	/// <summary>
	/// Update sets currentTorque to motorTorque or 0 each active frame, AttractModeControl
	/// overrides both during the intro, and a driverless or test vehicle has the brake forced to
	/// 1000.
	/// </summary>
	public float currentTorque = 100;
	public float currentBreakTorque = 100;

	public float pitchTorque = 1f;
	public float steerTorque = 1f;
	public float afterTouchForce = 1f;

	public float downForce = 1;
	public float airborneDownForce = 1;

	public float flipForce = 75000;

	public float angularInertiaResistence = 5;
	public float angularResistenceYawAngle = 15;

	private float initAngularDrag;
	/// <summary>
	/// Offset of the rigidbody child under this root, restored by MoveVehicle so that repositioning
	/// the root also resets the body's own drift.
	/// </summary>
	private Vector3 start_rBodyLocalPosition;
	private float sqrMaxVelocity;
	/// <summary>
	/// Intro torque divisors: a car creeps at motorTorque/8 and brakes at motorTorque/6; Awake
	/// doubles both to 16 and 12 for bikes.
	/// </summary>
	private float attractPowerDivider = 8;
	private float attractBrakeDivider = 6;
    public bool attractMode = true;
    public Vector3 flipTorquesPerAxis;

	[NonSerialized]
	public float lastInputvalue;

	/// <summary>
	/// The rigidbody's own center of mass from before Awake moves it to the COM child; Crash
	/// restores it.
	/// </summary>
	private Vector3 initCom;

	[NonSerialized]
	public Transform comXForm;
	private Vector3 com;
	private Vector3 fap;

	[NonSerialized]
	public bool bGhost;

	[NonSerialized]
	public VehicleAbilityManager abilityManager;

	private GameObject[] driverList;

	private Vector3 currentSectionDirection;
	/// <summary>
	/// Starts at float.MinValue z so the first CheckFlipOver call always looks up the section under
	/// the vehicle.
	/// </summary>
	private Vector3 currentSectionEndPosition = new Vector3(0f, 0f, float.MinValue);
	private SteeringDirection lastSteeringDirection;

    /// <summary>
    /// Children are found by fixed paths under Body. Apart from the two windscreen paths, which are
    /// checked, each must exist, or the member access on the null result throws. Awake runs before
    /// OnEnable and Start, so these references are ready when SetDriverIndex and Start use them.
    /// </summary>
    void Awake()
    {
        // Static flag shared with FlipCarTrigger, so it would otherwise keep its value from an
        // earlier vehicle.
        FlipCarTrigger.inRoll = false;

        if (isBike) {
			attractPowerDivider = 16;
			attractBrakeDivider = 12;
		}

		abilityManager = GetComponent<VehicleAbilityManager>();

		sqrMaxVelocity = 600.25f;
		sqrCrashVelocityMin = crashVelocityMin * crashVelocityMin;

		sqrPeakPitchVelocity = peakPitchVelocity * peakPitchVelocity;
		sqrBasePitchVelocity = basePitchVelocity * basePitchVelocity;

		if (isBike) {
			fap = transform.Find("Body/FAP").localPosition;
		}

		comXForm = transform.Find("Body/COM");
		com = comXForm.localPosition;

		rBody = GetComponentInChildren<Rigidbody>();
		initCom = rBody.centerOfMass;
		// Moves the center of mass to the COM child's local position; the original is kept in
		// initCom so Crash can restore it.
		rBody.centerOfMass = com;

		if (isBike) {
			rBody.maxAngularVelocity = maxAngularVelocity;
		}

		start_rBodyLocalPosition = rBody.transform.localPosition;
		rBodyXform = rBody.transform;

		exhaustFX = transform.Find("Body/FX/ExhaustFX").gameObject;
		engineSmokeFX = transform.Find("Body/FX/EngineSmokeFX").gameObject;
		
		crashFX = transform.Find("Body/FX/CrashFX").GetComponent<ParticleSystem>();
		// Crash particles use the car-paint material tinted with paintColor, so fragments match
		// the body.
		crashFX.GetComponent<ParticleSystemRenderer>().material = (Material)Resources.Load("Materials/CarPaint");
		
		crashFX.GetComponent<ParticleSystemRenderer>().material.SetColor("_Color", paintColor);

		propEjectFX = GetComponentInChildren<PropEjector>();

		explosion = transform.Find("Body/FX/Explosion").gameObject;
		explosionSmokeFX = transform.Find("Body/FX/ExplosionSmokeFX").gameObject;
		explosionLight = transform.Find("Body/FX/ExplosionLight").gameObject;

        engineSoundSource = transform.Find("Body/Sound/EngineSoundSource").GetComponent<AudioSource>();

        roadNoiseSoundSource = transform.Find("Body/Sound/RoadNoiseSoundSource").GetComponent<AudioSource>();
        // A TimeScalePitch component is added only if the road-noise object lacks one, so a prefab
        // that already carries one keeps its own.
        if (!roadNoiseSoundSource.gameObject.GetComponent<TimeScalePitch>())
        {
            roadNoiseSoundSource.gameObject.AddComponent<TimeScalePitch>();
        }

		var windscreenTransform = transform.Find("Body/Mesh/Glass");
		if (windscreenTransform)
		{
			windscreen = windscreenTransform.gameObject;
		}

		windscreenTransform = transform.Find("Body/Collision/COL_Glass");
		if (windscreenTransform)
		{
			windscreenCollider = windscreenTransform.gameObject;
		}

		initAngularDrag = rBody.angularDrag;

		wheels = GetComponentsInChildren<Wheel>();
		meshes = GetComponentsInChildren<MeshRenderer>();

		// Each wheel gets the rigidbody and a back-reference to this vehicle; Airborne later asks
		// each wheel's WheelCollider whether it is grounded.
		foreach (Wheel w in wheels)
		{
			w.parentRigidbody = rBody;
			w.myVehicle = this;
		}

		steeringWheelRoot = transform.Find("Body/DriverPosition/SteeringWheelRoot").transform;

		animators = GetComponentsInChildren<Animator>();
		rotators = GetComponentsInChildren<Rotator>();
	}

    /// <summary>
    /// Turns off the exhaust, every cached animator and rotator, and the engine sound object;
    /// unlike Crash it leaves physics, flags and smoke alone.
    /// </summary>
    public void DisableEffects() {
    	exhaustFX.SetActive(false);

    	foreach (Animator anim in animators) {
    		anim.enabled = false;
    	}

    	foreach (Rotator rotator in rotators) {
    		rotator.enabled = false;
    	}

		engineSoundSource.gameObject.SetActive(false);
    }

    /// <summary>
    /// Index into DriverInfoSet data of the seated driver, or -1 for none; driverList caches one
    /// instance per index so switching back reuses it.
    /// </summary>
    private int driverIndex = -1;
    public int GetDriverIndex() { return driverIndex; }
    /// <summary>
    /// Out-of-range indices, such as 5 when only 3 drivers exist, become -1 and just hide the
    /// current driver, leaving myDriver null. Choosing the same index again does nothing. A new
    /// index hides the previous driver, then either reactivates the cached instance or instantiates
    /// the prefab at DriverPosition, parents it there and points its arm IK at the steering wheel's
    /// hand anchors.
    /// </summary>
    public void SetDriverIndex(int index)
    {
        if (index < 0 || index >= DriverInfoSet.instance.data.Length)
        {
            index = -1;
        }

        if (index == driverIndex)
        {
            return;
        }

        if (driverIndex >= 0)
        {
            driverList[driverIndex].SetActive(false);
            myDriver = null;
        }

        driverIndex = index;

        if (driverIndex < 0)
        {
            return;
        }

        if (driverList == null)
        {
            // Sized to the driver data once; each slot is filled on first use.
            driverList = new GameObject[DriverInfoSet.instance.data.Length];
        }

        if (driverList[driverIndex] == null)
        {
            var driverPositionObj = transform.Find("Body/DriverPosition");
            var driverInfo = DriverInfoSet.instance.data[driverIndex];
            var newDriver = UnityEngine.Object.Instantiate(driverInfo.prefab, driverPositionObj.position, driverPositionObj.rotation);
            myDriver = newDriver.GetComponent<Driver>();
            myDriver.myVehicle = this;
            myDriver.transform.parent = driverPositionObj;
            if (isBike) {
                myDriver.transform.localPosition = Vector3.zero;
                myDriver.transform.localEulerAngles = Vector3.zero;
            }

            myDriver.leftArmIK.target = steeringWheelRoot.Find("LeftHandAnchor");
            myDriver.rightArmIK.target = steeringWheelRoot.Find("RightHandAnchor");

            driverList[driverIndex] = newDriver;
        }
        else
        {
            myDriver = driverList[driverIndex].GetComponent<Driver>();
            driverList[driverIndex].SetActive(true);
        }
    }

    /// <summary>
    /// With testSteering, seats driver 0 on every enable; SetDriverIndex ignores the repeat when
    /// that driver is already seated.
    /// </summary>
    private void OnEnable()
    {
        if (testSteering)
        {
            SetDriverIndex(0);
        }
    }

    /// <summary>
    /// Moves every renderer cached in Awake onto one layer.
    /// </summary>
    public void ChangeMeshLayer(int layer) {
		for (int i = 0; i < meshes.Length; i++) {
			meshes[i].gameObject.layer = layer;
		}
	}

	/// <summary>
	/// Setting sharedMaterial swaps the material asset on each cached renderer without creating
	/// per-renderer copies.
	/// </summary>
	public void ChangeMaterial(Material mat) {
		for (int i = 0; i < meshes.Length; i++) {
			meshes[i].sharedMaterial = mat;
		}
	}

	/// <summary>
	/// Start runs after Awake and OnEnable, so a driver seated by then, such as the test driver,
	/// starts on the running clip and volume, while an empty vehicle idles at pitch 1; GameStarted
	/// later switches to the running clip in both cases.
	/// </summary>
	private void Start()
	{
        if (AudioSourcePool.instance != null)
        {
            this.engineSoundSource.outputAudioMixerGroup = AudioSourcePool.instance.mixerGroup;
            this.roadNoiseSoundSource.outputAudioMixerGroup = AudioSourcePool.instance.mixerGroup;
        }

		if (myDriver != null)
		{
			engineSoundSource.clip = runningClip;
			if (resetPitchOnStart)
			{
				engineSoundSource.pitch = 1f;
			}
			engineSoundSource.volume = runningVolume;
			engineSoundSource.Play();
		}
		else
		{
			engineSoundSource.clip = idleClip;
			engineSoundSource.pitch = 1f;
			engineSoundSource.volume = idleVolume;
			engineSoundSource.Play();
		}
	}

	/// <summary>
	/// Places the root at newPosition, then puts the rigidbody child back at its Awake offset and
	/// gives it the rotation in world space; the root's own rotation is left as is.
	/// </summary>
	public void MoveVehicle(Vector3 newPosition, Quaternion rot)
	{
		transform.position = newPosition;
		rBodyXform.localPosition = start_rBodyLocalPosition;
		rBodyXform.rotation = rot;
	}

	public void ShowWindScreen(bool state)
	{
		if (windscreen != null)
		{
			windscreen.SetActive(state);
		}
	}

	/// <summary>
	/// Keeps the vehicle near spawnPos along z during the intro. Behind it the vehicle drives with
	/// positive torque, ahead of it with negative torque, each at motorTorque/attractPowerDivider;
	/// above 1.5 units/s it brakes at motorTorque/attractBrakeDivider with no drive. With
	/// motorTorque 100 a car creeps at 12.5 and brakes at about 16.7. Exactly on spawnPos.z the
	/// previous torques are kept.
	/// </summary>
	private void AttractModeControl()
	{
		if (this.rBody.transform.position.z < GameManager.instance.spawnPos.z)
		{
			if (this.rBody.velocity.magnitude > 1.5)
			{
				this.currentBreakTorque = this.motorTorque / this.attractBrakeDivider;
                // This should make sure they don't accelerate backwards during the intro
                this.currentTorque = 0;
            }
			else
			{
				this.currentBreakTorque = 0;
				this.currentTorque = this.motorTorque / this.attractPowerDivider;
			}
		}
		else if (this.rBody.transform.position.z > GameManager.instance.spawnPos.z)
		{
			if (this.rBody.velocity.magnitude > 1.5)
			{
				this.currentBreakTorque = this.motorTorque / this.attractBrakeDivider;
                // This should make sure they don't accelerate backwards during the intro
                this.currentTorque = 0;
            }
			else
			{
				this.currentBreakTorque = 0;
				this.currentTorque = -(this.motorTorque / this.attractPowerDivider);
			}
		}
	}

	/// <summary>
	/// True only when no wheel is grounded, so a vehicle with no Wheel children always counts as
	/// airborne.
	/// </summary>
	private bool Airborne()
	{
		for (int i = 0; i < wheels.Length; i++)
		{
			if (wheels[i].GetComponent<WheelCollider>().isGrounded)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// None and Money have negative values; the remaining abilities count up from 0.
	/// </summary>
	public enum Ability
	{
		None = -2,
		Money = -1,
		Missiles = 0,
		Shield = 1,
		Armor = 2,
		LMG = 3,
		Hourglass = 4
	}

	public enum SteeringDirection
	{
		None = 0,
		Left = 1,
		Right = 2
	}

	/// <summary>
	/// Each enabled axis is read from eulerAngles, where values above 180 mean negative angles.
	/// With a limit of 15, x = 300 snaps to 345 and x = 40 snaps to 15, and any clamp also zeroes
	/// angular velocity. The roll clamp also records which side the vehicle leaned to.
	/// </summary>
	private void ClampRotation() {
		if (this.orientationXConstraint)
		{
			float lXrot = this.rBody.transform.eulerAngles.x;

			if (lXrot > 180f && lXrot < 360f - this.maxPitchRange)
			{
				this.rBody.transform.eulerAngles = new Vector3(360f - this.maxPitchRange, this.rBody.transform.eulerAngles.y, this.rBody.transform.eulerAngles.z);
				this.rBody.angularVelocity = Vector3.zero;
			}

			else if (lXrot < 180f && lXrot > this.maxPitchRange)
			{
				this.rBody.transform.eulerAngles = new Vector3(this.maxPitchRange, this.rBody.transform.eulerAngles.y, this.rBody.transform.eulerAngles.z);
				this.rBody.angularVelocity = Vector3.zero;
			}
		}

		if (this.orientationYConstraint)
		{
			float lYrot = this.rBody.transform.eulerAngles.y;
			if (lYrot > 180f && lYrot < 360f - this.maxYawRange)
			{
				this.rBody.transform.eulerAngles = new Vector3(this.rBody.transform.eulerAngles.x, 360f - this.maxYawRange, this.rBody.transform.eulerAngles.z);
				this.rBody.angularVelocity = Vector3.zero;
			}

			else if (lYrot < 180f && lYrot > this.maxYawRange)
			{
				this.rBody.transform.eulerAngles = new Vector3(this.rBody.transform.eulerAngles.x, this.maxYawRange, this.rBody.transform.eulerAngles.z);
				this.rBody.angularVelocity = Vector3.zero;
			}
		}

		if (this.orientationZConstraint)
		{
			float lZrot = this.rBody.transform.eulerAngles.z;
			if (lZrot > 180f && lZrot < 360f - this.maxRollRange)
			{
				this.rBody.transform.eulerAngles = new Vector3(this.rBody.transform.eulerAngles.x, this.rBody.transform.eulerAngles.y, 360f - this.maxRollRange);
				this.rBody.angularVelocity = Vector3.zero;

				this.leanedLeft = false;
				this.leanedRight = true;
			}

			else if (lZrot < 180f && lZrot > this.maxRollRange)
			{
				this.leanedLeft = true;
				this.leanedRight = false;

				this.rBody.transform.eulerAngles = new Vector3(this.rBody.transform.eulerAngles.x, this.rBody.transform.eulerAngles.y, this.maxRollRange);
				this.rBody.angularVelocity = Vector3.zero;
			}
		}
	}

	/// <summary>
	/// Acts only on the first call; later calls, including any made from the crash event handlers,
	/// return because crashed is set before the events fire. The player vehicle gets slow motion
	/// (unless cliffed, in screenshot mode or in a replay), the crash and ghost-recording events,
	/// the outro and prop ejection; a flip crash ejects with false and counts a flip for
	/// non-ghosts. Both paths raise maxAngularVelocity to 7 and restore the original center of
	/// mass.
	/// </summary>
	public void Crash(Vector3 pos, Quaternion rot, bool speedCrash = false, bool flipCrash = false) {
		if (!crashed) {
			rBody.maxAngularVelocity = 7f;
			rBody.centerOfMass = initCom;

			if (GameManager.instance.playerVehicle == this) {
                if (!cliffed && !GameManager.instance.screenshotMode && !BrakesReplayManager.PlayingReplay())
                {
					TimeScaleController.instance.SetTimescale (0.25f, 1.5f);
				}

				crashed = true;

				if (onVehicleCrashed != null) {
					onVehicleCrashed.Invoke();
				}

				if (!bGhost && onVehicleCrashNotifyGhostRecording != null)
				{
					onVehicleCrashNotifyGhostRecording.Invoke();
				}

				AudioManager.instance.PlayOutro(true);

                if (flipCrash) {
                    myDriver.Eject(false);

                    if (!bGhost)
                    {
                        GameData.carFlips++;
                    }
                } else
                {
                    myDriver.Eject();
				}

                engineSoundSource.Stop();
				AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.Crash, true, false, rBody.transform);

				// A speed crash treats pos and rot as local to the effect's parent, so the zero
				// and identity passed by CheckCrash and CheckFlipOver leave the effect at that
				// parent's origin; otherwise they are world values.
				if (speedCrash) {
					crashFX.transform.localPosition = pos;
                    crashFX.transform.localRotation = rot;
				} else {
					crashFX.transform.position = pos;
                    crashFX.transform.rotation = rot;
                }

				FXManager.instance.CreateFX(FXManager.FXType.Spark, crashFX.transform.position, crashFX.transform.rotation);

				exhaustFX.SetActive(false);
				engineSmokeFX.SetActive(true);
				crashFX.Play();

				if (propEjectFX) {
					propEjectFX.Eject(lastVelocity);
				}

				foreach (Animator anim in animators) {
					anim.enabled = false;
				}

				foreach (Rotator rotator in rotators) {
					rotator.enabled = false;
				}
			} else {
				crashed = true;

				// Non-player vehicles always use Eject(false) and world placement, whatever
				// speedCrash and flipCrash say.
				myDriver.Eject(false);
				engineSoundSource.Stop();
				AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.Crash, true, false, rBody.transform);
				
				crashFX.transform.position = pos;
				crashFX.transform.rotation = rot;
				FXManager.instance.CreateFX(FXManager.FXType.Spark, crashFX.transform.position, crashFX.transform.rotation);

				exhaustFX.SetActive(false);
				engineSmokeFX.SetActive(true);
				crashFX.Play();
			}
		}
	}

	/// <summary>
	/// Crashes a driven, non-ghost, non-test vehicle once the game has started and its speed drops
	/// below crashVelocityMin. Speeds are compared squared to skip a square root: at 9 units/s, 81
	/// &lt; 100 triggers a speed crash. Update calls this every frame while the vehicle is neither
	/// crashed nor cliffed.
	/// </summary>
	public void CheckCrash() {
		if (crashed || testSteering || myDriver == null) {
			return;
		}

		if (!GameManager.gameStarted) {
			return;
		}

		if (bGhost) {
			return;
		}

		if (rBody.velocity.sqrMagnitude < sqrCrashVelocityMin) {
            Crash(Vector3.zero, Quaternion.identity, true);
		}
	}

	/// <summary>
	/// Maps squared speed linearly from sqrBasePitchVelocity..sqrPeakPitchVelocity onto
	/// engineMinPitch..engineMaxPitch, then clamps. With the defaults, 20 units/s gives 0.8 + (400
	/// − 225) × 0.4 / 351 ≈ 1.0. Airborne vehicles drop to the minimum. The target is scaled by
	/// timeScale and approached by a Lerp at enginePitchChangeRate × deltaTime.
	/// </summary>
	private void EngineSound() {
		float clampedEnginePitch = 1f;

		if (airborne) {
			clampedEnginePitch = engineMinPitch;
		} else {
			clampedEnginePitch = engineMinPitch + (rBody.velocity.sqrMagnitude - sqrBasePitchVelocity) * (engineMaxPitch - engineMinPitch) / (sqrPeakPitchVelocity - sqrBasePitchVelocity);
		}

		clampedEnginePitch = Mathf.Clamp(clampedEnginePitch, engineMinPitch, engineMaxPitch);

		// While time is paused, deltaTime is zero and the Lerp would never move, so pitch is set
		// to 0 directly.
		if (Time.timeScale == 0) {
			engineSoundSource.pitch = 0;
		} else {
			engineSoundSource.pitch = Mathf.Lerp(engineSoundSource.pitch, clampedEnginePitch * Time.timeScale, enginePitchChangeRate * Time.deltaTime);
		}
	}

	/// <summary>
	/// Idempotent. Ghosts only get the flag; other vehicles start the outro, schedule Update's
	/// Explode cliffedTimeDisable seconds later and raise onVehicleCliffed.
	/// </summary>
	public void Cliffed() {
		if (cliffed) {
			return;
		}

		cliffed = true;

		if (bGhost) {
			return;
		}

		AudioManager.instance.PlayOutro(false);

		timeToDisable = Time.time + cliffedTimeDisable;

        if (onVehicleCliffed != null)
		{
			onVehicleCliffed.Invoke();
        }
    }

	/// <summary>
	/// Flips a grounded, uncrashed flipRoll vehicle whose heading strays too far from the current
	/// world section's direction.
	/// </summary>
	private void CheckFlipOver() {
		if (flipRoll) {
			if (!airborne) {
				if (!crashed) {
					float distZ = rBody.position.z;
					// The section is looked up again only after the vehicle passes the cached
					// section's end z, not on every step.
					if (distZ > currentSectionEndPosition.z) {
						WorldBuilder wb = WorldBuilder.instance;
						WorldSection section = wb.GetSectionAtWorldZ(distZ);
						currentSectionEndPosition = section.endPoint.position;
						currentSectionDirection = (currentSectionEndPosition - section.startPoint.position).normalized;
						// Both vectors are flattened to the ground plane; Vector3.Angle does not
						// need them normalised.
						currentSectionDirection.y = 0f;
					}

					Vector3 fwt = this.rBody.transform.forward;
					fwt.y = 0f;

					// Angle gives 0..180 on either side, so the cross product's sign picks left.
					// With maxYawRange 15, 20° left reads 340 (< 345) and 20° right reads 20 (>
					// 15), and both flip.
					float ang = Vector3.Angle(fwt, currentSectionDirection);
					if (Vector3.Cross(currentSectionDirection, fwt).y < 0f) {
						ang = 360f - ang; // yawed left: 180..360, as eulerAngles reads it
					}
					if (ang > 180f && ang < 360f - maxYawRange)
					{
						// A roll impulse about the forward axis, signed by the side of the yaw,
						// plus low drag starts the tumble before Crash runs as a speed and flip
						// crash.
						this.rBody.AddRelativeTorque(-(Vector3.forward * this.flipForce), ForceMode.Impulse);
						this.rBody.drag = 0.1f;
						this.rBody.angularDrag = 0.05f;
						Crash(Vector3.zero, Quaternion.identity, true, true);
						this.flipped = true;

						return;
					}

					else if (ang < 180f && ang > this.maxYawRange)
					{
						this.rBody.AddRelativeTorque(Vector3.forward * this.flipForce, ForceMode.Impulse);
						this.rBody.drag = 0.1f;
						this.rBody.angularDrag = 0.05f;
						Crash(Vector3.zero, Quaternion.identity, true, true);
						this.flipped = true;

						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Switches the engine to the running clip, starts road noise and frees a bike from all
	/// rigidbody constraints.
	/// </summary>
	public void GameStarted() {
		engineSoundSource.clip = runningClip;
		engineSoundSource.volume = runningVolume;
		engineSoundSource.Play();

		roadNoiseSoundSource.Play();

		if (isBike) {
			rBody.constraints = RigidbodyConstraints.None;
		}
	}

	/// <summary>
	/// Making the body kinematic halts physics and also stops Update's cliff timer from calling
	/// Explode again. Effects switch from smoke to explosion and every cached renderer is hidden.
	/// The driver is ejected only if Crash has not already done so.
	/// </summary>
	public void Explode() {
		if (!crashed) {
			myDriver.Eject();
		}

		rBody.isKinematic = true;

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.DistantExplosion, false, false, null);

		roadNoiseSoundSource.Stop();
		engineSoundSource.Stop();
		exhaustFX.SetActive(false);
		explosion.SetActive(true);
		explosionSmokeFX.SetActive(true);
		engineSmokeFX.SetActive(false);
		explosionLight.SetActive (true);
		foreach (var mesh in meshes)
		{
			mesh.enabled = false;
		}
	}

	/// <summary>
	/// Computes input, steering and torque each frame; FixedUpdate applies forces from these
	/// results.
	/// </summary>
	void Update () {
        if (!bGhost)
        {
            // Ghost vehicles keep whatever inputvalue they already hold instead of reading the
            // player's input.
            inputvalue = InputManager.steeringInputValue;
        }

        lastInputvalue = inputvalue;
        // For example, maxSteeringAngle 15 and input -0.5 give -7.5 and a Left direction.
        steeringAngle = maxSteeringAngle * inputvalue;

        if (inputvalue < 0f) steeringAngle = -(-maxSteeringAngle * inputvalue);

        steerDirection = SteeringDirection.None;

        if (steeringAngle < 0f) steerDirection = SteeringDirection.Left;
        else if (steeringAngle > 0f) steerDirection = SteeringDirection.Right;

        if (isBike && !GameManager.introMode)
        {
            // CheckLean refreshes the lean flags and angle that both branches below depend on.
            CheckLean();
            // Should prevent wayward leaning and initiating movement in the wrong direction when trying to correct.
            if ((steerDirection == SteeringDirection.Right && !leanedRight) || (steerDirection == SteeringDirection.Left && !leanedLeft))
            {
                // In the air the input stands, so an airborne bike can still steer.
                if (!this.airborne)
                {
                    inputvalue = 0f;
                    steeringAngle = 0f;
                }
            }
            else if (steerDirection == SteeringDirection.None && !FlipCarTrigger.inRoll && !this.airborne)
            {
                // With no input the bike steers by its lean: currentLeanAngle from -70..70 maps
                // onto -autoSteerInputRange..+autoSteerInputRange, unclamped. Leaning 35° right
                // with range 0.5 gives -0.5 + 105 × 1 / 140 = 0.25, a steering angle of 3.75 at
                // the default limit.
                inputvalue = this.GetNormalisedRangeValue(-this.autoSteerInputRange, this.autoSteerInputRange, this.currentLeanAngle, -70f, 70f);
                steeringAngle = maxSteeringAngle * inputvalue;

                if (inputvalue < 0f) steeringAngle = -(-maxSteeringAngle * inputvalue);
            }
        }

        if (!isBike) {
			// The car's steering wheel turns about its local z by the steering angle times
			// steeringWheelMultiplier.
			steeringWheelRoot.localEulerAngles = new Vector3(steeringWheelRoot.localEulerAngles.x, 0f, -(steeringAngle * steeringWheelMultiplier));
		}

		//stops updates if its dead or being used for something else
		if (myDriver == null || testSteering) {
			// A brake torque of 1000 holds the vehicle in place.
			this.currentBreakTorque = 1000f;
			return;
		}

		// In the intro, attract-mode vehicles only run AttractModeControl; crash, cliff and sound
		// checks wait until the intro ends.
		if (GameManager.introMode && this.attractMode)
		{
			AttractModeControl();

			return;
		}

		// The !isKinematic check makes this fire once, since Explode sets the body kinematic.
		if (cliffed && Time.time > timeToDisable && !this.rBody.isKinematic)
		{
			Explode();
		}

		if (crashed)
		{
			this.roadNoiseSoundSource.Stop();
		}
		else
		{
			if (!airborne)
			{
				this.roadNoiseSoundSource.volume = 0.35f;
			}
			else if (airborne)
			{
				this.roadNoiseSoundSource.volume = 0f;
			}
		}

		// A crashed or cliffed vehicle keeps the torque values it had and skips crash, airborne
		// and engine updates.
		if (cliffed || crashed)
		{
			return;
		}

        CheckCrash();
        // airborne is refreshed here in Update and read by FixedUpdate, EngineSound and the bike
        // logic of the next frame.
        airborne = Airborne();
		EngineSound();

		// Full motor torque applies only while grounded and under 24.5 units/s; FixedUpdate adds
		// drag above that speed.
		if (rBody.velocity.sqrMagnitude < sqrMaxVelocity && !airborne) {
			currentTorque = motorTorque;
		} else {
			currentTorque = 0f;
		}

		if (isBike) {
			if (FlipCarTrigger.inRoll) {
				// During a roll a bike may spin up to 7 rad/s; otherwise it goes back to its
				// configured limit.
				this.rBody.maxAngularVelocity = 7f;
			} else {
				this.rBody.maxAngularVelocity = this.maxAngularVelocity;
			}
		}
	}

	/// <summary>
	/// Cuts angular velocity to a third when the steering direction differs from the one
	/// FixedUpdate stored on its last step, damping spin left over from the previous direction.
	/// </summary>
	public void CheckDirectionChange() {
		if (lastSteeringDirection != steerDirection) {
			rBody.angularVelocity = rBody.angularVelocity * 0.33f;
		}
	}

	/// <summary>
	/// Reads roll from eulerAngles.z: above 180 counts as leaning right, below as left, each only
	/// once past maxRollRange. With a limit of 15, z = 330 sets leanedRight and a lean angle of 30,
	/// and z = 20 sets leanedLeft and -20.
	/// </summary>
	private void CheckLean() {
		float zRot = rBody.transform.eulerAngles.z;

		leanedLeft = false;
		leanedRight = false;

		if (zRot > 180f && zRot < 360f - maxRollRange) {
			leanedRight = true;
		}

		if (zRot < 180f && zRot > maxRollRange) {
			leanedLeft = true;
		}

		if (zRot > 180f) {
			currentLeanAngle = 360 - zRot;
		} else {
			currentLeanAngle = -zRot;
		}
	}

	/// <summary>
	/// Pushes sideways at the FAP point: toward the steered side with leanTorque
	/// (airborneLeanTorque in the air) until the lean passes maxRollRange, then back with
	/// counterTorque to hold it there. With no input, counterTorque pulls the bike upright only
	/// while the lean exceeds maxRollRange.
	/// </summary>
	private void FAPBikeLean() {
		if (crashed) {
			return;
		}

		float zRot = rBody.transform.eulerAngles.z;

		var torque = leanTorque;
		if (airborne) {
			torque = airborneLeanTorque;
		}

		CheckLean();

		if (steerDirection == SteeringDirection.Left) {
			if (!leanedLeft) {
				rBody.AddForceAtPosition(-(rBodyXform.right * torque), rBodyXform.TransformPoint(fap));
			} else {
				rBody.AddForceAtPosition(rBodyXform.right * counterTorque, rBodyXform.TransformPoint(fap));
			}
		}

		if (steerDirection == SteeringDirection.Right) {
			if (!leanedRight) {
				rBody.AddForceAtPosition(rBodyXform.right * torque, rBodyXform.TransformPoint(fap));
			} else {
				rBody.AddForceAtPosition(-(rBodyXform.right * counterTorque), rBodyXform.TransformPoint(fap));
			}
		}

		//no input so lean straight
		if (steerDirection == SteeringDirection.None) {
			bool apply = false;
			torque = counterTorque;
			if (zRot > maxRollRange && zRot < 180) {
				apply = true;
			}

			if (zRot > 180 && zRot < 360 - maxRollRange) {
				apply = true;
			}

			if (!apply) return;

			if (zRot > 180 && zRot < 360 - maxRollRange) {
				rBody.AddForceAtPosition(-(rBodyXform.right * torque), rBodyXform.TransformPoint(fap));
			} else if (zRot > maxRollRange) {
				rBody.AddForceAtPosition(rBodyXform.right * torque, rBodyXform.TransformPoint(fap));
			}
		}
	}

    //Can still skid when player releases the button so handle these forces separately from the update loop
    void FixedUpdate ()
	{
		// Only a driven, non-ghost vehicle in a started game gets physics handling.
		if (!GameManager.gameStarted || myDriver == null)
		{
			return;
		}

		if (bGhost) {
			return;
		}

		// The flip check runs until a flip happens; its Crash call then ends this method through
		// the flags below.
		if (flipped == false)
		{
			CheckFlipOver();
		}

		if (cliffed || crashed || flipped) {
			return;
		}
		
		if (!this.airborne)
		{
			CheckDirectionChange();
		}

        // Slow-time mode doubles the yaw torque and gives grounded vehicles six times the sideways
        // push, for cars and bikes alike.
        if (TimeScaleController.instance.slowTimeMode)
        {
            rBody.AddRelativeTorque(Vector3.up * (steerTorque * 2) * inputvalue);

            if (!this.airborne)
            {
                // -Vector3.left is world +x, so a right steering angle pushes toward world +x
                // whatever the vehicle's heading.
                rBody.AddForce((-Vector3.left * (afterTouchForce * 6)) * steeringAngle);
            }
        }
        else
        {
            if (isBike)
            {
                // Bikes yaw by torque only in the air and outside a flip move; on the ground they
                // turn through the lean-dependent sideways push below.
                if (this.airborne && !InputManager.instance.inFlip)
                {
                    rBody.AddRelativeTorque(Vector3.up * steerTorque * inputvalue);
                }

                if (this.leanedLeft && steerDirection == SteeringDirection.Left || this.leanedRight && steerDirection == SteeringDirection.Right)
                {
                    rBody.AddForce((-Vector3.left * afterTouchForce) * steeringAngle);
                }
            }
            else
            {
                rBody.AddRelativeTorque(Vector3.up * steerTorque * inputvalue);
            }
		}

        // Above 24.5 units/s a little drag slows the body, matching the motor cut in Update.
        if (rBody.velocity.sqrMagnitude > this.sqrMaxVelocity) {
			rBody.drag = 0.25f;
		} else {
			rBody.drag = 0f;
		}
	
		if (this.airborne && !flipped)
		{
			// In the air, a higher angular drag and a push along the body's down axis settle the
			// vehicle, with the same sideways after-touch.
			rBody.angularDrag = 2;
            rBody.AddForce(-(rBodyXform.up * this.airborneDownForce));

            if (TimeScaleController.instance.slowTimeMode)
            {
                rBody.AddForce((-Vector3.left * (afterTouchForce * 6)) * steeringAngle);
            }
            else
            {
                rBody.AddForce((-Vector3.left * afterTouchForce) * steeringAngle);
            }
				
			// Pitch correction by band of local x angle: 180..360 gets three times pitchTorque
			// about the local left axis, 0..45 gets pitchTorque, and 45..90 gets a reversed torque
			// divided by crashVelocityMin, so 0.1 for a pitchTorque of 1.
			if (rBodyXform.localEulerAngles.x > 180f && rBodyXform.localEulerAngles.x < 360f)
			{
				rBody.AddRelativeTorque(Vector3.left * (this.pitchTorque * 3));
			}

			else if (rBodyXform.localEulerAngles.x >= 0 && rBodyXform.localEulerAngles.x < 45f)
			{
				rBody.AddRelativeTorque(Vector3.left * this.pitchTorque);
			}

			else if (rBodyXform.localEulerAngles.x >= 45f && rBodyXform.localEulerAngles.x < 90f)
			{
				rBody.AddRelativeTorque(Vector3.left * -(this.pitchTorque / Vehicle.crashVelocityMin));
			}
		} else  {
			rBody.AddForce(-(rBodyXform.up * downForce));

			// On the ground, steering restores the original angular drag; without steering, a
			// world yaw past angularResistenceYawAngle raises it to angularInertiaResistence, as
			// at yaw 20 or 340 with the default 15. In between, the last value stays.
			if (steeringAngle != 0f) {
				this.rBody.angularDrag = this.initAngularDrag;
			}
			else
			{
				float yRot = this.rBody.transform.eulerAngles.y;

				if (yRot > 180f && yRot < 360f - angularResistenceYawAngle)
				{
					this.rBody.angularDrag = angularInertiaResistence;
				}

				else if (yRot < 180f && yRot > angularResistenceYawAngle)
				{
					this.rBody.angularDrag = angularInertiaResistence;
				}
			}
		}

		// Recorded only on steps that get this far, so CheckDirectionChange and the crash effects
		// use the last active step.
		lastSteeringDirection = steerDirection;
		lastVelocity = rBody.velocity;

		if (isBike) {
			// Bike lean forces come last, so they use the steering direction decided this frame.
			FAPBikeLean();
		}
	}

    /// <summary>
    /// Reports whether a hit would be absorbed: never for a ghost driver or for a ghost vehicle
    /// while a replay is being challenged; otherwise only when Shield or Armor is active.
    /// </summary>
    public bool CouldSurviveHit()
    {
        if (myDriver.isGhost)
        {
            return false;
        }

        if (bGhost && BrakesReplayManager.ChallengingReplay())
        {
            return false;
        }

        return abilityManager.IsAbilityActive(Ability.Shield) || abilityManager.IsAbilityActive(Ability.Armor);
    }

    /// <summary>
    /// Without a position, the armor effect appears at the collider point nearest the world origin.
    /// </summary>
    public void TakeHit()
    {
        TakeHit(Vector3.zero);
    }

    /// <summary>
    /// A crashed vehicle or an active Shield ignores the hit. An active Armor is deactivated and
    /// shows a break effect only if that call lowered its armor points.
    /// </summary>
    public void TakeHit(Vector3 hitPosition)
    {
        if (crashed)
        {
            return;
        }

        if (abilityManager.IsAbilityActive(Ability.Shield))
        {
            return;
        }

        if (abilityManager.IsAbilityActive(Ability.Armor))
        {
            int prevArmorPoints = abilityManager.GetCurrentArmorPoints();
            abilityManager.DeactivateAbility(Ability.Armor);

            if (abilityManager.GetCurrentArmorPoints() < prevArmorPoints)
            {
                SpawnArmorBreak(hitPosition);
            }
        }
    }

    /// <summary>
    /// Puts the effect on the nearest collider surface: each child collider's closest bounds point
    /// to hitPosition is computed, the points are sorted by distance and the first is kept.
    /// </summary>
    private void SpawnArmorBreak(Vector3 hitPosition)
    {
        var localColliders = gameObject.GetComponentsInChildren<Collider>();

        var contactLocations = Array.ConvertAll(localColliders, collider => { return collider.ClosestPointOnBounds(hitPosition); });

        Array.Sort(contactLocations, (a, b) => { return Vector3.Distance(a, hitPosition).CompareTo(Vector3.Distance(b, hitPosition)); });

        var spawnLocation = contactLocations[0];

        FXManager.instance.CreateFX(FXManager.FXType.Spark, spawnLocation, Quaternion.identity);

        Vector3 lastKnownFrameVelocity = lastVelocity;
        // Upward speed is raised to at least 5 so the effect always points up somewhat; a last
        // velocity of (0, -3, 20) becomes (0, 5, 20).
        lastKnownFrameVelocity.y = Mathf.Max(lastKnownFrameVelocity.y, 5.0f);

        FXManager.instance.CreateFX(FXManager.FXType.ArmorBreak, spawnLocation, Quaternion.LookRotation(lastKnownFrameVelocity.normalized), lastKnownFrameVelocity);
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.ArmorHit, true, false, transform);
    }

    /// <summary>
    /// Linear remap with no clamping: inputs outside minRange..maxRange extrapolate, and equal
    /// range bounds divide by zero. With -0.5, 0.5, 35, -70, 70 it returns 0.25.
    /// </summary>
    public float GetNormalisedRangeValue(float minOutputValue, float maxOutputValue, float inputValue, float minRange, float maxRange)
    {
        float outputValue =  minOutputValue + (inputValue - minRange) * (maxOutputValue - minOutputValue) / (maxRange - minRange);
        return outputValue;
    }

    /// <summary>
    /// Returns the array cached in Awake itself, so changes made through it also reach
    /// ChangeMaterial, ChangeMeshLayer and Explode.
    /// </summary>
    public MeshRenderer[] GetRenderers()
    {
        return meshes;
    }
}
