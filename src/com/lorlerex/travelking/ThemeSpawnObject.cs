/*
 * Instantiates a per-theme prefab from a path under Global.ResourceRoot, either on enable or
 * whenever Spawn is called.
 */
using UnityEngine;

public class ThemeSpawnObject:ThemeSelectObject
{
    public ThemeSelectString themeLoadPaths;
    public bool spawnOnEnable;
    public bool spawnOnce;
    private bool spawned = false;
    public Transform spawnParent;

    void OnEnable()
    {
        if (spawnOnEnable)
            Spawn();
    }
    public void Spawn()
    {
        // spawned is set on every spawn, but it only blocks repeats when spawnOnce is true.
        if (spawnOnce && spawned) return;
        var t = Instantiate<GameObject>(Resources.Load<GameObject>(Global.ResourceRoot + "/" + themeLoadPaths.result)).transform;
        // With a parent, the copy sits at the parent's origin; without one, it sits at this
        // object's world position.
        if (spawnParent)
        {
            t.parent = spawnParent;
            t.localPosition = Vector3.zero;
        }
        else
            t.position = transform.position;
        spawned = true;
    }
}
