using System.Collections.Generic;
using UnityEngine;

// The sky of the game scene: the current theme's skybox material, loaded from Resources
// (Skyboxes/<theme asset name>, or its 512px version) and kept until unloaded.
public class SkyboxRenderer : MonoBehaviour
{
	const string SKYBOX_PATH = "/Skyboxes/";

	static readonly Dictionary<int, Material> loaded = new Dictionary<int, Material>();

	public static Material LoadFromResources(int themeIndex, bool lowRes)
	{
		Material skybox;
		if (!loaded.TryGetValue(themeIndex, out skybox) || skybox == null)
		{
			string path = Global.ResourceRoot + SKYBOX_PATH + ThemeInfoSet.instance.data[themeIndex].name + (lowRes ? "_512" : "");
			skybox = Resources.Load<Material>(path);
			loaded[themeIndex] = skybox;
		}
		return skybox;
	}

	public static void Unload(int themeIndex)
	{
		Material skybox;
		if (loaded.TryGetValue(themeIndex, out skybox))
		{
			if (RenderSettings.skybox == skybox)
				RenderSettings.skybox = null;
			if (skybox != null)
				Resources.UnloadAsset(skybox);
			loaded.Remove(themeIndex);
		}
	}

	void Start()
	{
		RenderSettings.skybox = LoadFromResources(ThemeInfo.currentIndex, false);
	}
}
