/*
 * Keeps an AudioSource's pitch proportional to Time.timeScale, relative to its pitch at Awake, so
 * pausing gives pitch 0.
 */
using UnityEngine;

public class TimeScalePitch:MonoBehaviour
{
    private AudioSource source;
    private float startPitch = 1;
    
    void Awake()
    {
        source = GetComponent<AudioSource>();
        startPitch = source.pitch;
    }

    private void Update()
    {
        source.pitch = startPitch * Time.timeScale;
    }
}
