/*
 * Shows the credits screen and localizes its heading text once at Start. Back, by button or
 * gamepad, plays the back sound and returns to Settings.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreditsScreen : MonoBehaviour
{
    private Button backButton;
    public Text targetText;

    private void Awake()
    {
        backButton = base.transform.Find("Back").GetComponent<Button>();
        backButton.onClick.AddListener(delegate ()
        {
            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
            HUDManager.instance.GoToScreen(HUDManager.Screen.Settings);
        });
        // Found by path, which replaces any value set on targetText beforehand.
        targetText = base.transform.Find("Text (1)/BrakesCredits").GetComponent<Text>();
    }

    private void Start()
    {
        // Runs in Start, after Awake has found targetText.
        LocalizeCredits();
    }

    private void OnEnable()
    {
        Gamepad.SetFirstButtonForNavigation(backButton);
    }

    private void Update()
    {
        if (Gamepad.GetButtonDown(Gamepad.Button.BACK))
        {
            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Button_Back);
            HUDManager.instance.GoToScreen(HUDManager.Screen.Settings);
        }
    }

    private void LocalizeCredits()
    {
        // Replace hits every occurrence, so order matters. "Lead 3D Artist" is swapped before "3D
        // Art"; in the reverse order, "3D Art" inside it would be translated first and the longer
        // heading would no longer match.
        string text = targetText.text;
        text = text.Replace("Created By", Translation.Get("credits.createdby"));
        text = text.Replace("Producers", Translation.Get("credits.producers"));
        text = text.Replace("Lead Designer", Translation.Get("credits.leaddesigner"));
        text = text.Replace("Lead Programmer", Translation.Get("credits.leadprogrammer"));
        text = text.Replace("Lead 3D Artist", Translation.Get("credits.leadartist"));
        text = text.Replace("Programming", Translation.Get("credits.programming"));
        text = text.Replace("3D Art", Translation.Get("credits.3dart"));
        text = text.Replace("Marketing & Social Media", Translation.Get("credits.marketing"));
        text = text.Replace("Animation", Translation.Get("credits.animation"));
        text = text.Replace("Audio", Translation.Get("credits.audio"));
        text = text.Replace("2D Art & Concept", Translation.Get("credits.concept"));
        text = text.Replace("Music", Translation.Get("settings.music"));
        targetText.text = text;
    }
}
