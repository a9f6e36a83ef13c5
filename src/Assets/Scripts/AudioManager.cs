/*
 * Handles sound effects and music. Awake builds a table of effects indexed by enum value minus the
 * smallest configured value and reads the saved sound and music toggles. Start loads the theme's
 * ambience, music and outro clips. PlaySoundEffect looks up an effect, picks a clip and hands it
 * to AudioSourcePool. The flags musicEnabled, musicPlaying and outroPlayed link StartMusic,
 * StopMusic, ToggleMusic and PlayOutro, while Update ties music pitch to time scale and switches a
 * heartbeat object during slow or fast time in the main scene.
 */
using UnityEngine;
using System.Collections;

[System.Serializable]
public class SoundEffect
{
	public AudioManager.SoundType type;
	public AudioClip[] clips;
	public bool important = false;
	public float volume = 1.0f;
	public float pitch = 1.0f;
	public bool timeScalePitch = true;
	
	int lastIndex = 0;
	
	/// <summary>
	/// With several clips, a random pick that equals the last one moves one slot on and wraps, so
	/// no clip plays twice in a row; with 3 clips, last index 2 and a roll of 2, the pick becomes
	/// 0. An empty array returns null.
	/// </summary>
	public AudioClip GetRandomClip()
	{
		if(clips.Length == 1) return clips[0];
		else if(clips.Length > 1)
		{
			int r = Random.Range(0, clips.Length);
			if(r == lastIndex)
			{
				r++;
				if(r == clips.Length) r = 0;
			}
			lastIndex = r;
			return clips[lastIndex];
		}
		return null;
	}
}

public class AudioManager : MonoBehaviour
{
	public static AudioManager instance;
	
	/// <summary>
	/// UI sounds start at 1 and in-game sounds at 64, so the lookup table spans the gap between
	/// them when both kinds are configured.
	/// </summary>
	public enum SoundType : byte
	{
		// Starting at 1, 0 is invalid
		None = 0,	
		
		// UI
		UI_Button_Forward,
		UI_Button_Back,
		UI_Error,
		UI_Click,
		UI_Select,
		UI_WooshIn,
		UI_WooshOut,
		UI_ToggleOn,
		UI_ToggleOff,
		
		// In-Game
		Crash = 64,
		PlayerScream,
		PlayerHurt,
		SmallDustImpact,
		CoinPickup,
		DistantExplosion,
		TreeHit,
		ShieldPickup,
		PressPedal,
		ShortScream,
		GrassHit,
		ShieldPickupOff,
		TimePickupOn,
		TimePickupOff,
		WaterSplash,
		MissileLaunch,
		MissilePickup,
		PresentAwardSmall,
		PresentAwardMedium,
		PresentAwardLarge,
		LMG,
		ArmorHit
	};
	
	public SoundEffect[] soundEffects;
	int effectMin, effectMax;
	SoundEffect[] sortedEffects;
	
	[System.NonSerialized] public GameObject music;
	public GameObject ambience;
	public AudioClip outroClip;
	
	public bool mainScene = true;
	
	bool soundEnabled = true;
	bool outroPlayed = false;
	bool musicPlaying = false;
	public float outroDelay = 1.0f;
	
	[System.NonSerialized] public bool musicEnabled = true;
	public bool loadAmbient = true;

	AudioSource musicSource;
	AudioSource ambienceSource;
	GameObject heartBeatSource;
	float defaultVolume = 0.7f;
	bool dipped = false;

	void Awake()
	{
		instance = this;
		
		music = transform.Find("Music").gameObject;
		musicSource = music.GetComponent<AudioSource>();
	
		ambience = transform.Find("Ambience").gameObject;
		ambienceSource = ambience.GetComponent<AudioSource>();
		
		if(mainScene)
		{
			heartBeatSource = transform.Find("HeartBeat").gameObject;
		}
		
		// The table covers the smallest to the largest configured type; effects for types 1, 3 and
		// 64 give a table of 64 slots, most of them null.
		effectMin = int.MaxValue;
		effectMax = 0;
		int i;
		for(i = 0; i < soundEffects.Length; i++)
		{
			effectMin = Mathf.Min(effectMin, (int)soundEffects[i].type);
			effectMax = Mathf.Max(effectMax, (int)soundEffects[i].type);			
		}
		
		int enumSize = effectMax + 1 - effectMin;
		sortedEffects = new SoundEffect[enumSize];
		foreach(SoundEffect sE in soundEffects)
		{
			// If two effects share a type, the later one overwrites the earlier.
			sortedEffects[(int)sE.type - effectMin] = sE;
		}
		
		// Sound settings
		soundEnabled = PlayerPrefs.GetInt("sound_off", 0) == 0;
		AudioListener.volume = (soundEnabled) ? 1 : 0;
		
		// Music settings
		musicEnabled = PlayerPrefs.GetInt("Music", 1) == 1;
		music.gameObject.SetActive(musicEnabled);
	}
	
	void LoadMusic(int themeIndex)
	{
		BrakesThemeInfo validInfo = ThemeInfo.current as BrakesThemeInfo;
		// An override filename takes precedence over the theme's default Music clip.
		if (!string.IsNullOrEmpty(validInfo.overrideMusicFilename))
		{
			musicSource.clip = Resources.Load<AudioClip>(validInfo.overrideMusicFilename);
		}
		else
		{
			musicSource.clip = Resources.Load<AudioClip>(Global.ResourceRoot + "/Music");
		}
	}
	
	void LoadOutro(int themeIndex)
	{
		BrakesThemeInfo validInfo = ThemeInfo.current as BrakesThemeInfo;
		
		outroClip = null;
		if (!string.IsNullOrEmpty(validInfo.overrideOutroFilename))
		{
			outroClip = Resources.Load<AudioClip>(validInfo.overrideOutroFilename);
		}
		
		// This also falls back to the default outro when an override is set but fails to load.
		if (outroClip == null)
		{
			outroClip = Resources.Load<AudioClip>(Global.ResourceRoot + "/Music_Outro");
		}
	}

	void Start()
	{
		if (loadAmbient)
		{
			BrakesThemeInfo validInfo = ThemeInfo.current as BrakesThemeInfo;
			if (validInfo.ambienceSound != null)
			{
				ambienceSource.clip = Resources.Load<AudioClip>("Common/Sounds/" + validInfo.ambienceSound);
				ambienceSource.Play();
			}
		}
		
		LoadMusic(ThemeInfo.currentIndex);
		// This is a second fallback in case LoadMusic left no clip.
		if (!musicSource.clip) musicSource.clip = Resources.Load<AudioClip>(Global.ResourceRoot + "/Music");
		LoadOutro(ThemeInfo.currentIndex);
	}

	void OnDestroy()
	{
		if(instance == this) instance = null;
	}
	
	public void PlaySoundEffect(SoundType type, bool spatial3D = false, bool attach = false, Transform parentSource = null)
	{
		// Types outside the configured range are ignored, and in-range types with no effect hit a
		// null slot and are skipped.
		if((int)type < effectMin || (int)type > effectMax) return;
		
		SoundEffect sE = sortedEffects[(int)type - effectMin];
		if(sE != null)
		{
			AudioSourcePool.instance.Play(sE.GetRandomClip(), sE.volume, sE.pitch, spatial3D, attach, parentSource, sE.timeScalePitch, sE.important);
		}
	}
	
	public bool IsSoundEnabled()
	{
		return soundEnabled;
	}
	
	public bool IsMusicEnabled()
	{
		return musicEnabled;
	}
	
	/// <summary>
	/// Each call toggles the volume: the first halves it to 0.35, the next restores 0.7.
	/// </summary>
	public void DipMusic()
	{
		if(!dipped)
		{
			musicSource.volume = (defaultVolume / 2f);
			dipped = true;
		}
		else
		{
			musicSource.volume = defaultVolume;
			dipped = false;
		}
	}
	
	public bool ToggleMusic()
	{
		if(musicEnabled) // Turn off
		{
			// Disable music here
			music.SetActive(false);
			musicEnabled = false;
			PlayerPrefs.SetInt("Music", 0);
		}
		else
		{
			// Enable music here
			music.SetActive(true);
			musicEnabled = true;
			PlayerPrefs.DeleteKey("Music");
			
			// musicPlaying remembers that the game wanted music while it was disabled, so enabling
			// it again resumes playback.
			if(musicPlaying)
			{
				musicSource.Play();
			}
		}
		
		return musicEnabled;
	}
	
	public void EnableSound(bool enable)
	{
		// If nothing changed, it returns early, so PlayerPrefs is written only on a real change.
		if(soundEnabled == enable) return;
		if(enable)
		{
			PlayerPrefs.DeleteKey("sound_off");
		}
		else
		{
			PlayerPrefs.SetInt("sound_off", 1);
		}
		PlayerPrefs.Save();
		
		soundEnabled = enable;
		AudioListener.volume = (enable) ? 1 : 0;
	}
	
	public void StartMusic(float startTime = 0.0f)
	{
		musicPlaying = true;
		if(musicEnabled) 
		{
			musicSource.loop = true;
			musicSource.Play();
			// The start time is set after Play so playback can begin partway into the track.
			musicSource.time = startTime;
		}		
	}
	
	public void StopMusic()
	{
		musicPlaying = false;
		if(musicEnabled) 
		{
			musicSource.Stop();
		}
	}
	
	public void PlayOutro(bool delayed = true)
	{
		// The outro plays once, and never while slow-down is active; the delayed path sets
		// outroPlayed before waiting, so calls during the delay are ignored.
		if(outroPlayed || TimeScaleController.instance.slowDown) return;
		if(delayed)
		{
			StartCoroutine(DelayOutro());
		}
		else
		{
			outroPlayed = true;
			musicPlaying = false;
			
			musicSource.Stop();
			
			if(musicEnabled && !TimeScaleController.instance.slowDown) 
			{
				musicSource.loop = false;
				musicSource.clip = outroClip;
				musicSource.Play();
			}		
		}
	}
	
	public void SetClipArray(AudioClip[] clips, SoundType type)
	{
		// Only the first entry with a matching type gets the new clips.
		foreach(SoundEffect sE in sortedEffects)
		{
			if(sE == null) continue;
			if(sE.type == type)
			{
				sE.clips = clips;
				return;
			}
		}
	}
	
	IEnumerator DelayOutro()
	{
		outroPlayed = true;
		musicPlaying = false;
		musicSource.Stop();
		yield return new WaitForSeconds(outroDelay);
		
		if(musicEnabled && !TimeScaleController.instance.slowDown) 
		{
			musicSource.loop = false;
			musicSource.clip = outroClip;
			musicSource.Play();
		}		
	}
	
	void Update()
	{
		if(mainScene)
		{
			if(outroPlayed)
			{
				// After the outro starts, pitch stays at 1 so the outro is not time-scaled.
				musicSource.pitch = 1;
			}
			else if(TimeScaleController.instance != null)
			{
				musicSource.pitch = Time.timeScale;
				if(TimeScaleController.instance.slowTimeMode || 
					TimeScaleController.instance.slowDown || 
					TimeScaleController.instance.speedUp)
				{
					// The heartbeat starts only while the player's vehicle has not crashed and no
					// replay is playing.
					if(!heartBeatSource.activeInHierarchy && 
						!GameManager.instance.playerVehicle.crashed &&
						!BrakesReplayManager.PlayingReplay())
					{
						heartBeatSource.SetActive(true);
					}
				}
				else if(heartBeatSource.activeInHierarchy)
				{
					heartBeatSource.SetActive(false);
					musicSource.pitch = Time.timeScale;
				}
			}
		}
	}
}
