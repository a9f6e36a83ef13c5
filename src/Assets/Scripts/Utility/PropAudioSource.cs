/*
 * Fades the AudioSource to silence when mute is set, which the game-over screen does, and back to
 * its starting volume when mute is cleared. The fade uses unscaled time, so it still runs when the
 * time scale is zero. Each enable restores the start volume.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class PropAudioSource : MonoBehaviour
{
    const float MUTE_DURATION = 0.5f;

    AudioSource audioSource;
    float startVolume;
    public bool mute;
    bool _mute;
    bool isUpdating;

    void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        startVolume = audioSource.volume;
    }

    private void OnEnable()
    {
        if (audioSource != null)
        {
            audioSource.volume = startVolume;
            _mute = false;
            mute = false;
        }
        GameOverScreen.onDisplayed += onGameOver;
    }

    private void OnDisable()
    {
        GameOverScreen.onDisplayed -= onGameOver;
    }

    void onGameOver()
    {
        mute = true;
    }

    void Update()
    {
        // _mute holds the last state applied, and any change starts a fade.
        if (mute != _mute)
        {
            _mute = mute;
            isUpdating = true;
        }
        if (!isUpdating)
        {
            return;
        }

        float target = _mute ? 0f : startVolume;
        // The fade moves 2 volume units per second: a start volume of 1 fades in 0.5 s, and 0.5
        // fades in 0.25 s.
        audioSource.volume = Mathf.MoveTowards(audioSource.volume, target, Time.unscaledDeltaTime / MUTE_DURATION);
        isUpdating = (audioSource.volume != target);
    }
}
