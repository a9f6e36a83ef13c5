/*
 * Watches its RectTransform's size and raises a static event when its shape switches. A
 * wider-than-tall rect is reported as LandscapeLeft, and anything else as Portrait.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.EventSystems;

public class DeviceOrientation : UIBehaviour
{
    public static event Action<ScreenOrientation> onOrientationChanged;

    static ScreenOrientation lastOrientation;
    RectTransform rectTransform;

    protected override void Start()
    {
        base.Start();
        // Forces a first check, since the dimensions may never change after startup.
        OnRectTransformDimensionsChange();
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        // With no subscribers nothing is checked, so lastOrientation stays unchanged until
        // something listens.
        if (onOrientationChanged == null)
        {
            return;
        }

        if (rectTransform == null)
        {
            rectTransform = transform as RectTransform;
        }
        ScreenOrientation orientation = rectTransform.rect.size.x > rectTransform.rect.size.y ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
        // lastOrientation is static, so every instance compares against the same stored value.
        if (orientation != lastOrientation)
        {
            onOrientationChanged(orientation);
        }
        lastOrientation = orientation;
    }

    public static ScreenOrientation GetCurrentOrientation()
    {
        return lastOrientation;
    }
}
