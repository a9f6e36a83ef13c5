/*
 * Dialog whose Show overload adds a timeout before delegating to the base Show; its popupDialog
 * must be a TimedPopupDialog, or the cast throws.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class TimedDynamicDialog: DynamicDialog
{
    public TimedDynamicDialog(Transform xForm) : base (xForm){}

    public void Show(string header, string message, Sprite image, bool sdf, Action<int> result, float timeout, params string[] options)
    {
        ((TimedPopupDialog)popupDialog).SetTimeout (timeout);

        Show(header, message, image, sdf, result, options);
    }
}
