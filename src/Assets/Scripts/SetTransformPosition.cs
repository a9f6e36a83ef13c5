/*
 * Moves otherObject to this object's world position every LateUpdate, in the editor as well.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SetTransformPosition : MonoBehaviour
{
    private Transform xForm;

    public Transform otherObject;

    private void Awake()
    {
        xForm = transform;
    }

    private void LateUpdate()
    {
        otherObject.position = xForm.position;
    }
}
