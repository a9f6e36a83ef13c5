/*
 * Turns on ignoreLayout for the LayoutElement at Awake and then destroys itself, leaving only the
 * setting behind.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(LayoutElement))]
public class IgnoreLayout : MonoBehaviour
{
    void Awake()
    {
        GetComponent<LayoutElement>().ignoreLayout = true;
        DestroyImmediate(this);
    }
}
