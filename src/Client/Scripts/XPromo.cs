/*
 * Loads a cross-promotion entry from a remote config and turns it into a single in-game
 * notification. The lazily created singleton starts Load, which gets the cloud config, downloads
 * the text at its xpromo URI through a DownloadCache, parses it as JSON and hands this platform's
 * entry to Set. Set stores the fields, raises onUpdatedInfo, fetches the icon sprite, raises the
 * event again when the sprite arrives, and marks the data loaded. RefreshXPromoNotification,
 * hooked to those updates and to translation changes, creates the notification once and refills it
 * in place afterwards.
 */
using UnityEngine;
using System;
using System.Globalization;
using System.Collections.Generic;
using JSON = MiniJSON.Json;
using Notification = DraranorMessages.Notification;
using Popup = DraranorMessages.Popup;

public class XPromo {
	// --------------------------------------------------------------------------------------------

	static XPromo _instance = null;

	// --------------------------------------------------------------------------------------------

	const string Platform = "ANDROID";

	// --------------------------------------------------------------------------------------------

	private static DownloadCache cache;

	public Action onUpdatedInfo;
	DateTime availableDate;
	string availableMsg;
	string unavailableMsg;

	private XPromo() {
		cache = new DownloadCache("xpromo", true);
	}

	// --------------------------------------------------------------------------------------------

	public const int version = 1;

	public bool loaded = false;

	public static XPromo instance {
		get {
			if (_instance == null) {
				_instance = new XPromo();
				// Load only starts asynchronous fetches, so the returned instance may not be
				// loaded yet.
				_instance.Load();
			}
			return _instance;
		}
	}

	public string url { get; private set; }
	public string game { get; private set; }
	public string studio { get; private set; }
	public string analyticsTag { get; private set; }
	public string bodyMsg {
		get {
			return available ? availableMsg : unavailableMsg;
		}
	}
	public string iconURL { get; private set; }
	public string promoImageURL { get; private set; }
	public Sprite xPromoSprite;
	/// <summary>
	/// A missing available_date leaves MinValue, which counts as available; any other date is
	/// compared to local now.
	/// </summary>
	public bool available
	{ get { return (availableDate == DateTime.MinValue) ? true : (availableDate < DateTime.Now); } }

	// --------------------------------------------------------------------------------------------

	void Set(Dictionary<string, object> dict) {
		object result;
		// An entry with a newer version than this code is ignored whole; the version must be boxed
		// as a long for the unboxing cast to succeed.
		if (dict.TryGetValue("version", out result) && (long)result > version) { return; }
		url = dict.TryGetValue("url", out result) ? (result as string) : null;
		game = dict.TryGetValue("game_name", out result) ? (result as string) : null;
		studio = dict.TryGetValue("studio_name", out result) ? (result as string) : "Draranor Games";
		analyticsTag = dict.TryGetValue("analytics_tag", out result) ? (result as string) : null;
		iconURL = dict.TryGetValue("icon_url", out result) ? (result as string) : null;
		promoImageURL = dict.TryGetValue("promo_image_url", out result) ? (result as string) : null;
		// Parsed as year-month-day in the invariant culture; a value that is present but not in
		// that form makes ParseExact throw.
		availableDate = dict.TryGetValue("available_date", out result) ?
			DateTime.ParseExact(result as string, "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.MinValue;
		availableMsg = dict.TryGetValue("available_msg", out result) ? (result as string) : "XXX";
		unavailableMsg = dict.TryGetValue("unavailable_msg", out result) ? (result as string) : "XXX";
		// When present, body_msg overrides both the available and the unavailable message.
		if (dict.TryGetValue("body_msg", out result)) {
			availableMsg = unavailableMsg = result as string;
		}

		// The fields above are already overwritten when this returns early, but loaded keeps its
		// previous value and no event fires.
		if (
			string.IsNullOrEmpty(url)
			||
			string.IsNullOrEmpty(game)
			||
			string.IsNullOrEmpty(analyticsTag)
			||
			string.IsNullOrEmpty(iconURL)
		) { return; }

		// This first raise happens before loaded is set, so a handler that checks loaded, such as
		// RefreshXPromoNotification, ignores it on an initial load.
		if (onUpdatedInfo != null)
			onUpdatedInfo();
		//Load the xpromo Icon - saturate in the the config and load this first

		cache.FetchSprite(iconURL, delegate (Sprite Sprite) {
			xPromoSprite = Sprite;
			if (onUpdatedInfo != null)
				onUpdatedInfo();
		});

		loaded = true;
	}

	// --------------------------------------------------------------------------------------------

	void Load() {
		if (string.IsNullOrEmpty(Platform)) { return; }

		CloudConfig.GetCurrent(delegate (CloudConfig config) {
			if (config == null || string.IsNullOrEmpty(config.xpromoconfigUri)) { return; }

			cache.FetchText(config.xpromoconfigUri, delegate (string text) {
				if (string.IsNullOrEmpty(text)) { return; }

				var dict = JSON.Deserialize(text) as Dictionary<string, object>;
				object value;
				if (dict != null && dict.TryGetValue(Platform, out value)) {
					Set(value as Dictionary<string, object>);
				}
			});
		});
	}

	// --------------------------------------------------------------------------------------------

	public void FillNotification(Notification note) {
		var shareTranslation = "t9n:notification.expand";
		// {0} is the game name and {1} the availability date in the current culture's short
		// format; the body is fixed at fill time and changes only on the next refill.
		var body = string.Format(Translation.Str(bodyMsg), game, availableDate.ToShortDateString());
		var id = "PLAY_XPROMO";
		// This id replaces any id the caller assigned beforehand.
		note.id = id;
		note.onTap = delegate {
			var popup = new Popup();
			popup.head = game;
			popup.body = body;
			popup.icon.url = (promoImageURL != null)? promoImageURL: iconURL;
			popup.icon.color = Color.white;
			popup.icon.sdf = false;
			// The buttons are chosen at tap time, so a date passed after the last refill already
			// offers the link button.
			if (available) {
				popup.buttons = new Popup.ButtonInfo[] {
					new Popup.ButtonInfo { label = Translation.Get("startscreen.xPromotion.no"),
						action = delegate { Analytics.NotificationOffer(analyticsTag, false); }
					},
					new Popup.ButtonInfo { label = Translation.Get("startscreen.xPromotion.yes"),
						action = delegate { Analytics.NotificationOffer(analyticsTag, true);
							Application.OpenURL(url); }
					},
				};
			}
			else {
				popup.buttons = new Popup.ButtonInfo[] {
					new Popup.ButtonInfo { label = Translation.Get("popup.okay"),
						action = delegate { }
					},
				};
			}
				
			DraranorMessages.ShowPopup(popup);
		};
		note.title = game;
		note.sub = shareTranslation;
		note.icon.url = iconURL;
		note.icon.color = Color.white;
		note.icon.sdf = false;
		note.persist = false;
	}

	private static Notification xpromoNotification;

	public static void SetupXPromoNotification() {
		// Reading instance here also starts the lazy load.
		instance.onUpdatedInfo += RefreshXPromoNotification;
		Translation.onUpdateTranslationTable += RefreshXPromoNotification;
		RefreshXPromoNotification();
	}

	public static void RefreshXPromoNotification() {
		if (!instance.loaded) {
			return;
		}
		// The first call after loading creates and registers the notification; later calls refill
		// the same object and call its OnUpdate.
		if (xpromoNotification == null) {
			var ownerNote = new Notification();
			ownerNote.id = "XPROMO";
			instance.FillNotification(ownerNote);
			DraranorMessages.AddNotification(ownerNote);
			xpromoNotification = ownerNote;
		} else {
			instance.FillNotification(xpromoNotification);
			xpromoNotification.OnUpdate();
		}
	}
}
