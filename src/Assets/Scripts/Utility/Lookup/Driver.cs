using System;
using UnityEngine;

// The rider of a vehicle: seated (ragdoll limbs kinematic, animated, arms held to the steering wheel
// by IK) until the vehicle crashes, then thrown: the ragdoll takes the vehicle's velocity (and a kick
// up and forward) and flies until it comes to rest. Also carries the costume, the face, big-head mode,
// the crash effect picked up on the way and the ghost flag of a replayed rider.
public class Driver : MonoBehaviour
{
	// The player's driver came to rest after being thrown (invoked by replays too).
	public static Action onDriverRested;
	// The player's driver came to rest: its time goes into the run's ghost recording.
	public static event Action onGhostRested;
	// The player's run is over for the ghost recording.
	public static event Action onStopRecordingGhost;

	[NonSerialized]
	public Vehicle myVehicle;

	public Rigidbody pelvis;
	public Rigidbody mainBody;
	public DriverHead head;
	public LimbIK leftArmIK;
	public LimbIK rightArmIK;

	[NonSerialized]
	public Rigidbody[] limbs;

	[Header("Ejection")]
	public float ejectUpSpeed = 6f;
	public float ejectForwardScale = 1.1f;
	public float restSpeed = 0.5f;
	public float restTime = 1f;

	[Header("Big head")]
	public float bigHeadScale = 2.5f;
	public float bigHeadGrowRate = 2f;

	[NonSerialized]
	public bool isGhost;
	[NonSerialized]
	public bool ejected;
	[NonSerialized]
	public bool rested;
	[NonSerialized]
	public bool starsCreated;
	[NonSerialized]
	public bool bBigHead;
	[NonSerialized]
	public int previewCostumeIndex = -1;

	Material _silhouette;
	// A material that covers the whole driver (the shops' secret silhouette).
	public Material silhouette
	{
		get { return _silhouette; }
		set
		{
			_silhouette = value;
			if (value != null)
			{
				foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
				{
					r.sharedMaterial = value;
				}
			}
		}
	}

	Animator animator;
	DriverHeadLook headLook;
	GameObject stars;
	Vector3 headRestScale = Vector3.one;
	float headTargetScale = 1f;
	float slowSince = -1f;
	bool costumeLoaded;

	void Awake()
	{
		animator = GetComponent<Animator>();
		if (pelvis == null)
		{
			pelvis = transform.Find("Pelvis").GetComponent<Rigidbody>();
		}
		if (mainBody == null)
		{
			// Without a separate body, the pelvis is the main body.
			mainBody = pelvis;
		}
		if (head == null)
		{
			head = GetComponentInChildren<DriverHead>(true);
		}
		headLook = GetComponentInChildren<DriverHeadLook>(true);
		// The reference for big-head scaling; Update measures the head against it.
		headRestScale = head.transform.localScale;

		Transform starsXForm = head.transform.Find("Stars");
		if (starsXForm != null)
		{
			stars = starsXForm.gameObject;
			stars.SetActive(false);
		}

		// The pelvis is left out of limbs because every ragdoll step sets it on its own.
		limbs = Array.FindAll(pelvis.GetComponentsInChildren<Rigidbody>(true), body => body != pelvis);
		// The driver starts seated: kinematic and without gravity.
		SetRagdoll(false);
	}

	void Start()
	{
		// LoadCostume may already have run before Start, called by a shop or a vehicle.
		if (!costumeLoaded)
		{
			LoadCostume();
		}
	}

	// Dresses the driver in the costume shown in a shop, else the one chosen for this driver.
	public void LoadCostume()
	{
		costumeLoaded = true;

		// A negative driver index falls back to driver 0.
		int driverIndex = myVehicle != null ? Mathf.Max(0, myVehicle.GetDriverIndex()) : 0;
		int costumeIndex = previewCostumeIndex >= 0 ? previewCostumeIndex : GameData.GetCostume(driverIndex);
		CostumeItemInfo info = CostumeInfoSet.instance.GetCostume(costumeIndex);
		if (info == null)
		{
			return;
		}

		Costume costume = GetComponent<Costume>();
		if (costume == null)
		{
			costume = gameObject.AddComponent<Costume>();
		}
		costume.SetCostume(costumeIndex);

		if (silhouette != null)
		{
			// Assigning it again spreads the silhouette onto the renderers the costume has just
			// added.
			silhouette = silhouette;
		}

		// The player's costume brings its object trail to the run.
		if (!isGhost && previewCostumeIndex < 0 && info.objectTrail != ObjectTrail.Trail.None && ObjectTrail.instance != null
			&& GameManager.instance != null && myVehicle == GameManager.instance.playerVehicle)
		{
			ObjectTrail.instance.Init(info.objectTrail);
		}
	}

	public void ChangeExpression(DriverHead.Expression expression)
	{
		head.ChangeExpression(expression);
	}

	// Grows the head; animate lets it swell over time, else it is big at once.
	public void BigHeadMode(bool animate)
	{
		bBigHead = true;
		headTargetScale = bigHeadScale;
		if (!animate)
		{
			head.transform.localScale = headRestScale * bigHeadScale;
		}
	}

	// The crash effect named (a CrashEffect.Effect) goes with the driver; now sets it off at once
	// (the driver touched it after the crash).
	public void AddCrashEffect(string effectName, bool now)
	{
		CrashEffect.Effect effect;
		if (!Enum.TryParse(effectName, out effect))
		{
			Debug.LogWarning("Unknown crash effect: " + effectName);
			return;
		}

		// Replaces any effect still pending, including the costume's ability.
		GameManager.instance.currentCrashEffect = effect;
		if (now)
		{
			ActivateCrashEffect();
		}
	}

	void ActivateCrashEffect()
	{
		if (isGhost || GameManager.instance == null)
		{
			return;
		}

		CrashEffect.Effect effect = GameManager.instance.currentCrashEffect;
		if (effect == CrashEffect.Effect.None)
		{
			return;
		}
		// Cleared before it spawns, so each effect goes off only once.
		GameManager.instance.currentCrashEffect = CrashEffect.Effect.None;

		// The prefab is looked up by the effect's enum name.
		GameObject prefab = Resources.Load<GameObject>(Global.ResourceRoot + "/CrashEffects/" + effect);
		if (prefab == null)
		{
			Debug.LogWarning("No crash effect prefab for " + effect);
			return;
		}
		Instantiate(prefab, pelvis.position, Quaternion.identity);
	}

	public void Eject()
	{
		Eject(true);
	}

	// Throws the driver out of the vehicle: with force, the way a hard stop would (forward and up);
	// without, the ragdoll just keeps the vehicle's motion (a roll, a ghost, traffic).
	public void Eject(bool force)
	{
		// Only the first ejection acts.
		if (ejected)
		{
			return;
		}
		ejected = true;
		slowSince = -1f;

		Vector3 velocity = Vector3.zero;
		if (myVehicle != null && myVehicle.rBody != null)
		{
			// Takes the larger of the last recorded and the current velocity, so a crash that has
			// already slowed the body still throws hard.
			velocity = myVehicle.lastVelocity.sqrMagnitude > myVehicle.rBody.velocity.sqrMagnitude ? myVehicle.lastVelocity : myVehicle.rBody.velocity;
		}
		if (force)
		{
			// With the defaults, 20 forward becomes 22 forward plus 6 up.
			velocity = velocity * ejectForwardScale + Vector3.up * ejectUpSpeed;
		}

		// The driver is unparented keeping its world pose, so it no longer follows the vehicle.
		transform.SetParent(null, true);
		if (animator != null)
		{
			animator.enabled = false;
		}
		if (leftArmIK != null)
		{
			leftArmIK.enabled = false;
		}
		if (rightArmIK != null)
		{
			rightArmIK.enabled = false;
		}
		if (headLook != null)
		{
			headLook.enabled = false;
		}

		// The ragdoll is switched on before the velocities are set, since kinematic bodies ignore
		// velocity.
		SetRagdoll(true);
		pelvis.velocity = velocity;
		foreach (Rigidbody limb in limbs)
		{
			limb.velocity = velocity;
		}

		ChangeExpression(DriverHead.Expression.Shock);
		ActivateCrashEffect();
	}

	// The driver's part of the run is over: the ragdoll stops where it is.
	public void EndGame()
	{
		if (!ejected)
		{
			ejected = true;
			transform.SetParent(null, true);
		}
		pelvis.velocity = Vector3.zero;
		foreach (Rigidbody limb in limbs)
		{
			limb.velocity = Vector3.zero;
		}
		// Made kinematic so the ragdoll stays where it stopped.
		SetRagdollKinematic(true);
		Rest();
	}

	void Update()
	{
		Vector3 scale = head.transform.localScale;
		// A zero rest scale would divide by zero, so it counts as normal size.
		float current = headRestScale.x != 0f ? scale.x / headRestScale.x : 1f;
		if (current != headTargetScale)
		{
			float next = Mathf.MoveTowards(current, headTargetScale, bigHeadGrowRate * Time.deltaTime);
			head.transform.localScale = headRestScale * next;
		}

		if (!ejected || rested)
		{
			return;
		}

		// Rest needs restTime seconds in a row below restSpeed; with the defaults, one second
		// under 0.5.
		if (pelvis.velocity.magnitude < restSpeed)
		{
			if (slowSince < 0f)
			{
				slowSince = Time.time;
			}
			else if (Time.time - slowSince >= restTime)
			{
				Rest();
			}
		}
		else
		{
			// Any faster frame starts the wait again.
			slowSince = -1f;
		}
	}

	void Rest()
	{
		if (rested)
		{
			return;
		}
		rested = true;

		ChangeExpression(DriverHead.Expression.Dizzy);
		if (stars != null)
		{
			stars.SetActive(true);
		}
		starsCreated = true;

		// A ghost shows the rest but raises no events, so replays cannot end the run or its
		// recording.
		if (isGhost)
		{
			return;
		}

		// The player's run is recorded as a ghost: its rest time goes into the recording, which then stops.
		if (onGhostRested != null)
		{
			onGhostRested();
		}
		if (onStopRecordingGhost != null)
		{
			onStopRecordingGhost();
		}
		if (onDriverRested != null)
		{
			onDriverRested();
		}
	}

	void SetRagdoll(bool on)
	{
		SetRagdollKinematic(!on);
		pelvis.useGravity = on;
		foreach (Rigidbody limb in limbs)
		{
			limb.useGravity = on;
		}
	}

	void SetRagdollKinematic(bool kinematic)
	{
		pelvis.isKinematic = kinematic;
		foreach (Rigidbody limb in limbs)
		{
			limb.isKinematic = kinematic;
		}
	}
}
