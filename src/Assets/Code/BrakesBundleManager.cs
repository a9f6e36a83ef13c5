using UnityEngine;

// Loads the art that this edition keeps apart from the scenes: costume meshes and the title logo.
public static class BrakesBundleManager
{
	const string COSTUME_PREFAB_PATH = "Common/Costumes/Prefabs/";
	const string LOGO_PATH = "/UI/Logos/";
	const string DEFAULT_LOGO = "Logo";

	// The costume's meshes for its driver, e.g. Common/Costumes/Prefabs/costume_05.DriverFemale.
	public static GameObject LoadCostumePrefabSync(CostumeItemInfo costume)
	{
		string path = COSTUME_PREFAB_PATH + costume.fbxName + "." + (costume.driver == 0 ? "DriverMale" : "DriverFemale");
		GameObject prefab = Resources.Load<GameObject>(path);
		if (prefab == null)
			Debug.LogError("Missing costume prefab: " + path);
		return prefab;
	}

	// The title logo of the theme, or the game's own when the theme names none.
	public static Sprite LoadTitleLogo(string overrideLogoImage)
	{
		string name = string.IsNullOrEmpty(overrideLogoImage) ? DEFAULT_LOGO : overrideLogoImage;
		return Resources.Load<Sprite>(Global.ResourceRoot + LOGO_PATH + name);
	}
}
