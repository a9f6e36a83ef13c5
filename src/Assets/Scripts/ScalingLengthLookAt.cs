/*
 * Stretches an object between two transforms. Each LateUpdate moves it to anchor, points its z
 * axis at target, and sets its z scale to the distance times lengthScale. For example, a distance
 * of 4 with lengthScale 1 gives a z scale of 4. When useParentUp is set, the parent's forward is
 * used as the up direction. Width and height scales are read once in Awake.
 */
using UnityEngine;

public class ScalingLengthLookAt : MonoBehaviour
{
	public Transform target;
	public Transform anchor;
	public bool useParentUp = true;

	public bool scale = true;
	public float widthScale = 1.0f;
	public float heightScale = 1.0f;
	public float lengthScale = 1.0f;
	private Vector3 currentScale;
	
	private Transform xForm;
	private Vector3 relativePos;
	private Quaternion newRotation;
	
    private void Awake() {
	xForm = transform;

	// Without a target the object switches itself off.
	if (null == target)
	    gameObject.SetActive(false);

	currentScale = Vector3.one;
	currentScale.x = 1.0f * widthScale;
        currentScale.y = 1.0f * heightScale;
    }

    public void LateUpdate()
	{
		xForm.position = anchor.position;
	    relativePos = target.position - xForm.position;
	    
		if (useParentUp)
		{
	    	newRotation = Quaternion.LookRotation(relativePos, xForm.parent.forward);
        }
	    else
	    {
    		newRotation = Quaternion.LookRotation(relativePos);
		}
		xForm.rotation = newRotation;

		if (scale)
		{
		    currentScale.z = Vector3.Distance(xForm.position,target.position) * lengthScale;
		    xForm.localScale = currentScale;
		}
    }
}
