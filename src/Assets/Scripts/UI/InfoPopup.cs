/*
 * Wraps a PopupDialog on the given root: Show sets the message text and opens the dialog, passing
 * the optional result callback through.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class InfoPopup
{
    public InfoPopup(Transform root)
    {
        popup = root.GetComponent<PopupDialog>();
        messageTxt = root.Find("Dialog/Message").GetComponent<Text>();
    }
    PopupDialog popup;
    Text messageTxt;

    public void Show(string message, Action<int> onResult = null)
    {
        messageTxt.text = message;
        popup.Show(onResult);
    }
}
