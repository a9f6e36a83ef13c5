/*
 * Wraps a status panel: it caches the root and its first Text, including inactive ones; Show
 * activates the panel and sets the text.
 */
using UnityEngine;
using UnityEngine.UI;

public class PurchaseStatus
{
    GameObject obj;
    Text label;

    public PurchaseStatus(Transform root)
    {
        label = root.GetComponentInChildren<Text>(true);
        obj = root.gameObject;
    }

    public void Show(string message)
    {
        SetActive(true);

        label.text = message;
    }

    public void SetActive(bool on)
    {
        obj.SetActive(on);
    }
}
