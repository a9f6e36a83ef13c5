/*
 * An editor-created asset describing one pack. BuildPack turns it into a PurchasePacks.Pack, and
 * its priority sets the order in which PurchasePacks.LoadAllFromResources adds packs.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewPackFile")]
public class PurchasePackObject : ScriptableObject {
	[Tooltip("Unique name for the pack")]
	public string identifier;

	[Tooltip("Array of product ids to unlock")]
	public string[] productsToUnlock;

	public bool hideFromStore = false;

	[Tooltip("Prefix with \"t9n:\" to use the translation table. Leave blank to use the pack name")]
	public string title = string.Empty;

	[Tooltip("itunes pricing tier - only used for exporting for bulk uploads")]
	public int priceTier = 1;

	public enum Priority {
		VeryLow,
		Low,
		Normal,
		High,
		VeryHigh
	}

	public Priority priority = Priority.Normal;

	public PurchasePacks.Pack BuildPack() {
		PurchasePacks.Pack pack = new PurchasePacks.Pack();
		pack.productID = identifier;
		pack.productIDs = productsToUnlock;
		pack.forceInvalid = hideFromStore;
		pack.priceTier = priceTier;

		// Pack.title always passes the stored key through Translation.Get, so a stripped "t9n:"
		// key, plain text and the product ID fallback all go through the table.
		if (string.IsNullOrEmpty(title))
			pack.title = pack.productID;
		// strings beginning with prefix "t9n:" use the translation table
		else if (title.StartsWith("t9n:"))
			pack.title = title.Substring(4);
		else
			pack.title = title;

		return pack;
	}
}
