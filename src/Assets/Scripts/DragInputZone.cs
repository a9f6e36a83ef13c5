/*
 * Turns drags along one axis of a RectTransform into discrete step requests. Drag deltas add up in
 * value. After release, the last delta becomes a velocity that decays, and Update eases value back
 * toward zero. When value passes incrementSize, onDirectionIncrement decides whether to step
 * (wrap) or to stop at the edge (clamp). If tap navigation is on, a click is split by thirds into
 * onClick or onShiftClick.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class DragInputZone : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerClickHandler
{
    private int axis => (int)cycleAxis;
    /// <summary>
    /// rect is assigned in Awake, so these derived properties are only valid after Awake has run.
    /// </summary>
    private float posZero => rect.rect.min[axis];
    private float third => rect.rect.size[axis] / 3;

    public RectTransform.Axis cycleAxis;
    public float incrementSize;
    /// <summary>
    /// Returning false refuses the step, and value is then clamped at ±incrementSize. The default
    /// accepts every step.
    /// </summary>
    public Func<int, bool> onDirectionIncrement = (direction) => { return true; };

    [SerializeField] private float velocityDampTime;
    [SerializeField] private float incrementSettleTime;

    private float value, velocity;
    private float refVelocity, refSettle;

    public float progression
    {
        get
        {
            // Within the ±incrementSize range this spans -0.5 to 0.5.
            return value / incrementSize / 2;
        }
    }

    public Action onClick;
    public Action<int> onShiftClick;

    [SerializeField] private bool tapNavigation;
    [SerializeField] private bool reverseInput;

    private bool dragging;

    private RectTransform rect;

    private void Awake()
    {
        rect = transform as RectTransform;
    }

    private void Update()
    {
        if (!dragging)
        {
            velocity = Mathf.SmoothDamp(velocity, 0, ref refVelocity, velocityDampTime);
            // Velocity is added before settling, so a fast flick can carry value past
            // incrementSize and trigger steps after release.
            value = Mathf.SmoothDamp(value + velocity, 0, ref refSettle, incrementSettleTime);
        }

        if (Mathf.Abs(value) > incrementSize)
        {
            int dir = (int)Mathf.Sign(value);
            if (onDirectionIncrement(dir))
            {
                // The wrap is a full 2*incrementSize. With incrementSize 100, value 120 becomes
                // -80, so motion continues smoothly into the next step.
                value -= incrementSize * 2 * dir;
            }
            else
            {
                value = Mathf.Clamp(value, -incrementSize, incrementSize);
            }
        }
    }

    #region Drag Interface
    public void OnDrag(PointerEventData e)
    {
        // The drag delta is negated unless reverseInput is set.
        value += reverseInput ? e.delta[axis] : -e.delta[axis];
    }

    public void OnBeginDrag(PointerEventData e)
    {
        dragging = true;
    }

    public void OnEndDrag(PointerEventData e)
    {
        velocity = reverseInput ? e.delta[axis] : -e.delta[axis];
        dragging = false;
    }

    public void OnPointerClick(PointerEventData e)
    {
        if (!tapNavigation || dragging)
        {
            return;
        }
        // Example: width 300 with min -150 and a click at local 100 gives floor(250/100) - 1 = 1.
        // The middle third gives 0 and the low third gives -1.
        int margin = Mathf.FloorToInt((rect.InverseTransformPoint(e.position)[axis] - posZero) / third) - 1;

        if (margin == 0)
        {
            if (onClick != null)
            {
                onClick();
            }
        }
        else
        {
            if (onShiftClick != null)
            {
                onShiftClick(margin);
            }
        }
    }
    #endregion
}
