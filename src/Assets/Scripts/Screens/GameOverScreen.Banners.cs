using UnityEngine;

// The game-over screen's banner slots: its "BannerSystem" child. The first time the screen shows in a run
// the system is filled (BannerSystem.FillComplete): the banners of the server's messages
// (DraranorMessages.GetBanners) are made from the system's "Templates" by their template's handler and the
// eligible ones go into the slots. A "Promo" banner taps through to its message's action, takes the
// message's "background" colour and shows its "icon" image, fetched from the server.
public partial class GameOverScreen
{
	static bool templateHandlersAdded;

	BannerSystem bannerSystem;
	bool bannersFilled;

	void BindBanners()
	{
		bannerSystem = transform.Find("BannerSystem").GetComponent<BannerSystem>();
		// The child wakes after this screen's OnEnable, which fills it: set it up first.
		bannerSystem.Awake();
		if (!templateHandlersAdded)
		{
			templateHandlersAdded = true;
			BannerSystem.AddTemplateHandler("Promo", AddPromoBanner);
		}
	}

	void FillBanners()
	{
		if (bannersFilled)
			return;
		bannersFilled = true;
		bannerSystem.FillComplete();
	}

	static BannerSystem.Banner AddPromoBanner(DraranorMessages.Banner message, BannerSystem system)
	{
		BannerSystem.Banner banner = system.AddBanner(BannerSystem.BannerType.Promo, message.id, message.action);
		Color background;
		if (message.colors.TryGetValue("background", out background))
			banner.SetBannerColor(background);
		DraranorMessages.ImageInfo icon;
		if (message.images.TryGetValue("icon", out icon) && !string.IsNullOrEmpty(icon.url))
		{
			DraranorMessages.imageCache.FetchSprite(icon.url, sprite =>
			{
				if (sprite != null && banner.root != null)
					banner.SetButtonIcon(sprite, icon.color);
			});
		}
		return banner;
	}
}
