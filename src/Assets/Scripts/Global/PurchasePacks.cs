/*
 * Keeps a static catalog of purchasable packs, each a pack ID bundling other product IDs. It is
 * filled either from download-cache files, which are verified by DraranorKey and then parsed as
 * JSON, or from PurchasePackObject assets. AddPack and RemovePack keep two shared indexes in step:
 * packs by ID, and for each bundled item the packs that hold it. Both also drop the lazily built
 * array of all packs. A pack's validity joins a hide flag with an optional UTC window.
 */
using UnityEngine;
using System.Collections.Generic;
using MiniJSON;
using System.IO;

public class PurchasePacks {

	public class Pack {
		public string productID, description;
		public string[] productIDs;
		public int priceTier = 1;

		System.DateTime validFrom, validTo;
		public bool forceInvalid;
		bool usingDate;

		// titles are looked up in the translation table
		string title_;
		public string title {
			get { return Translation.Get(title_); }
			set { title_ = value; }
		}

		public string raw;

		/// <summary>
		/// With no window set, any date passes. Otherwise both bounds are exclusive, so a time
		/// exactly equal to validFrom or validTo fails.
		/// </summary>
		public bool isValidOn(System.DateTime utcDateTime) {
			if (!usingDate || (utcDateTime > validFrom && utcDateTime < validTo)) {
				return true;
			}
			return false;
		}

		public bool isValid() {
			return !forceInvalid && isValidOn(System.DateTime.UtcNow);
		}

		public void SetValidPeriod(System.DateTime start, System.DateTime end) {
			validFrom = start;
			validTo = end;
			usingDate = true;
		}
	}

	static DownloadCache fileCache = new DownloadCache("PurchasePacks", false, -1, false);

	
	static Dictionary<string, Pack> packs = new Dictionary<string, Pack>();
	static Dictionary<string, Dictionary<string, Pack>> itemsInPacks = new Dictionary<string, Dictionary<string, Pack>>();
	static Pack[] _cachedList = null;

	/// <summary>
	/// Callers share this one array until the next AddPack or RemovePack, so changing its entries
	/// changes what later callers get.
	/// </summary>
	public static Pack[] GetAllPacks() {
		if (_cachedList == null) {
			Pack[] retVal = new Pack[packs.Values.Count];
			packs.Values.CopyTo(retVal, 0);
			_cachedList = retVal;
		}
		
		return _cachedList;
	}

	public static Pack[] GetAllValidPacks() {
		List<Pack> list = new List<Pack>(packs.Values.Count);
		Pack[] all = GetAllPacks ();
		for (int i=0; i<all.Length; i++)
			if (all[i].isValid())
				list.Add(all[i]);
		return list.ToArray();
	}
	
	public static string[] GetPackIDs() {
		string[] retVal = new string[packs.Keys.Count];
		packs.Keys.CopyTo(retVal, 0);
		return retVal;
	}

	/// <summary>
	/// Replaces both indexes, then adds each cached file. A file that fails to read, verify or
	/// parse, or that repeats an ID already added, throws and is skipped.
	/// </summary>
	public static void LoadAllFromCache() {
		// first build the index
		packs = new Dictionary<string, Pack>(fileCache.FileCount);
		itemsInPacks = new Dictionary<string, Dictionary<string,Pack>>();
		foreach (string path in fileCache.FileNames) {
			try {
				AddPack(ParsePack(File.ReadAllText(path)));
			} catch {
				continue;
			}
		}
	}

	public static void LoadAllFromResources() {
		PurchasePackObject[] all = Resources.LoadAll<PurchasePackObject>(Global.ResourceRoot + "/Packs");
		if (all != null) {
			// Order by priority, highest first
			System.Array.Sort(all, (PurchasePackObject o1, PurchasePackObject o2) =>
			                  - o1.priority.CompareTo(o2.priority));
			
			for (int i=0; i<all.Length; i++)
				AddPack(all[i].BuildPack());
		}
	}

	/// <summary>
	/// Dictionary.Add throws on a duplicate pack ID. Each item's inner dictionary is created on
	/// first use and keyed by pack ID, so one item can map to several packs.
	/// </summary>
	public static void AddPack(Pack pack) {
		packs.Add(pack.productID, pack);
		for (int i=0; i<pack.productIDs.Length; i++) {
			string itemInPack = pack.productIDs[i];
			Dictionary<string, Pack> packList = null;
			if (!itemsInPacks.TryGetValue(itemInPack, out packList))
				itemsInPacks[itemInPack] = packList = new Dictionary<string,Pack>();
			packList[pack.productID] = pack;
		}
		
		_cachedList = null;
	}

	/// <summary>
	/// An item key is removed once no pack holds it.
	/// </summary>
	public static void RemovePack(Pack pack) {
		packs.Remove(pack.productID);
		for (int i=0; i<pack.productIDs.Length; i++) {
			string itemInPack = pack.productIDs[i];
			Dictionary<string, Pack> packList = null;
			if (itemsInPacks.TryGetValue(itemInPack, out packList)) {
				packList.Remove(pack.productID);
				if (packList.Count == 0)
					itemsInPacks.Remove(itemInPack);
			}
		}
		
		_cachedList = null;
	}
	
	/// <summary>
	/// Writes the original unverified text, so LoadAllFromCache verifies it again on the next load.
	/// </summary>
	static void CachePack(Pack pack) {
		File.WriteAllText(fileCache.GetPath(pack.productID), pack.raw);
		fileCache.SetFileUsed(pack.productID);
	}

	static void UnCachePack(Pack pack) {
		fileCache.RemoveFile(pack.productID);
	}

	public static Pack GetPackFromPackProductID(string productID) {
		Pack pack = null;
		packs.TryGetValue(productID, out pack);
		return pack;
	}

	/// <summary>
	/// Returns null, not an empty array, when no loaded pack bundles the item.
	/// </summary>
	public static Pack[] GetPacksFromBundledItemProductID(string bundledItemProductID) {
		Dictionary<string, Pack> packList = null;
		itemsInPacks.TryGetValue(bundledItemProductID, out packList);
		if (packList == null || packList.Count == 0) return null;
		Pack[] retVal = new Pack[packList.Count];
		packList.Values.CopyTo(retVal, 0);
		return retVal;
	}

	/// <summary>
	/// Returns null when DraranorKey.GetVerifiedString does. Missing keys leave fields at their
	/// defaults. The window is set only if both dates exist, and they are unboxed as longs holding
	/// Windows file times.
	/// </summary>
	static Pack ParsePack(string txt) {
		string parseableTxt = DraranorKey.GetVerifiedString(txt);
		if (parseableTxt == null) return null;
		Dictionary<string, object> json = Json.Deserialize(parseableTxt) as Dictionary<string, object>;
		Pack pack = new Pack();

		pack.raw = txt;

		object obj = null, obj2 = null;
		if (json.TryGetValue("productID", out obj)) pack.productID = obj as string;
		if (json.TryGetValue("title", out obj)) pack.title = obj as string;
		if (json.TryGetValue("description", out obj)) pack.description = obj as string;
		if (json.TryGetValue("items", out obj)) pack.productIDs = (obj as List<object>).ConvertAll<string>(delegate(object item) { return item as string; }).ToArray();
		if (json.TryGetValue("availableFrom", out obj) && json.TryGetValue("availableTo", out obj2))
			pack.SetValidPeriod(System.DateTime.FromFileTimeUtc((long)obj), System.DateTime.FromFileTimeUtc((long)obj2));

		return pack;
	}


}
