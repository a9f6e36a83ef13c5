using System.Collections.Generic;
using UnityEngine;

// Makes the 3D previews of vehicles and costumes that the shops, the garage and the packs show, and
// the item pictures of the challenge screen.
public class ItemPreviewSystem : MonoBehaviour
{
	// The costume types are the driver indices (0 = Phil, 1 = Anita).
	public enum ItemType
	{
		MaleCostume = 0,
		FemaleCostume = 1,
		Vehicle = 2,
		Skier = MaleCostume,
		Snowboarder = FemaleCostume
	}

	const string PREVIEW_PATH = "/ItemPreviews/";

	static ItemPreviewSystem _instance;

	public static ItemPreviewSystem instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = FindObjectOfType<ItemPreviewSystem>();
				if (_instance == null)
				{
					GameObject go = new GameObject("ItemPreviewSystem");
					DontDestroyOnLoad(go);
					_instance = go.AddComponent<ItemPreviewSystem>();
				}
			}
			return _instance;
		}
	}

	readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

	void Awake()
	{
		if (_instance == null)
			_instance = this;
	}

	void OnDestroy()
	{
		if (_instance == this)
			_instance = null;
	}

	// A new preview of the item; a material given (the shops' secret silhouette) covers all of it.
	public ItemPreviewObject GetPreviewObject(ItemType type, int index, Material material = null)
	{
		GameObject item;
		string previewName;
		if (type == ItemType.Vehicle)
		{
			VehicleInfo vehicle = VehicleInfoSet.instance.GetData(index);
			if (vehicle == null)
				return null;
			item = Instantiate(vehicle.LoadPrefab());
			previewName = "VehiclePreview";
		}
		else
		{
			CostumeItemInfo costume = CostumeInfoSet.instance.GetCostume(index);
			if (costume == null)
				return null;
			item = Instantiate(Resources.Load<GameObject>(costume.GetDollPath()));
			item.GetComponent<Costume>().SetCostume(index);
			previewName = "CostumePreview";
		}

		ItemPreviewObject preview = Instantiate(Resources.Load<GameObject>(Global.ResourceRoot + PREVIEW_PATH + previewName)).GetComponent<ItemPreviewObject>();
		preview.name = previewName + "_" + index;
		item.transform.SetParent(preview.transform, false);

		if (material != null)
		{
			foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
				r.sharedMaterial = material;
		}

		return preview;
	}

	// A picture of the item, size pixels square, made once per item and size.
	public Sprite CreateItemSprite(ItemType type, int index, int size)
	{
		string key = type + "_" + index + "_" + size;
		Sprite sprite;
		if (sprites.TryGetValue(key, out sprite) && sprite != null)
			return sprite;

		ItemPreviewObject preview = GetPreviewObject(type, index);
		if (preview == null)
			return null;

		Texture2D texture = new Texture2D(size, size);
		texture.name = preview.name;
		sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
		sprite.name = preview.name;
		Destroy(preview.gameObject);

		sprites[key] = sprite;
		return sprite;
	}
}
