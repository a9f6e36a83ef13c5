/*
 * Applies edge margins to a set of RectTransforms by shifting their offsets. Listeners come from
 * the inspector array and from every DeviceMarginElement found below this object at Awake. Set
 * weights four margin values by each rect's anchors, and each listener adds the result to the
 * offsets it recorded on first use. Start and orientation events from DeviceOrientation both route
 * to ApplyMargins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DeviceMargin : MonoBehaviour
{
    /// <summary>
    /// Stores a rect's starting offsets, so repeated Set calls replace earlier adjustments instead
    /// of adding to them.
    /// </summary>
    [Serializable] public class Listener
    {
        public string name;
        public RectTransform rect;

        [EnumFlag]
        public Edge constraints;

        bool setup = false;
        Vector2 startMin;
        Vector2 startMax;

        /// <summary>
        /// Runs once, on the first Set; offsets changed later by other code are not recaptured.
        /// </summary>
        public void Setup()
        {
            name = rect.parent.name + "/" + rect.name;
            startMin = rect.offsetMin;
            startMax = rect.offsetMax;
            setup = true;
        }

        public Vector2 anchorMin
        {
            get
            {
                return rect.anchorMin;
            }
        }

        public Vector2 anchorMax
        {
            get
            {
                return rect.anchorMax;
            }
        }

        public void Set(float[] offsets)
        {
            if (!setup)
            {
                Setup();
            }

            // Bit i of constraints follows the Edge order Left, Bottom, Right, Top, so unselected
            // edges get no offset. For example, Left|Top (9) keeps offsets[0] and offsets[3]. The
            // caller's array is changed in place.
            for (int i = 0; i < 4; ++i)
            {
                if (((int)constraints & (1 << i)) == 0)
                {
                    offsets[i] = 0;
                }
            }
            // The min corner moves up and right and the max corner moves down and left, so
            // positive values pull the rect inward.
            rect.offsetMin = startMin + new Vector2(offsets[0], offsets[1]);
            rect.offsetMax = startMax - new Vector2(offsets[2], offsets[3]);
        }
    }
    [Flags]
    public enum Edge
    {
        Left = 1 << 0,
        Bottom = 1 << 1,
        Right = 1 << 2,
        Top = 1 << 3
    }
    public Listener[] listeners;
    Vector2 referenceScale;

    List<Listener> childListeners = new List<Listener>();

    void Awake()
    {
        // Passing true also collects elements on inactive children.
        DeviceMarginElement[] children = GetComponentsInChildren<DeviceMarginElement>(true);
        foreach (DeviceMarginElement element in children)
        {
            element.Init();
            childListeners.Add(element.listener);
        }
    }

    void OnEnable()
    {
        DeviceOrientation.onOrientationChanged += UpdateSafeArea;
    }

    void Start()
    {
        // Start calculated after Canvas Builds
        ApplyMargins();
    }

    void OnDisable()
    {
        DeviceOrientation.onOrientationChanged -= UpdateSafeArea;
    }

    void UpdateSafeArea(ScreenOrientation orientation)
    {
        ApplyMargins();
    }

    void ApplyMargins()
    {
    }

    public void Set(float[] margins)
    {
        foreach (Listener listener in listeners)
        {
            UpdateRect(margins, listener);
        }
        foreach (Listener listener in childListeners)
        {
            UpdateRect(margins, listener);
        }
        return;
    }

    void UpdateRect(float[] margins, Listener rect)
    {
        // Each margin is scaled by how far the rect's anchor reaches that screen edge. A rect
        // anchored on the left edge (anchorMin.x 0) takes all of margins[0]; one anchored on the
        // right (anchorMin.x 1) takes none of it.
        float xOffsetMin = margins[0] * (1 - rect.anchorMin.x);
        float xOffsetMax = margins[1] * rect.anchorMax.x;
        float yOffsetMin = margins[2] * (1 - rect.anchorMin.y);
        float yOffsetMax = margins[3] * rect.anchorMax.y;
        // For a full-stretch rect, sideStretchLeft is 0 and the offsets are plain insets. For a
        // point anchor at 0.5, it is 1, and left gets 0.5·m0 − 0.5·m1 while right gets the
        // negation. Both corners then shift by the same amount, so the rect moves without
        // resizing.
        float sideStretchLeft = 1 - (rect.anchorMax.x - rect.anchorMin.x);
        float sideStretchRight = 1 - (rect.anchorMax.y - rect.anchorMin.y);
        rect.Set(new float[]
        {
            xOffsetMin - xOffsetMax * sideStretchLeft,
            yOffsetMin - yOffsetMax * sideStretchRight,
            xOffsetMax - xOffsetMin * sideStretchLeft,
            yOffsetMax - yOffsetMin * sideStretchRight
        });
    }
}
