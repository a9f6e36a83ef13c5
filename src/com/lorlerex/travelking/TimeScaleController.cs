/*
 * Drives Time.timeScale from pause and screenshot events, the held slow and fast buttons, and
 * timed slow-motion effects such as the hourglass. SetTimescale starts a timed effect, which
 * InAndOutScale runs in unscaled time: ease down, hold, ease back to 1. Update runs the timed
 * effect first, then applies manual button ramps on top. When nothing holds the scale, Update
 * restores 1. Handlers are added in OnEnable and removed in OnDisable.
 */
using UnityEngine;

public class TimeScaleController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the last instance to wake replaces it.
    /// </summary>
    public static TimeScaleController instance;
    [System.NonSerialized]
    public bool timescaling;
    [System.NonSerialized]
    public float fullDuration;
    [System.NonSerialized]
    public float timeCurrent;
    private float lerp;
    private bool starting;
    private bool on;
    private bool ending;
    private bool paused;
    private bool screenshotMode;
    /// <summary>
    /// Marks the hourglass effect. It uses slowTimeModeScale, isn't cancelled by the slow button,
    /// and is cleared on crash, cliffing or effect end.
    /// </summary>
    public  bool slowTimeMode;
    [System.NonSerialized]
    public bool slowDown;
    public bool speedUp;
    public float minScale = 0.25f;
    public float maxScale = 2f;
    public  float manualDuration = 0.5f;
    public  float slowTimeModeScale = 0.5f;
   
    /// <summary>
    /// Defaults until SetTimescale replaces them.
    /// </summary>
    private float effectDuration = 1.5f;
    private float changeDuration = 0.25f;

    private void Awake()
    {
        instance = this;
    }
    void OnEnable()
    {
        GameManager.onPaused += Pause;
        GameManager.onUnPaused += UnPause;
        GameManager.onScreenShotToggled += SetScreenShotState;
        TimeControlButton.onSlowButtonDown += SlowButtonDown;
        TimeControlButton.onSlowButtonUp += SlowButtonUp;
        TimeControlButton.onFastButtonDown += FastButtonDown;
        TimeControlButton.onFastButtonUp += FastButtonUp;
        Vehicle.onVehicleCliffed += CheckState;
        Vehicle.onVehicleCrashed += CheckState;
        VehicleAbilityManager.onPickupStatusChanged += HourglassToggle;
    }


    void OnDisable()
    {
        GameManager.onPaused -= Pause;
        GameManager.onUnPaused -= UnPause;
        GameManager.onScreenShotToggled -= SetScreenShotState;
        TimeControlButton.onSlowButtonDown -= SlowButtonDown;
        TimeControlButton.onSlowButtonUp -= SlowButtonUp;
        TimeControlButton.onFastButtonDown -= FastButtonDown;
        TimeControlButton.onFastButtonUp -= FastButtonUp;
        Vehicle.onVehicleCliffed -= CheckState;
        Vehicle.onVehicleCrashed -= CheckState;
        VehicleAbilityManager.onPickupStatusChanged -= HourglassToggle;
    }

    void CheckState()
    {
        slowTimeMode = false;
    }
    
    private void SetScreenShotState()
    {
        screenshotMode = !screenshotMode;
        // screenshotMode toggles locally, but pausing follows GameManager's own flag.
        if (GameManager.instance.screenshotMode)
            Pause();
        else
            UnPause();
    }
    void HourglassToggle(Vehicle.Ability type, bool isOn)
    {
        if (type != Vehicle.Ability.Hourglass)
            return;
        if (isOn && !GameManager.instance.playerVehicle.crashed)
        {
            slowTimeMode = true;
            // One-second ramps. slowTimeMode is set first, so the ability duration covers both
            // ramps.
            SetTimescale(1f, GameManager.instance.playerVehicle.abilityManager.GetAbilityDuration(Vehicle.Ability.Hourglass)) ;
        }
    }

    public bool isPaused()
    {
        return paused;
    }


    public void Pause()
    {
        paused = true;
        Time.timeScale = 0f;
    }

    public void UnPause()
    {
        paused = false;

        // The hourglass effect resumes. Otherwise the scale returns to 1 unless a timed effect is
        // still active.
        if (slowTimeMode)
            timescaling = true;
        else if(!timescaling)
            Time.timeScale = 1;

    }

    public void SlowButtonDown()
    {
        slowDown = true;
        // Holding slow cancels a timed effect, except the hourglass one.
        if (!slowTimeMode)
        {
            timescaling = false;
            on = false;
            ending = false;
            starting = false;
            timeCurrent = 0f;
            lerp = 0f;
        }
    }

    public void SlowButtonUp()
    {
        slowDown = false;
    }

    public void FastButtonDown()
    {
        speedUp = true;
        // Fast always stops the timed effect.
        timescaling = false;
        on = false;
        ending = false;
        starting = false;
        timeCurrent = 0f;
        lerp = 0f;
    }

    public void FastButtonUp()
    {
        speedUp = false;
    }

    /// <summary>
    /// Phases run idle, starting, on, ending. The first call only resets timers. Starting eases
    /// from 1 to the target over changeDuration, as lerp reaches 1 after one changeDuration. On
    /// holds until changeDuration plus effectDuration. Ending eases back to 1 until fullDuration,
    /// then clears the effect.
    /// </summary>
    private void InAndOutScale()
    {
        if (ending)
        {
            if (timeCurrent < fullDuration)
            {
                lerp += Time.unscaledDeltaTime/changeDuration;
                if (slowTimeMode)
                {

                    Time.timeScale = Mathf.Lerp(slowTimeModeScale, 1f, lerp);
                }
                else
                {
                    Time.timeScale = Mathf.Lerp(minScale, 1f, lerp);
                }
               
            }
            else
            {
                ending = false;
                lerp = 0f;
                Time.timeScale = 1f;
                timescaling = false;
                slowTimeMode = false;

            }
        }
        else if (!starting && !on)
        {
            timeCurrent = 0f;
            lerp = 0f;
            starting = true;
        }
        else if (starting && !on)
        {
            if (timeCurrent < changeDuration)
            {
                lerp += Time.unscaledDeltaTime/changeDuration;
                if (slowTimeMode)
                {
                    Time.timeScale =  Mathf.Lerp(1f, slowTimeModeScale, lerp);
                }
                else
                {
                    Time.timeScale = Mathf.Lerp(1f, minScale, lerp);
                }
            }
            else
            {
                starting = false;
                on = true;
                lerp = 0f;

            }
        }
        else if (on && !ending)
        {
            if (slowTimeMode)
            {
                Time.timeScale = slowTimeModeScale;
            }
            else
            {
                Time.timeScale = minScale;
            }
            if (timeCurrent >= (changeDuration + effectDuration))
            {
                on = false;
                ending = true;
            }
        }
        // Unscaled time keeps the durations in real seconds even while the game is slowed.
        timeCurrent += Time.unscaledDeltaTime;
    }

    /// <summary>
    /// Normally the ramps add to the total: change 0.25 and total 1.5 give fullDuration 2. In
    /// slowTimeMode the total includes both ramps: change 1 and total 10 leave 8 seconds at full
    /// slow-down.
    /// </summary>
    public void SetTimescale(float _changeDuration, float _totalDuration)
    {
        changeDuration = _changeDuration;
        effectDuration = _totalDuration;
        if (!slowTimeMode)
        {
            fullDuration = effectDuration + (2f * changeDuration);
        }
        else
        {
            effectDuration = _totalDuration - (2f * changeDuration);
            fullDuration = _totalDuration;
        }
        timeCurrent = 0f;
        lerp = 0f;
        starting = false;
        on = false;
        ending = false;
        timescaling = true;
    }

    private void Update()
    {
        // In screenshot mode, holding slow raises the scale toward minScale so time creeps
        // forward; otherwise time stays frozen.
        if (screenshotMode)
        {
            if (slowDown)
            {
                if(Time.timeScale < minScale)
                    Time.timeScale += Time.unscaledDeltaTime/manualDuration;
                timeCurrent += Time.unscaledDeltaTime;

            }
            else
                Time.timeScale = 0f;
            return;
        }

        if (paused) return;

        if (timescaling && !screenshotMode)
        {
            InAndOutScale();
        }
        // Manual ramps move the scale by 1/manualDuration per real second. With 0.5, the scale
        // falls from 1 to 0.25 in about 0.375 seconds.
        if (slowDown)
        {
            if (Time.timeScale > minScale)
            {
                Time.timeScale -= (Time.unscaledDeltaTime/manualDuration);
            }
        }
        else if (speedUp)
        {
            if (Time.timeScale < maxScale)
            {
                Time.timeScale += (Time.unscaledDeltaTime/manualDuration);
            }
        }
        else
        {
            // With no input and no timed effect, the scale snaps back to 1.
            if (!timescaling)
            {
                if (Time.timeScale != 1)
                {
                    Time.timeScale = 1;
                }
            }
        }
    }

    /// <summary>
    /// Resumes a timed effect with the durations already stored, without resetting its phase.
    /// </summary>
    public void TimeScale()
    {
        timescaling = true;
    }
}
