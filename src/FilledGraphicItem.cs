/*
 * Base for UI items that wrap a root Transform and an ordered list of Graphic components
 * registered by subclasses. FillGraphics passes the i-th content value to the i-th graphic's Set.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

abstract class FilledGraphicItem
{
    protected Transform root;

    List<Graphic> graphics;

    public FilledGraphicItem(Transform root)
    {
        graphics = new List<Graphic>();
        this.root = root;
    }

    public Transform transform { get { return root; } }

    public bool active { get { return root.gameObject.activeSelf; } }

    protected void AddGraphic(Graphic graphic)
    {
        graphics.Add(graphic);
    }

    protected virtual void FillGraphics(params object[] content)
    {
        // Content may have at most as many values as there are registered graphics; three graphics
        // take up to three values, and any graphic left over is not touched.
        for (int z = 0; z < content.Length; z++)
            graphics[z].Set(content[z]);
    }

    public void SetActive(bool on)
    {
        root.gameObject.SetActive(on);
    }
}
