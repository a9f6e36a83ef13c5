/*
 * Runs the three-second countdown shown after a revive: it pauses time on Start, counts down in
 * unscaled time, and then returns to the Game screen, unpauses and raises onCompleted.
 */
using UnityEngine;
using UnityEngine.UI;

public class ReviveStartScreen : MonoBehaviour
{
    public Text text;
    float timeRemaining;
    int lastTimeSet;

    public static event System.Action onCompleted;

    void Start()
    {
        TimeScaleController.instance.Pause();

        timeRemaining = 3f;
        lastTimeSet = 3;
    }

    void Update()
    {
        // Frames with a long unscaled delta are skipped so a hitch does not eat the countdown.
        if (Time.unscaledDeltaTime > 0.5f)
            return;

        if (((int)timeRemaining) != lastTimeSet)
        {
            lastTimeSet = (int)timeRemaining;

            // Shows the whole seconds plus one, e.g. 2.4 remaining shows "3"; it first changes
            // once the time drops below 3.
            text.text = (lastTimeSet + 1).ToString();

            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        }


        timeRemaining -= Time.unscaledDeltaTime;




        if (timeRemaining <= 0)
        {
            HUDManager.instance.GoToScreen(HUDManager.Screen.Game);

            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.PressPedal);

            TimeScaleController.instance.UnPause();

            if(onCompleted != null)
                onCompleted();
        }
    }
}
