using UnityEngine;

// The backdrop on the shop diorama's sky ring: an image from Resources (<ResourceRoot>/Backdrops/<name>,
// raw image bytes), the theme's one set by the shop in OverrideImageName before Refresh.
public class DioramaBackgroundLoader : BaseAsyncResourceTextureLoader
{
	protected override string GetResourceFormat()
	{
		return Global.ResourceRoot + "/Backdrops/{0}";
	}

	protected override string GetShaderName()
	{
		return "Unlit/Texture";
	}

	// Loads the image again, after OverrideImageName changed.
	public void Refresh()
	{
		Start();
	}
}
