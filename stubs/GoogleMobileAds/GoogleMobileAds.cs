// Stand-in for the Google Mobile Ads (AdMob) banner API (GoogleMobileAds.Api), written from its caller
// BannerAd.cs. No ad network answers here: every banner load fails with a "no fill" message unless a
// test says banners load (BannerView.MakeBannersLoad). A banner is on screen when it was shown and loaded.
using System;

namespace GoogleMobileAds.Api
{
	public enum AdPosition
	{
		Top = 0,
		Bottom = 1,
		TopLeft = 2,
		TopRight = 3,
		BottomLeft = 4,
		BottomRight = 5,
		Center = 6,
	}

	public class AdSize
	{
		public static readonly AdSize Banner = new AdSize(320, 50);

		public readonly int width;
		public readonly int height;

		public AdSize(int width, int height)
		{
			this.width = width;
			this.height = height;
		}
	}

	public class AdRequest
	{
		AdRequest()
		{
		}

		public class Builder
		{
			public AdRequest Build()
			{
				return new AdRequest();
			}
		}
	}

	public class AdFailedToLoadEventArgs : EventArgs
	{
		public string Message { get; set; }
	}

	public class BannerView
	{
		static bool bannersLoad;

		/// <summary>Test hook: from now on banner loads succeed (true) or fail with no fill (false, the default).</summary>
		public static void MakeBannersLoad(bool load)
		{
			bannersLoad = load;
		}

		/// <summary>The banner made last, so that a test can see what the game did with it.</summary>
		public static BannerView lastCreated { get; private set; }

		public event EventHandler<EventArgs> OnAdLoaded;
		public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
		public event EventHandler<EventArgs> OnAdOpening;
		public event EventHandler<EventArgs> OnAdClosed;
		public event EventHandler<EventArgs> OnAdLeavingApplication;

		public readonly string adUnitId;
		public readonly AdSize size;
		public AdPosition position { get; private set; }
		public bool loaded { get; private set; }
		public bool shown { get; private set; }
		public bool destroyed { get; private set; }
		public int loadRequests { get; private set; }

		/// <summary>True when the banner is on screen: shown, loaded and not destroyed.</summary>
		public bool visible
		{
			get { return shown && loaded && !destroyed; }
		}

		public BannerView(string adUnitId, AdSize adSize, AdPosition position)
		{
			this.adUnitId = adUnitId;
			size = adSize;
			this.position = position;
			lastCreated = this;
		}

		public void LoadAd(AdRequest request)
		{
			if (destroyed)
				return;
			loadRequests++;
			if (bannersLoad && !string.IsNullOrEmpty(adUnitId))
			{
				loaded = true;
				OnAdLoaded?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				OnAdFailedToLoad?.Invoke(this, new AdFailedToLoadEventArgs { Message = string.IsNullOrEmpty(adUnitId) ? "Invalid ad unit id" : "No fill" });
			}
		}

		public void Show()
		{
			shown = true;
		}

		public void Hide()
		{
			shown = false;
		}

		public void SetPosition(AdPosition adPosition)
		{
			position = adPosition;
		}

		public void Destroy()
		{
			destroyed = true;
			shown = false;
			loaded = false;
		}
	}
}
