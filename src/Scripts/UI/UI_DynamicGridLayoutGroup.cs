/*
 * Every frame, edit mode included, resizes a GridLayoutGroup's cells so the grid fills its rect's
 * width, height or both. It counts the children that take part in layout and derives rows and
 * columns from the constraint count. It then solves the cell size from the container size, padding
 * and spacing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(GridLayoutGroup))]
public class DynamicGridLayoutGroup : MonoBehaviour
{
    RectTransform rectTransform;
    GridLayoutGroup grid;
    public bool forceExpandWidth;
    public bool forceExpandHeight;
    public bool equilateralize;

    void Awake()
    {
        grid = GetComponent<GridLayoutGroup>();
        rectTransform = transform as RectTransform;
    }

    void Update()
    {
        if (!forceExpandWidth && !forceExpandHeight)
        {
            return;
        }
        if (forceExpandWidth && forceExpandHeight)
        {
            // Square cells cannot hold when both axes stretch on their own, so the public field is
            // cleared and stays off.
            equilateralize = false;
        }
        Vector2 containerSize = rectTransform.rect.size;
        var padding = grid.padding;
        var spacing = grid.spacing;
        var constraint = grid.constraintCount;

        // Children whose LayoutElement ignores layout take no cell, so they are left out of the
        // count.
        int childCount = Array.FindAll(DraranorExtensions.GetChildren(transform, false), child =>
        {
            var layout = child.GetComponent<LayoutElement>();
            return layout == null || !layout.ignoreLayout;
        }).Length;

        // For example, 7 children with a constraint of 3 give ceil(7/3) = 3 lines; an empty grid
        // still counts as 1.
        int tallRows = Mathf.Max(1, Mathf.CeilToInt((float)childCount / constraint));
        // x holds the column count and y the row count.
        Vector2 rowsCols = (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount) ? new Vector2(constraint, tallRows) : new Vector2(tallRows, constraint);
        Vector2 startSize = grid.cellSize;
        if (forceExpandWidth)
        {
            // n cells plus n−1 gaps fill the space inside the padding, so size = (width − padding
            // + spacing)/n − spacing. For example, width 500, padding 20, spacing 10 and 3 columns
            // give 490/3 − 10 ≈ 153.3.
            startSize.x = (containerSize.x - padding.horizontal + spacing.x) / rowsCols.x - spacing.x;
            if (equilateralize)
            {
                startSize.y = startSize.x;
            }
        }
        if (forceExpandHeight)
        {
            startSize.y = (containerSize.y - padding.vertical + spacing.y) / rowsCols.y - spacing.y;
            if (equilateralize)
            {
                startSize.x = startSize.y;
            }
        }
        grid.cellSize = startSize;
    }
}
