using UnityEngine;

public class ProjectObjectEnabler : MonoBehaviour
{
    /// <summary>
    /// This simple class is used to enable gameobjects depending on the current project 
    /// </summary>
    public GameObject[] bikesObjects;
    public GameObject[] brakesObjects;

    /// <summary>
    /// Disabling runs first, so an object in both lists ends up active.
    /// </summary>
    private void Start()
    {
        foreach (var item in bikesObjects)
            item.SetActive(false);

        foreach (var item in brakesObjects)
            item.SetActive(true);
    }
}
