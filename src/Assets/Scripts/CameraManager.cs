using UnityEngine;

[System.Serializable]
public class CameraSettings
{
	public CameraManager.CameraState state;
	
	// Defaults
	public bool doTrack = true;    
    
    public float portraitDistance = 8.0f;
    public float landscapeDistance = 8.0f;
    
    public float portraitFOV = 90.0f;
    public float landscapeFOV = 70.0f;
    
    public float portraitHeight = 10.0f;
    public float landscapeHeight = 8.0f;
    
    public float heightDamping = 3.0f;
    public float rotationDamping = 3.0f;
    
    public float horizontalRate = .5f;
}

// The game camera: follows the player's vehicle down the road, the thrown driver after a crash, and
// watches from where it is when the vehicle goes over a cliff, each by its CameraSettings (distance,
// height and field of view for portrait and landscape, damping).
public class CameraManager : MonoBehaviour
{
	public enum CameraState
	{
		Driving,
		Crashed,
		Cliffed
	}

	public static CameraManager instance;

	/// <summary>
	/// The first entry for a state is used. A state with no entry leaves the camera where it is.
	/// </summary>
	public CameraSettings[] settings;

	[System.NonSerialized]
	public Camera activeCamera;
	[System.NonSerialized]
	public CameraState state = CameraState.Driving;

	Transform camXForm;
	float currentX;

	void Awake()
	{
		instance = this;
		activeCamera = GetComponentInChildren<Camera>();
		camXForm = activeCamera.transform;

		// Unset, the camera follows with CameraSettings' defaults and stays put over a cliff.
		if (settings == null || settings.Length == 0)
		{
			CameraSettings cliffed = new CameraSettings();
			cliffed.state = CameraState.Cliffed;
			cliffed.doTrack = false;
			CameraSettings crashed = new CameraSettings();
			crashed.state = CameraState.Crashed;
			settings = new CameraSettings[] { new CameraSettings(), crashed, cliffed };
		}
	}

	void OnEnable()
	{
		Vehicle.onVehicleCrashed += OnCrashed;
		Vehicle.onVehicleCliffed += OnCliffed;
		GameManager.onGameStarted += OnGameStarted;
	}

	void OnDisable()
	{
		Vehicle.onVehicleCrashed -= OnCrashed;
		Vehicle.onVehicleCliffed -= OnCliffed;
		GameManager.onGameStarted -= OnGameStarted;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	void OnGameStarted()
	{
		state = CameraState.Driving;
	}

	void OnCrashed()
	{
		state = CameraState.Crashed;
	}

	void OnCliffed()
	{
		state = CameraState.Cliffed;
	}

	CameraSettings GetSettings(CameraState forState)
	{
		if (settings != null)
		{
			foreach (CameraSettings s in settings)
			{
				if (s.state == forState)
				{
					return s;
				}
			}
		}
		return null;
	}

	Transform GetTarget()
	{
		if (GameManager.instance == null || GameManager.instance.playerVehicle == null)
		{
			return null;
		}

		Vehicle vehicle = GameManager.instance.playerVehicle;
		// Once crashed or cliffed with the driver ejected, the camera follows the driver's pelvis
		// instead of the vehicle.
		if (state != CameraState.Driving && vehicle.myDriver != null && vehicle.myDriver.ejected)
		{
			return vehicle.myDriver.pelvis.transform;
		}
		return vehicle.camTarget != null ? vehicle.camTarget : vehicle.rBody.transform;
	}

	void LateUpdate()
	{
		CameraSettings s = GetSettings(state);
		Transform target = GetTarget();
		if (s == null || !s.doTrack || target == null)
		{
			return;
		}

		// A square screen counts as landscape.
		bool portrait = Screen.height > Screen.width;
		float distance = portrait ? s.portraitDistance : s.landscapeDistance;
		float height = portrait ? s.portraitHeight : s.landscapeHeight;
		activeCamera.fieldOfView = portrait ? s.portraitFOV : s.landscapeFOV;

		float dt = Time.deltaTime;
		Vector3 targetPosition = target.position;

		// Height and the side-to-side follow lag behind the target; the distance behind it does not.
		float y = Mathf.Lerp(camXForm.position.y, targetPosition.y + height, s.heightDamping * dt);
		// horizontalRate scales the target's x: at 0.5, a target 4 to the side pulls the camera
		// toward 2. A damping of 3 at 60 fps closes 5% of the gap per frame.
		currentX = Mathf.Lerp(camXForm.position.x, targetPosition.x * s.horizontalRate, s.rotationDamping * dt);

		// The camera always sits distance behind the target along world z, whichever way the
		// vehicle faces.
		camXForm.position = new Vector3(currentX, y, targetPosition.z - distance);
		camXForm.rotation = Quaternion.LookRotation(targetPosition - camXForm.position);
	}
}
