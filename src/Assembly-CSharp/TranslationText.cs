using UnityEngine;
using UnityEngine.UI;

// Run-time behaviour for updating Text attached to gameobject with a translation key.
[RequireComponent(typeof(Text))]
public class TranslationText : MonoBehaviour
{
    private Text targetText;

    /// <summary>
    ///     In the editor, you can specify a key to look up. At run-time this class
    ///     will seek any Text attached the game-object that this is attached to load in the
    ///     translated key. 
    ///     WARNING! TranslationText will NOT update Text if you change the "text" field in the text
    ///     editor. this class will hijack this field with the translated text at run-time.
    /// </summary>
    public string key;

    private void Awake()
    {
        targetText = gameObject.GetComponent<Text>();
    }

    /// <summary>
    /// Subscribed only while enabled, so patched tables refresh the label. Unsubscribing prevents
    /// calls on disabled objects.
    /// </summary>
    private void OnEnable()
    {
        Translation.onUpdateTranslationTable += UpdateText;
    }

    private void OnDisable()
    {
        Translation.onUpdateTranslationTable -= UpdateText;
    }

    private void Start()
    {
        // The first update waits for Start, after Awake has found the Text component.
        UpdateText();
    }

    private void UpdateText()
    {
        if (targetText == null) { return; }
        // An empty key leaves the editor text in place.
        if (string.IsNullOrEmpty(key)) { return; }
        targetText.text = Translation.Get(key);
    }
}
