/*
 * Scales this object so a unit quad fills myCamera's orthographic view. The height is twice
 * orthographicSize, and the width is that times the screen aspect. It rescales on enable, on
 * orientation change, and in LateUpdate when the size has changed.
 */
using UnityEngine;

public class OrthoGraphicQuadScale : MonoBehaviour
{
    // The camera that we should project into.
    public Camera myCamera;

    float lastOrthosSize;

    void OnEnable()
    {
        UpdateScale();
        GameManager.onOrientationChanged += UpdateScale;
    }

    void OnDisable()
    {
        GameManager.onOrientationChanged -= UpdateScale;
    }

    void UpdateScale()
    {
        float width = Screen.width;
        float height = Screen.height;
        float ratio = width / height;

        // For size 5 at 1920x1080, the height is 10 and the width about 17.78.
        float orthSize = myCamera.orthographicSize * 2f;
        float scale = orthSize * ratio;
        
        transform.localScale = new Vector3(scale, orthSize, 1);
        
        // Recorded so LateUpdate rescales only when the camera size changes.
        lastOrthosSize = myCamera.orthographicSize;
    }

    private void LateUpdate()
    {
        if (lastOrthosSize != myCamera.orthographicSize)
        {
            UpdateScale();
        }
    }
}
