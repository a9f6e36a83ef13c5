/*
 * Collects the PathNode components under this object as a path and can mark them all unoccupied.
 */
using UnityEngine;

public class TrafficNodePath : MonoBehaviour
{
   [System.NonSerialized]
    public PathNode[] path;
    void Awake()
    {
        path = GetComponentsInChildren<PathNode>();
    }

    /// <summary>
    /// Call after adding or removing nodes, since the list from Awake doesn't update itself.
    /// </summary>
    public void RefreshPath()
    {
        path = GetComponentsInChildren<PathNode>();
    }

    public void ClearNodeStates()
    {
        for (int i = 0; i < path.Length; i++)
        {
            path[i].occupied = false;
        }
    }
}
