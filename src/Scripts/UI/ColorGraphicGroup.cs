/*
 * Tints every Graphic in a list with one shared colour and drops list entries that have been
 * destroyed. In the editor it reapplies the colour each frame. During play it reapplies on enable,
 * on AddGraphic, or every frame when onUpdate is set.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

[ExecuteInEditMode]
public class ColorGraphicGroup : MonoBehaviour {
	
    public Color color;
    public List<Graphic> elements;

    private int lastCount;
    private Color lastColor;
    public bool onUpdate = false;

    void Update() {
        if(onUpdate || !Application.isPlaying) {
            Set(color);
        }
    }

    void OnEnable() {
        Set(color, true);
    }

    public void Set(Color color, bool force=false) {
        if(null == elements) { return; }
        // Skips the work when neither the colour nor the list size has changed, unless force is
        // set.
        if(!force && color == lastColor && elements.Count == lastCount) { return; }

        this.color = color;
        lastColor = color;
        lastCount = elements.Count;

        for(int i = 0; i < elements.Count; ++i) {
            if(elements[i] == null) {
                elements.RemoveAt(i);
                // Steps back after removing an entry, so the element that shifts into this index
                // is not skipped.
                --i;
                continue;
            }

            elements[i].color = color;
        }
    }

    public void AddGraphic(Graphic graphic) {
        elements.Add(graphic);
        Set(color, true);
    }
}
