using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public class AudioSourcePoolObject
{
	public bool important;
	public AudioSource source;
	public bool timeScale = true;
	public float volume = 1.0f;
	public float pitch = 1.0f;
}

/// <summary>
/// Play takes the slots strictly in turn and cuts off whatever non-important sound is on the next
/// one.
/// </summary>
public class AudioSourcePool : MonoBehaviour
{
	public AudioMixerGroup mixerGroup;
	public static AudioSourcePool instance;
	
	public int numSources = 16;
	public AudioSourcePoolObject[] sources;
	int nextIndex = 0;
	
	/// <summary>
	/// numSources must be at least 1, since Play wraps nextIndex with a modulo by it.
	/// </summary>
	void Awake()
	{
		sources = new AudioSourcePoolObject[numSources];
		
		// Now initialize all of the stuffs.
		for(int i = 0; i < numSources; i++)
		{
			// Add the holder object
			sources[i] = new AudioSourcePoolObject();
			
			// Add the source
			GameObject sourceGO = new GameObject();
			sourceGO.name = "Source_" + i;
			sourceGO.transform.parent = transform;
			sources[i].source = sourceGO.AddComponent<AudioSource>();
			sources[i].source.outputAudioMixerGroup = mixerGroup;
		}
		instance = this;
	}
	
	void Update()
	{
		// Time-scaled sources that are playing follow Time.timeScale every frame. Idle sources go
		// back to pitch 1.
		for(int i = 0; i < sources.Length; i++)
		{
			Reclaim(i);
			if(sources[i].timeScale && sources[i].source.isPlaying)
			{
				sources[i].source.pitch = sources[i].pitch * Time.timeScale;
			}
			else if(!sources[i].source.isPlaying)
			{
				sources[i].source.pitch = 1;
			}
		}
	}
	
	void OnDestroy()
	{
		if(instance == this) instance = null;
	}
	
	// A source attached to an object goes back to the pool when it is done, and one destroyed with that object is made again
	void Reclaim(int i)
	{
		if(sources[i].source == null)
		{
			sources[i].source = new GameObject("Source_" + i).AddComponent<AudioSource>();
			sources[i].source.outputAudioMixerGroup = mixerGroup;
		}
		if(!sources[i].source.isPlaying && sources[i].source.transform.parent != transform)
		{
			sources[i].source.transform.parent = transform;
		}
	}
	
	public void Play(AudioClip clip, float _volume, float _pitch, bool _spatial3D, 
		bool _attach, Transform _parentSource, bool _timeScale, bool _important)
	{
		Reclaim(nextIndex);
		// If the next source is currently playing something important, then return
		if(sources[nextIndex].source.isPlaying && sources[nextIndex].important) 
		{
			nextIndex = (nextIndex + 1) % numSources;
			return;
		}
		
		sources[nextIndex].important = _important;
		
		// Set 3D or 2D
		if(_spatial3D)
		{
			sources[nextIndex].source.spatialBlend = 1;
			
			sources[nextIndex].source.minDistance = 10f;
			sources[nextIndex].source.maxDistance = 50f;
			
			// Attach?
			if(_attach)
			{
				sources[nextIndex].source.transform.parent = _parentSource;				
				sources[nextIndex].source.transform.localPosition = Vector3.zero;
			}
			else
			{				
				// A non-attached 3D sound still needs _parentSource for its position.
				sources[nextIndex].source.transform.position = _parentSource.position;				
			}
		}
		else // 2D
		{
			sources[nextIndex].source.spatialBlend = 0;
			
			sources[nextIndex].source.minDistance = 15f;
			
			// With spatialBlend 0, position does not affect how it sounds.
			sources[nextIndex].source.transform.position = Vector3.zero;
		}
		
		// Assign the clip & volume/pitch
		sources[nextIndex].source.clip = clip;
		sources[nextIndex].source.volume = _volume;
		
		// Time ScalePitch
		sources[nextIndex].timeScale = _timeScale;
		sources[nextIndex].pitch = _pitch;
		if(sources[nextIndex].timeScale)
		{
			sources[nextIndex].source.pitch = _pitch * Time.timeScale;
		}
		else
		{
			sources[nextIndex].source.pitch = _pitch;
		}
		
		// Play the sfx
		sources[nextIndex].source.Play();
		
		// With 16 sources, index 15 wraps to 0.
		nextIndex = (nextIndex + 1) % numSources;
	}
}
