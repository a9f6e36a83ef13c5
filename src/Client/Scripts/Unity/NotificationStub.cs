/*
 * Displays one notification in a pooled slot. Show binds a Notification, subscribes to its update
 * and remove events, fills the icon and texts, activates the object and plays Appear. When the
 * notification is removed, the stub unsubscribes, clears notification and either plays Dismiss or
 * deactivates at once. OnDisable with no notification then resets the icon sprites and raises
 * onRemoved so the owning area can reclaim the slot. Taps raise onSelected and run the
 * notification's tap action.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

using Notification = DraranorMessages.Notification;

[DefaultExecutionOrder(-2)]
public class NotificationStub : MonoBehaviour {
	private Image image;
	private Image sdfImage;
	private Image currentImage;
	private Sprite defaultImageSprite;
	private Text message;
	private Text tapMessage;
	private Button stubButton;
	private Button dismissButton;
	[NonSerialized] public Notification notification;

	private Animator anim;

	public event Action<NotificationStub> onRemoved;
	public event Action<NotificationStub> onSelected;

	private void Awake() {
		anim = GetComponent<Animator>();

		var root = transform.Find("Root");

		image = root.Find("Image").GetComponent<Image>();
		defaultImageSprite = image.sprite;
		sdfImage = root.Find("SDFImage").GetComponent<SdfImage>() as Image;

		message = root.Find("Text").GetComponent<Text>();
		tapMessage = root.Find("TapText").GetComponent<Text>();

		stubButton = root.GetComponent<Button>();
		dismissButton = root.Find("Close").GetComponent<Button>();

		stubButton.onClick.AddListener(OnSelected);
		// The close button removes the notification from DraranorMessages, not just this view.
		dismissButton.onClick.AddListener(delegate { Dismiss(); });
	}

	void OnEnable() { Translation.onUpdateTranslationTable += RefreshTranslations; }
	void OnDisable() {
		Translation.onUpdateTranslationTable -= RefreshTranslations;

		// NotificationStub been despawned if its notification is not set
		if (notification != null) { return; }

		// Reset so a reused stub does not show the previous notification's fetched sprite.
		image.sprite = defaultImageSprite;
		sdfImage.sprite = null;

		if (onRemoved != null) { onRemoved(this); }
	}

	void OnDestroy() {
		if (notification != null) {
			notification.onRemove -= OnNotificationRemoved;
			notification.onUpdate -= OnNotificationUpdated;
		}
	}

	public void Show(Notification note) {
		notification = note;
		notification.onRemove += OnNotificationRemoved;
		notification.onUpdate += OnNotificationUpdated;

		OnNotificationUpdated();

		gameObject.SetActive(true);

		anim.ResetTrigger("Dismiss");
		anim.SetTrigger("Appear");
	}

	private void RefreshTranslations() {
		if (this == null) { return; } // This is here NOT as optimization but to fix a strange bug.
		if (notification == null) { return; }

		message.text = notification.GetTitle();
		tapMessage.text = notification.GetSubTitle();
	}

	private void OnNotificationUpdated() {
		// Unity's == reports a destroyed stub as null, and event subscribers may still call in
		// after destruction.
		if (this == null) { return; }
		if (notification == null) { return; }

		var icon = notification.icon;
		var useSdf = icon.sdf;

		currentImage = useSdf ? sdfImage : image;
		currentImage.color = icon.color;

		// Both images start hidden; only the chosen one is re-enabled once its sprite arrives, or
		// the default image when there is no URL.
		sdfImage.enabled = false;
		image.enabled = false;

		RefreshTranslations();

		dismissButton.gameObject.SetActive(!notification.persist);

		// When fetching a texture, store a copy of the notif so that we are always keeping the last request
		// self updating (otherwise the texture could be assigned but it would no longer show the right notif)
		var self = notification;

		if (!string.IsNullOrEmpty(notification.icon.url)) {
			DraranorMessages.imageCache.FetchSprite(notification.icon.url, delegate (Sprite sprite) {
				// A late sprite is dropped if the stub was destroyed or rebound to another
				// notification meanwhile.
				if (this == null || notification != self) { return; }

				if (sprite != null) { currentImage.sprite = sprite; }
				currentImage.enabled = true;
			});
		} else {
			image.enabled = true;
		}
	}

	private void OnNotificationRemoved() {
		if (this == null) { return; }

		if (notification != null) {
			notification.onRemove -= OnNotificationRemoved;
			notification.onUpdate -= OnNotificationUpdated;
		}

		notification = null;

		if (isActiveAndEnabled) {
			anim.SetTrigger("Dismiss");
		}
		else {
			// Unity does not call OnDisable on a component that is not active and enabled, so it
			// is called directly to still reset the sprites and raise onRemoved.
			gameObject.SetActive(false);
			OnDisable();
		}
	}

	public void Dismiss(bool removeNotification = true) {
		if (notification == null || notification.persist) { return; }

		if (notification.onDismiss != null) { notification.onDismiss(); }

		// With false, only notification.OnRemove() runs and DraranorMessages keeps the entry; the
		// area uses this to bump a lower-priority stub.
		if (removeNotification) {
			DraranorMessages.RemoveNotification(notification.id);
		}
		else {
			notification.OnRemove();
		}
	}

	private void OnSelected() {
		// onSelected fires even for an unbound stub; autoCancel then removes the notification
		// after its tap action has run.
		if (onSelected != null) { onSelected(this); }

		if (notification == null) { return; }
		if (notification.onTap != null) { notification.onTap(); }
		if (notification.autoCancel) { DraranorMessages.RemoveNotification(notification.id); }
	}

	public void EnableInteraction(bool enable) {
		stubButton.interactable = dismissButton.interactable = enable;
	}
}
