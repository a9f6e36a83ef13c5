/*
 * While enabled, subscribes SetState to the selected cutscene event; None subscribes to nothing.
 * When the event fires, the object is switched to isActive. Switching it off runs OnDisable, so it
 * stops listening until it is enabled again.
 */
using UnityEngine;

public class SetStateOnCutsceneEvent : MonoBehaviour
{
    public enum CutsceneEvent { None, Started, CameraChanged, Ended }

    public CutsceneEvent theEvent;
    public bool isActive = false;

    void OnEnable()
    {
        switch (theEvent)
        {
            case CutsceneEvent.Started:
                Cutscene.onCutSceneStarted += SetState;
                break;
            case CutsceneEvent.CameraChanged:
                Cutscene.onCameraChanged += SetState;
                break;
            case CutsceneEvent.Ended:
                Cutscene.onCutSceneEnded += SetState;
                break;
        }
    }

    void OnDisable()
    {
        switch (theEvent)
        {
            case CutsceneEvent.Started:
                Cutscene.onCutSceneStarted -= SetState;
                break;
            case CutsceneEvent.CameraChanged:
                Cutscene.onCameraChanged -= SetState;
                break;
            case CutsceneEvent.Ended:
                Cutscene.onCutSceneEnded -= SetState;
                break;
        }
    }

    void SetState()
    {
        gameObject.SetActive(isActive);
    }
}
