/*
 * Each enable starts a timer. After delay seconds the object goes back to its pool, or is
 * deactivated when no pool was set.
 */
using System.Collections;
using UnityEngine;

public class TimedDisableOnEnable:MonoBehaviour
{
    [System.NonSerialized]
    public ObjectPool pool;
    public float delay = 2f;
    private void OnEnable()
    {
        StartCoroutine(DelayedDisable());
    }

    private IEnumerator DelayedDisable()
    {
        yield return new WaitForSeconds(delay);
        if (pool == null)
        {
            gameObject.SetActive(false);
            yield break;
        }
        pool.ReleaseObject(gameObject);
    }
}
