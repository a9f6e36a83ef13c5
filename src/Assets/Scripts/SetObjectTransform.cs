/*
 * Copies this object's chosen position, rotation and scale onto otherObject every LateUpdate, in
 * the editor as well. Whether the object is a UI element is decided once in Awake from the
 * presence of a RectTransform. Cached references are fetched again whenever either has been
 * destroyed.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SetObjectTransform : MonoBehaviour
{
    private Transform otherXForm;
    private Transform thisXForm;

    private RectTransform otherRect;
    private RectTransform thisRect;
    private bool isCanvasElement;

    public GameObject otherObject;
    public bool setPosition = false;
    public bool setRotation = false;
    public bool setScale = false;

    private void Awake()
    {
        isCanvasElement = GetComponent<RectTransform>() != null;
    }

    private void LateUpdate()
    {
        if (isCanvasElement)
          SetCanvasElement();
        else
          SetTransform();
    }

    private void SetTransform()
    {
        if (!thisXForm || !otherXForm)
        {
            thisXForm = transform;
            otherXForm = otherObject.transform;
        }

        if (setPosition)
            otherXForm.position = thisXForm.position;

        if (setScale)
            otherXForm.localScale = thisXForm.localScale;

        if (setRotation)
            otherXForm.rotation = thisXForm.rotation;
    }

    private void SetCanvasElement()
    {
        if (!thisRect || !otherRect)
        {
            thisRect = GetComponent<RectTransform>();
            otherRect = otherObject.GetComponent<RectTransform>();
        }

        // Position alone copies the world position. Together with scale, it copies anchors,
        // anchored position and size instead, so the other rect matches this one's layout.
        if (setPosition)
        {
            if (!setScale) {
                otherRect.transform.position = thisRect.transform.position;
            } else {
                otherRect.anchorMax = thisRect.anchorMax;
                otherRect.anchorMin = thisRect.anchorMin;
                otherRect.anchoredPosition = thisRect.anchoredPosition;
                otherRect.sizeDelta = thisRect.sizeDelta;
            }
        }

        if (setScale)
            otherRect.transform.localScale = thisRect.transform.localScale;

        if (setRotation) 
            ((Transform) otherRect).eulerAngles = ((Transform) thisRect).eulerAngles;
    }
}
