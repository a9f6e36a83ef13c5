using System.Collections.Generic;
using UnityEngine;

// The costume on a rider doll: swaps the doll's meshes for the costume's and hangs its props on the limbs.
// The doll has a child named after each limb (Head, Body, …) that props attach to.
public class Costume : MonoBehaviour
{
	public enum Limb
	{
		Head,
		Body,
		LeftArm,
		RightArm,
		LeftLeg,
		RightLeg
	}

	int costumeIndex = -1;
	readonly List<GameObject> props = new List<GameObject>();

	public int GetCostume()
	{
		return costumeIndex;
	}

	public void SetCostume(int index)
	{
		if (index == costumeIndex)
			return;

		CostumeItemInfo info = CostumeInfoSet.instance.GetCostume(index);
		if (info == null)
			return;

		foreach (GameObject prop in props)
			Destroy(prop);
		props.Clear();

		info.ApplyCostume(gameObject);

		if (info.props != null)
		{
			foreach (CostumeItemInfo.Prop prop in info.props)
			{
				Transform limb = FindLimb(transform, prop.location.ToString());
				if (prop.item == null || limb == null)
					continue;
				GameObject obj = Instantiate(prop.item, limb);
				obj.transform.localPosition = prop.localPosition;
				obj.transform.localEulerAngles = prop.localRotation;
				props.Add(obj);
			}
		}

		costumeIndex = index;
	}

	static Transform FindLimb(Transform root, string name)
	{
		foreach (Transform child in root)
		{
			if (child.name == name)
				return child;
			Transform found = FindLimb(child, name);
			if (found != null)
				return found;
		}
		return null;
	}
}
