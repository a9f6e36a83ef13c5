using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.UI;

// Pool that can resize
// Post-process for object generation, typically setting data on the new object
public class DynamicPool<T> where T : Component
{
	List<T> pool;
	T template;
	Transform parent;

	/// <summary>
	/// parent is also where Release puts items back, so a null parent moves released items to the
	/// scene root.
	/// </summary>
	public DynamicPool(T template, Transform parent = null)
	{
		this.template = template;
		pool = new List<T>();
		this.parent = parent;
	}
    	
	// onInitialization called after item born
	public T Get(Action<T> onInitialization = null)
	{
		// A reused item comes back still inactive, and onInitialization does not run for it again;
		// only new instances get the callback.
		foreach (var item in pool)
		{
			if (!item.gameObject.activeSelf)
				return item;
		}
		var index = GameObject.Instantiate(template, parent);
		if (onInitialization != null)
			onInitialization(index);
		// The pool only grows: Release deactivates an item but never removes it from the list.
		pool.Add(index);
		return index;
	}
	
	// Release needed for
	// a) setting the GameObject inactive
	// b) proper layout when given parent transform is a layout, using a layout
	//    group such as GridLayoutGroup
	public void Release(T item)
	{
		item.gameObject.SetActive(false);
		item.transform.parent = parent;
	}
}

// Allows indexed access for pre-built template arrays by growing an internal list,
// or growing a pool if using the constructor with a template GameObject
public class DynamicIndexedPool<T> where T : Component
{
	List<T> pool;
	Transform parent;
	T template;

	public DynamicIndexedPool(T template)
	{
		this.template = template;
		// Don't want to show the template
		template.gameObject.SetActive(false);
		pool = new List<T>();
		parent = template.transform.parent;
	}
	public DynamicIndexedPool(T template, Transform parent)
	{
		this.template = template;
		// Don't want to show the template
		template.gameObject.SetActive(false);
		pool = new List<T>();
		this.parent = parent;
	}
	public DynamicIndexedPool(T[] pool)
	{
		template = pool.First();
		// The first prebuilt element is the template for indices past the array; the array is
		// copied, so later edits to it don't reach the pool.
		this.pool = new List<T>(pool);
		parent = template.transform.parent;
	}
	public DynamicIndexedPool(T[] pool, Transform parent)
	{
		template = pool.First();
		this.pool = new List<T>(pool);
		this.parent = parent;
	}
	
	public T this[int index]
	{
		get { return Get(index); }
		protected set {}
	}
	
	public int Count { get { return pool.Count; } }
	
	T Get(int index)
	{
		// Grows up to index + 1 items: with Count 3, index 5 creates three clones.
		while (index >= pool.Count)
		{
			var t = GameObject.Instantiate(template, parent);
			// Undo default disabling
			t.gameObject.SetActive(true);
			pool.Add(t);
		}
		return pool[index];
	}
}
