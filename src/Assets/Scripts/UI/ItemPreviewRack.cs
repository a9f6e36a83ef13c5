/*
 * Lines up items along x, itemSpacing apart, and moves the camera rig's x toward the slot given by
 * the position callback using SmoothDamp. Items are spawned lazily through the item callback, only
 * within one slot of the rounded position. Each child is scaled by a curve of its distance from
 * the camera. Update does nothing until Initialize has supplied both callbacks and the camera.
 */
using UnityEngine;

public class ItemPreviewRack : MonoBehaviour {

    public Transform cameraRig;
    float itemSpacing;
    public float itemEdgeOffset;

    public float positionalElasticity;

    public AnimationCurve adjacentItemScaleCurve;

    int lastIndex = -1;

    // Interface

    System.Func<float> onPositionRequest;
    System.Func<int, Transform> onItemRequest;
    /// <summary>
    /// Records which slots already hold an item, so each slot is requested once until ClearItems.
    /// </summary>
    BitMask fillMask;

    public void Initialize(System.Func<float> onPositionRequest, System.Func<int, Transform> onItemRequest)
    {
        ClearItems();
        this.onPositionRequest = onPositionRequest;
        this.onItemRequest = onItemRequest;
        cam = cameraRig.GetComponentInChildren<Camera>(true);
        initialized = true;
        GetItemSpacing();
    }

    void ClearItems()
    {
        // On the first Initialize there is nothing to release yet.
        if (!initialized) return;

        for(int i = transform.childCount; i > 0; i--)
        {
            Transform child = transform.GetChild(i - 1);
            ItemPreviewObject effect = child.GetComponent<ItemPreviewObject>();
            if(effect != null)
                effect.Release();            
        }
        fillMask = new BitMask();

        lastIndex = -1;
    }

    void GetItemSpacing()
    {
        float camX = cam.ViewportToWorldPoint(new Vector3(0, 0.5f, -cameraRig.position.z)).x;
        float farPointX = cam.ViewportToWorldPoint(new Vector3(1, 0.5f, -cameraRig.position.z)).x;
        // Half the viewport width at the rig's depth plus the edge offset; e.g. a view 10 units
        // wide with an offset of 2 gives a spacing of 6.
        itemSpacing = (farPointX - camX + itemEdgeOffset) / 2f;
        Update();
    }

    public void SetItemFocus(int index)
    {
        posX = transform.position.x + itemSpacing * index;
        // Zeroing velocity makes the next SmoothDamp start at rest instead of continuing an
        // earlier glide.
        velocity = 0;
        Update();
    }

    float posX
    {
        get { return cameraRig.position.x; }
        set {
            Vector3 p = cameraRig.position;
            p.x = value;
            cameraRig.position = p;
        }
    }

    bool initialized;
    Camera cam;
    float velocity;

    void Update()
    {
        if (!initialized) return;
        float intended = onPositionRequest();
        posX = Mathf.SmoothDamp(posX, intended * itemSpacing, ref velocity, positionalElasticity);

        // Rounds the fractional slot, e.g. 3.4 to 3 and 3.6 to 4; items are only spawned when this
        // rounded value changes.
        int index = Mathf.RoundToInt(intended);
        if(lastIndex != index)
        {
            CheckItemSpawns(index);
            lastIndex = index;
        }

        UpdateItems();
    }

    void UpdateItems()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            // The curve is sampled at the distance in slots, so a child one spacing away from the
            // camera is scaled by the curve's value at 1.
            child.localScale = (Vector3.one * adjacentItemScaleCurve.Evaluate(Mathf.Abs(posX - child.position.x) / itemSpacing));
        }
    }

    void CheckItemSpawns(int index) {

        // Requests slots index-1 to index+1, clamped at 0; e.g. index 0 requests slots 0 and 1.
        int start = Mathf.Max(index - 1, 0);
        int end = (index + 1);

        for(int i = start; i < end + 1; i++) 
        {
            if (fillMask.Has(i)) continue;

            Transform item = onItemRequest(i);
            // A null item is not marked in fillMask, so that slot is requested again on a later
            // index change.
            if (item != null) {
                item.parent = transform;
                item.localPosition = new Vector3(itemSpacing * i, 0);
                fillMask.Set(i, true);
            }
        }
    }

    public bool IsInitialized()
    {
        return initialized;
    }
}
