/*
 * Extension helpers that map a RectTransform's area to screen space and a world point to
 * canvas-local coordinates.
 */
using UnityEngine;

public static class RectTransformExtension
{
    public static Rect GetScreenRect(this RectTransform rectTransform, Canvas canvas)
    {
        Vector3[] corners = new Vector3[4];
        Vector3[] screenCorners = new Vector3[2];

        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is
        // top-left and index 3 is bottom-right.
        rectTransform.GetWorldCorners(corners);
        
        if (canvas.renderMode == RenderMode.ScreenSpaceCamera || canvas.renderMode == RenderMode.WorldSpace)
        {
            screenCorners[0] = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[1]);
            screenCorners[1] = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[3]);
        }
        else
        {
            screenCorners[0] = RectTransformUtility.WorldToScreenPoint(null, corners[1]);
            screenCorners[1] = RectTransformUtility.WorldToScreenPoint(null, corners[3]);
        }
        

        // Flips y to a top-left origin, e.g. screen y 1000 on a 1080-pixel screen becomes 80,
        // which makes the returned size positive.
        screenCorners[0].y = Screen.height - screenCorners[0].y;
        screenCorners[1].y = Screen.height - screenCorners[1].y;

        return new Rect(screenCorners[0], screenCorners[1] - screenCorners[0]);
    }

    /// <summary>
    /// Converts a world position into a position on the given canvas.
    /// </summary>
    public static Vector3 WorldToCanvasPosition(RectTransform canvasRect, Camera camera, Vector3 position)
    {
        // Viewport 0..1 is scaled to canvas size, then shifted by the pivot, giving coordinates
        // relative to the pivot; e.g. viewport x 0.5 on a 1920-wide canvas with pivot 0.5 gives 0.
        Vector3 temp = camera.WorldToViewportPoint(position);
        temp.x *= canvasRect.sizeDelta.x;
        temp.y *= canvasRect.sizeDelta.y;
        temp.x -= canvasRect.sizeDelta.x * canvasRect.pivot.x;
        temp.y -= canvasRect.sizeDelta.y * canvasRect.pivot.y;
        temp.z = 0;

        return temp;
    }
}
