/*
 * Marks its own RectTransform as a margin listener; a parent DeviceMargin fills it in through Init
 * during Awake.
 */
using UnityEngine;

public class DeviceMarginElement : MonoBehaviour
{
    public DeviceMargin.Listener listener = new DeviceMargin.Listener();

    public void Init()
    {
        listener.rect = transform as RectTransform;
        listener.name = name;
    }
}
