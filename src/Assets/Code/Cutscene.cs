/*
 * Plays the intro as an ordered list of shots once GameManager raises onStartCutScene. A coroutine
 * shows each shot's set, switches the active camera transform and, for the shot's duration, fires
 * timed sounds, effects, a vehicle move, the music start and a driver expression. A released touch
 * or the gamepad action button skips to the end, but only after one full play has stored the
 * CutsceneSkippable key. Static events announce the start, the end and each camera change.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class CutsceneShotSoundFX
{
	public float timeToPlay;
	public AudioManager.SoundType sound;
	/// <summary>
	/// Cleared when its shot begins, so a replayed shot fires the cue again.
	/// </summary>
	[NonSerialized]
	public bool played;
	public bool spatial;
	public bool attach;
	public bool attachToPlayer;
	public Transform location;
}

[Serializable]
public class CutsceneShotParticleFX
{
	public float timeToPlay;
	public FXManager.FXType effect;
	[NonSerialized]
	public bool played;
	public bool alignWithXForm;
	public Transform xForm;
}

[Serializable]
public class CutsceneShot
{
	public float duration = 1;
	public GameObject set;
	public AudioSource engineSource;
	public bool attachedToDriverPosition;
	public bool attachedToDriverHead;
	public bool setExpression;
	public float expressionTime;
	public DriverHead.Expression expression;
	/// <summary>
	/// Empty means no animation. Otherwise it is a state played from the start on the driver's
	/// Animator when useDriverAnimator is set, or a trigger on the set's own Animator when it is
	/// not.
	/// </summary>
	public string driverAnimatorState = string.Empty;
	public bool useDriverAnimator;
	public bool startMusic;
	[NonSerialized]
	public bool musicPlayed;
	public float startMusicTime;
	public Transform cameraXForm;
	public bool moveVehicle;
	[NonSerialized]
	public bool vehicleMoved;
	public float startMoveTime;
	public Transform moveVehicleXForm;
	public float movedStartVelocity = 26;
	public CutsceneShotSoundFX[] sounds;
	public CutsceneShotParticleFX[] effects;
}

public class Cutscene : MonoBehaviour
{
	public static Cutscene instance = null;
	public CutsceneShot[] shots;
	public GameObject frontendCamera;
	public bool test;
	bool testing;
	public AudioClip engineSound;
	public AudioSource engineSource;
	[NonSerialized]
	public AudioSource music;
	Animator driverAnimator;
	Transform driverPosition;
	public static Transform activeCameraXForm;
	float timeIntroStarted;
	bool checkForSkip;
	float currentShotTime;
	Vehicle playerVehicle;
	[NonSerialized]
	public static bool rightHandDrive;
	private bool bSkipped = false;

	public static event System.Action onCutSceneStarted;
	public static event System.Action onCutSceneEnded;
	public static event System.Action onCameraChanged;

	void OnEnable()
	{
		instance = this;
		GameManager.onStartCutScene += StartCustScene;

		if (GameManager.instance != null)
		{
			this.engineSound = GameManager.instance.playerVehicle.runningClip;
			this.engineSource = GameManager.instance.playerVehicle.engineSoundSource;
			driverPosition = GameManager.instance.playerVehicle.transform.Find("Body/DriverPosition");
			// A seat on the positive local x side marks the vehicle as right-hand drive, which
			// CutsceneDriveSideSwitcher reads.
			rightHandDrive = driverPosition.localPosition.x > 0f;
		}
	}

	void Start()
	{
		bSkipped = false;
	}

	void OnDisable()
	{
		GameManager.onStartCutScene -= StartCustScene;
	}

	/// <summary>
	/// Records the start time that Skip checks and turns on skip handling in Update.
	/// </summary>
	void StartCustScene()
	{
		Fader.instance.FadeIn(0.25f, true);

		if (onCutSceneStarted != null)
			onCutSceneStarted();
		frontendCamera.SetActive(false);
		driverAnimator = GameManager.instance.playerVehicle.myDriver.GetComponent<Animator>();
		driverAnimator.enabled = true;
		playerVehicle = GameManager.instance.playerVehicle;
		StartCoroutine(ShotSequence());
		timeIntroStarted = Time.time;
		checkForSkip = true;
	}

	void EvaluateSounds(CutsceneShot shot)
	{
		for (int i = 0; i < shot.sounds.Length; i++)
		{
			// Each cue fires once, on the first frame whose accumulated shot time reaches
			// timeToPlay. attachToPlayer replaces the location with the driver's head.
			if (currentShotTime >= shot.sounds[i].timeToPlay && !shot.sounds[i].played)
			{
				if (shot.sounds[i].attachToPlayer)
				{
					shot.sounds[i].location = playerVehicle.myDriver.head.transform;
				}
				AudioManager.instance.PlaySoundEffect(shot.sounds[i].sound, shot.sounds[i].spatial, shot.sounds[i].attach, shot.sounds[i].location != null ? shot.sounds[i].location : null);
				shot.sounds[i].played = true;
			}
		}
	}

	void EvaluateEffects(CutsceneShot shot)
	{
		for (int i = 0; i < shot.effects.Length; i++)
		{
			if (currentShotTime >= shot.effects[i].timeToPlay && !shot.effects[i].played)
			{
				FXManager.instance.CreateFX(shot.effects[i].effect, shot.effects[i].xForm.position, shot.effects[i].alignWithXForm ? shot.effects[i].xForm.rotation : Quaternion.identity);
				shot.effects[i].played = true;
			}
		}
	}

	/// <summary>
	/// For each shot, the previous set is hidden before the next is prepared and shown, and the
	/// shot's once-only flags are reset before its timed loop starts. If both attach flags are set,
	/// the driver head wins because it is applied last.
	/// </summary>
	IEnumerator ShotSequence()
	{
		if (music != null)
		{
			music.time = 0;
		}

		for (int i = 0; i < shots.Length; i++)
		{
			if (i != 0)
				shots[i - 1].set.SetActive(false);

			if( shots[i].engineSource != null )
			{
				shots[i].engineSource.clip = engineSound;
				// Shot engine sources take the player vehicle's running clip, pitch and volume,
				// and they loop.
				shots[i].engineSource.pitch = engineSource.pitch;
				shots[i].engineSource.volume = GameManager.instance.playerVehicle.runningVolume;
				shots[i].engineSource.loop = true;
			}

			if (shots[i].driverAnimatorState != string.Empty)
			{
				if (shots[i].useDriverAnimator)
				{
					driverAnimator.Play(shots[i].driverAnimatorState, 0, 0f);
				}
				else
				{
					shots[i].set.GetComponent<Animator>().SetTrigger(shots[i].driverAnimatorState);
				}
			}
			
			if (shots[i].attachedToDriverPosition)
			{
				shots[i].set.transform.parent = driverPosition;
				shots[i].set.transform.localEulerAngles = Vector3.zero;
				shots[i].set.transform.localPosition = Vector3.zero;
			}
			if (shots[i].attachedToDriverHead)
			{
				shots[i].set.transform.parent = GameManager.instance.playerVehicle.myDriver.head.transform;
				shots[i].set.transform.localPosition = Vector3.zero;
			}


			shots[i].set.SetActive(true);
			activeCameraXForm = shots[i].cameraXForm;
			if (onCameraChanged != null)
				onCameraChanged();
			currentShotTime = 0;
			shots[i].vehicleMoved = shots[i].musicPlayed = false;
			foreach (CutsceneShotSoundFX sound in shots[i].sounds)
				sound.played = false;
			foreach (CutsceneShotParticleFX effect in shots[i].effects)
				effect.played = false;
			while (currentShotTime < shots[i].duration)
			{
				currentShotTime += Time.deltaTime;
				if (shots[i].sounds.Length > 0)
				{
					EvaluateSounds(shots[i]);
				}
				if (shots[i].effects.Length > 0)
				{
					EvaluateEffects(shots[i]);
				}

				// Runs once per shot: the vehicle is placed at the marker, leaves attract mode and
				// gets movedStartVelocity (26 by default) along its new forward.
				if (shots[i].moveVehicle && !shots[i].vehicleMoved && currentShotTime >= shots[i].startMoveTime)
				{
					playerVehicle.MoveVehicle(shots[i].moveVehicleXForm.position, shots[i].moveVehicleXForm.rotation);
					playerVehicle.attractMode = false;
					playerVehicle.rBody.velocity = playerVehicle.transform.forward * shots[i].movedStartVelocity;
					shots[i].vehicleMoved = true;
				}

				if (shots[i].startMusic && !shots[i].musicPlayed && currentShotTime >= shots[i].startMusicTime)
				{
					// Music resumes from the preloaded source's playback time and that source is
					// switched off. With no source, the music starts from 0.
					if (music != null)
					{
						AudioManager.instance.StartMusic(music.time);
						music.gameObject.SetActive(false);
					}
					else
					{
						AudioManager.instance.StartMusic(0);
					}
					shots[i].musicPlayed = true;
				}
				// This cue has no played flag, so ChangeExpression is called every frame from
				// expressionTime until the shot ends.
				if (shots[i].setExpression && currentShotTime >= shots[i].expressionTime)
				{
					GameManager.instance.playerVehicle.myDriver.ChangeExpression(shots[i].expression);
				}
				yield return 0;
			}
		}

		CutsceneOver();
	}

	/// <summary>
	/// Storing CutsceneSkippable here is what lets later runs be skipped. In test mode the end
	/// event is withheld and the frontend camera returns; otherwise non-bike drivers lose their
	/// animator and the driver shows the Shock expression.
	/// </summary>
	void CutsceneOver()
	{
		checkForSkip = false;
		if (onCutSceneEnded != null && !testing)
			onCutSceneEnded();
		PlayerPrefs.SetInt("CutsceneSkippable", 1);
		if (testing)
		{
			shots[shots.Length - 1].set.SetActive(false);
			frontendCamera.SetActive(true);
		}
		else
		{
			shots[shots.Length - 1].set.SetActive(false);
			if (!GameManager.instance.playerVehicle.isBike)
			{
				driverAnimator.enabled = false;
			}
			if (GameManager.instance != null)
				GameManager.instance.playerVehicle.myDriver.ChangeExpression(DriverHead.Expression.Shock);
		}
	}

	void Skip()
	{
		// Hides every set, stops the shot coroutine, then ends the cutscene and starts the music
		// from 0.
		if (PlayerPrefs.HasKey("CutsceneSkippable") && (Time.time - timeIntroStarted) > 0f)
		{
			for (int i = 0; i < shots.Length; i++)
			{
				shots[i].set.SetActive(false);
			}
			StopAllCoroutines();
			CutsceneOver();
			AudioManager.instance.StartMusic(0);
		}
	}

	void Update()
	{
		if (this.checkForSkip)
		{
			//Only run our skip if the player has pressed and released the skip.
			if (!this.bSkipped && Input.touches.Length > 0)
			{
				this.bSkipped = true;
			}
			else if (this.bSkipped && Input.touches.Length == 0)
			{
				this.Skip();
			}
			// The action button skips at once, without waiting for a release.
			if (Gamepad.GetButtonDown(Gamepad.Button.ACTION))
			{
				Skip();
			}
		}

		// Setting test replays the shots without the start event. testing then withholds
		// onCutSceneEnded and restores the frontend camera at the end.
		if (test)
		{
			testing = true;
			test = false;
			frontendCamera.SetActive(false);
			StartCoroutine(ShotSequence());
		}
	}






}

/// <summary>
/// When Cutscene has marked the vehicle as right-hand drive, copies the rh_xform child's local
/// position, rotation and scale onto the Camera child.
/// </summary>
public class CutsceneDriveSideSwitcher : MonoBehaviour
{
	void Start()
	{
		Transform rh_xform = transform.Find("rh_xform");
		Transform camera = transform.Find("Camera");

		if (Cutscene.rightHandDrive)
		{
			camera.localPosition = rh_xform.localPosition;
			camera.localRotation = rh_xform.localRotation;
			camera.localScale = rh_xform.localScale;
		}
	}
}
