/*
 * Popup that counts down from a set timeout and dismisses itself with result -1 when time runs
 * out; Confirm gives 1 and Dismiss gives 0.
 */
using UnityEngine;
using UnityEngine.UI;

// concrete class handles the countdown part of the popup dialog logic.
public class TimedPopupDialog : PopupDialog
{
    public Image timerImage;
    public Text  timerText;
    private float timer;
    private float timerMax;
    
    void Awake()
    {
        base.Awake();

        Transform root = this.transform;
        var button    = root.Find("Dialog/Options/Confirm").GetComponent<Button>();
        button.onClick.AddListener(() => DismissWithResult(1));
        
        button    = root.Find("Dialog/Options/Dismiss").GetComponent<Button>();
        button.onClick.AddListener(() => DismissWithResult(0));
        
    }
    /// <summary>
    /// Sets both the remaining time and the full length used for the fill ratio; 0 or less means no
    /// countdown.
    /// </summary>
    internal void SetTimeout(float timeout)
    {
        timer     =
        timerMax  = timeout;
    }

    void Update()
    {
        base.Update();

        if (timer > 0) {
            // Unscaled time keeps the countdown running even when game time is slowed or paused.
            timer -= Time.unscaledDeltaTime;
            if (timer <= 0) {
                DismissWithResult(-1);
            } else {
                if (timerImage != null) {
                    timerImage.fillAmount = timer / timerMax;
                }
                if (timerText != null) {
                    // Rounds the remaining time up for display, so 2.3 s shows "3" and 0.4 s shows
                    // "1".
                    timerText.text = ((int) (timer + 1)).ToString();
                }
            }
        }
    }
}
