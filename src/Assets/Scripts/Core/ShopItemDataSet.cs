using System;
using UnityEngine;

// The products of the in-app shop: what each one gives (coins, power-ups, miles, a pack of these,
// or a non-consumable such as ad removal) and how its tile looks.
public class ShopItemDataSet : ScriptableObject
{
	[Serializable]
	public class ShopItemData
	{
		public enum ConsumableType
		{
			NONE,
			PACK,
			COINS,
			SHIELD,
			ARMOR,
			LMG,
			ROCKETS,
			MILES
		}

		[Serializable]
		public class PackItem
		{
			public ConsumableType type;
			public int value;
		}

		[Tooltip("The product_id, as used by the App Store and Google Play.")]
		public string ID;
		public bool consumable;
		public ConsumableType type;
		public int value;
		public PackItem[] packItems;

		public Sprite icon;
		public RectTransform iconPrefab;
		public Color mainColor = Color.white;
		public Color secondaryColor = Color.white;
	}

	public ShopItemData[] data;

	[Tooltip("The miles each flyer tier sells, in order.")]
	public float[] flyerMileTiers;

	static ShopItemDataSet _instance;

	public static ShopItemDataSet instance
	{
		get
		{
			if (_instance == null)
				_instance = Resources.Load<ShopItemDataSet>(Global.ResourceRoot + "/ShopItemDataSet");
			return _instance;
		}
	}

	public ShopItemData GetItem(string id)
	{
		return Array.Find(data, item => item.ID == id);
	}
}
