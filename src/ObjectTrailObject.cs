using UnityEngine;
using System.Collections;

/// <summary>
/// Handles the decal/object that gets instantiated
/// </summary>
public class ObjectTrailObject : MonoBehaviour
{
    /// <summary>
    /// ScaleIn waits only when lifeTime &gt; -1, so any value of -1 or less means no despawn.
    /// </summary>
    [Tooltip("The time until the object despawns. A value of -1 denotes no despawn.")]
    public float lifeTime = -1;
    public float scalingSpeed;
    // To give some mesh creation variance, apply some randomization when scale in
    // Higher is more, ranges from 0:1
    [Range(0, 1)]
    public float scaleVariance;
    public Mesh[] meshVariants;

    private Transform xForm;
    private Transform meshRoot;

    private ObjectTrail trail;

    private void Awake()
    {
        xForm = transform;
        meshRoot = xForm.Find("Mesh");
    }

    /// <summary>
    /// Apply variation and colour to the object when instantiated
    /// </summary>
    public void Init(ObjectTrail t)
    {
        trail = t;

        // Raycast to check below, destroy if no ground exists
        if (!Physics.Raycast(xForm.position, Vector3.down))
        {
            // With nothing below, the object goes straight back to the pool without scaling in.
            trail.pool.ReleaseObject(gameObject);
            return;
        }

        meshRoot.GetComponent<MeshFilter>().mesh = meshVariants[Random.Range(0, meshVariants.Length)];

        if(scaleVariance > 0)
        {
            // Based on the x scale, and the result is uniform; e.g. scale 1 with variance 0.2
            // gives 0.8 to 1.2.
            float varScale = xForm.localScale.x * scaleVariance;
            xForm.localScale = Vector3.one * (xForm.localScale.x + Random.Range(-varScale, varScale));
        }

        StartCoroutine(ScaleIn());
    }

    private IEnumerator ScaleIn()
    {
        // Scale in object
        float t = 0;
        while (t < 1)
        {
            // E.g. scalingSpeed 2 finishes in about 0.5 s; the last step can overshoot 1 slightly.
            t += Time.deltaTime * scalingSpeed;
            meshRoot.localScale = Vector3.one * t;
            yield return null;
        }

        if (lifeTime > -1)
        {
            yield return new WaitForSeconds(lifeTime);
            StartCoroutine(ScaleOut());
        }
    }

    private IEnumerator ScaleOut()
    {
        // Once the driver has rested, the object stays and is not returned to the pool here.
        if (trail.driver.rested)
            yield break;

        // Scale out object
        float t = 0;
        while (t < 1)
        {
            t += Time.deltaTime * scalingSpeed;
            meshRoot.localScale = Vector3.one * (1 - t);
            yield return null;
        }

        trail.pool.ReleaseObject(gameObject);
    }


}
