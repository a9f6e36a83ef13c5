/*
 * Keeps this object at a fixed offset from a scene object found by name, retrying the lookup each
 * frame until it succeeds and then copying the target's position plus offset every Update.
 */
using UnityEngine;

/// <summary>
/// Set positin to another object's + a certain offset
/// </summary>
public class OffsetFromOtherTransform : MonoBehaviour
{
    public string otherName = string.Empty;
    public Vector3 offset;

    private Transform target;
    /// <summary>
    /// Set once a lookup succeeds, after which Update stops searching and only follows target.
    /// </summary>
    private bool targetFound;
    private Transform xform;

    private void Awake()
    {
        xform = transform;
    }

    private void Start()
    {
        GameObject obj = GameObject.Find(otherName);
        if (obj != null)
        {
            target = obj.transform;
            targetFound = true;
        }
    }

    private void Update()
    {

        if(!targetFound)
        {
            GameObject obj = GameObject.Find(otherName);
            if (obj != null)
            {
                target = obj.transform;
                targetFound = true;
            }
        }
        else
        {
            xform.position = target.position + offset;
        }
    }
}
