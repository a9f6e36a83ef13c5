/*
 * Builds a pack's diorama: Skin releases the previews it held, then takes one preview per vehicle
 * or costume id of the pack from ItemPreviewSystem and puts each on the next free slot.
 */
using System.Collections.Generic;
using UnityEngine;

// The diorama of a purchase pack: previews of the pack's vehicles and costumes, one on each slot.
public class PackPreviewObject : ItemPreviewObject
{
	public Transform[] slots = new Transform[0];

	public PurchasePacks.Pack pack { get; private set; }

	readonly List<ItemPreviewObject> items = new List<ItemPreviewObject>();

	public void Skin(PurchasePacks.Pack pack)
	{
		this.pack = pack;

		foreach (ItemPreviewObject item in items)
			item.Release();
		items.Clear();

		foreach (string productID in pack.productIDs)
		{
			// Once every slot is filled, the remaining ids are left out; skipped ids take no slot.
			if (items.Count >= slots.Length)
				break;

			ItemPreviewObject item = null;
			int vehicle = VehicleInfoSet.instance.GetIndex(productID);
			int costume = CostumeInfoSet.instance.GetIndex(productID);
			if (vehicle > -1)
				item = ItemPreviewSystem.instance.GetPreviewObject(ItemPreviewSystem.ItemType.Vehicle, vehicle);
			else if (costume > -1)
				item = ItemPreviewSystem.instance.GetPreviewObject((ItemPreviewSystem.ItemType)CostumeInfoSet.instance.data[costume].driver, costume);
			if (item == null)
				continue;

			// items.Count is the index of the next free slot.
			item.transform.SetParent(slots[items.Count], false);
			items.Add(item);
		}
	}
}
