using System.Collections.Generic;
using UnityEngine;

// A pool of prefab instances: objects[i] is the prefab of index i. GetObject hands out an inactive
// instance (a released one if there is one, else a new copy) for the caller to place and activate;
// ReleaseObject deactivates it and keeps it for the next GetObject of its prefab.
public class ObjectPool : MonoBehaviour
{
	public GameObject[] objects;

	/// <summary>
	/// freeObjects[i] holds the released instances of prefab i. It stays null until Init, which
	/// GetObjectIndex and GetObject run on first use.
	/// </summary>
	List<GameObject>[] freeObjects;
	/// <summary>
	/// Holds only instances made since the last Init, so ReleaseObject can tell its own instances
	/// from any other object.
	/// </summary>
	readonly Dictionary<GameObject, int> prefabIndexOf = new Dictionary<GameObject, int>();
	Transform xForm;

	void Awake()
	{
		xForm = transform;
		// Another object may already have called Init before this Awake; that set-up must not be
		// replaced.
		if (freeObjects == null && objects != null)
		{
			Init(objects, false);
		}
	}

	// Starts the pool over with these prefabs; preload makes one instance of each at once.
	public void Init(GameObject[] objects, bool preload)
	{
		if (xForm == null)
		{
			xForm = transform;
		}

		if (freeObjects != null)
		{
			foreach (List<GameObject> list in freeObjects)
			{
				foreach (GameObject obj in list)
				{
					if (obj != null)
					{
						Destroy(obj);
					}
				}
			}
			// Those still out are no longer ours: they go when released.
			prefabIndexOf.Clear();
		}

		this.objects = objects;
		freeObjects = new List<GameObject>[objects.Length];
		for (int i = 0; i < objects.Length; i++)
		{
			freeObjects[i] = new List<GameObject>();
			if (preload && objects[i] != null)
			{
				freeObjects[i].Add(CreateObject(i));
			}
		}
	}

	public int GetObjectIndex(string name)
	{
		if (freeObjects == null)
		{
			Init(objects ?? new GameObject[0], false);
		}

		for (int i = 0; i < objects.Length; i++)
		{
			if (objects[i] != null && objects[i].name == name)
			{
				return i;
			}
		}
		return -1;
	}

	public GameObject GetObject(int index)
	{
		if (freeObjects == null)
		{
			Init(objects ?? new GameObject[0], false);
		}

		// index must lie in 0..objects.Length-1; the -1 that GetObjectIndex gives for an unknown
		// name throws here.
		List<GameObject> free = freeObjects[index];
		while (free.Count > 0)
		{
			// Taking from the end keeps removal cheap. Instances destroyed while pooled are left
			// as null entries and skipped.
			GameObject obj = free[free.Count - 1];
			free.RemoveAt(free.Count - 1);
			if (obj != null)
			{
				return obj;
			}
		}
		return CreateObject(index);
	}

	public void ReleaseObject(GameObject obj)
	{
		int index;
		if (obj == null || !prefabIndexOf.TryGetValue(obj, out index) || index >= freeObjects.Length)
		{
			// Not one of ours (or from before an Init): it goes.
			if (obj != null)
			{
				Destroy(obj);
			}
			return;
		}

		obj.SetActive(false);
		obj.transform.SetParent(xForm, true);
		// A second release of the same object must not add it twice, or GetObject would hand it
		// out twice.
		if (!freeObjects[index].Contains(obj))
		{
			freeObjects[index].Add(obj);
		}
	}

	// A new instance, made at the top level (it wakes with no parent, as a placed object would not),
	// then put away inactive under the pool.
	GameObject CreateObject(int index)
	{
		GameObject obj = Instantiate(objects[index]);
		obj.name = objects[index].name;
		obj.SetActive(false);
		obj.transform.SetParent(xForm, true);
		prefabIndexOf[obj] = index;
		return obj;
	}
}
