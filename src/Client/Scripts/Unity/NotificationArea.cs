/*
 * Shows DraranorMessages notifications in a fixed pool of child stubs stacked top to bottom.
 * CheckNotifications fills free stubs from the current list, and OnNotificationAdded places new
 * ones as they arrive; when every stub is busy, AddStub bumps a lower-priority one instead. When a
 * stub reports its removal, the stubs below shift up one slot and Update runs a refill refillDelay
 * seconds later. Until the user taps or dismisses a stub, a hint animation is triggered every 7
 * seconds.
 */
using UnityEngine;
using System.Collections.Generic;

using Notification = DraranorMessages.Notification;

[DefaultExecutionOrder(-1)]
public class NotificationArea : MonoBehaviour {
	private NotificationStub[] notifications;
	/// <summary>
	/// Shown stubs in slot order; the stub at index i is always drawn at slot i.
	/// </summary>
	private List<NotificationStub> stubsShown;
	public bool empty;

	private Animator tapHint;

	public float refillDelay = 0.15f;

	private bool userInteracted;

	private bool bCheckNotifications;
	private float refillTime;

	private float timeSinceNotificationAppeared;

	private void Awake() {
		notifications = transform.Find("Root").GetComponentsInChildren<NotificationStub>(true);
		stubsShown = new List<NotificationStub>(notifications.Length);
		tapHint = GetComponent<Animator>();
	}

	private void Start() {
		foreach (var ns in notifications) {
			ns.gameObject.SetActive(false);
			ns.onRemoved += OnStubRemoved;
			ns.onSelected += OnStubSelected;
		}

		CheckNotifications();
	}

	private void OnEnable() {
		CheckNotifications();

		DraranorMessages.notificationAdded += OnNotificationAdded;
	}

	private void OnDisable() {
		DraranorMessages.notificationAdded -= OnNotificationAdded;
	}

	private void Update() {
		UpdateHint();

		// Each removal pushes refillTime later, so several quick removals lead to a single refill.
		if (bCheckNotifications && Time.time > refillTime) {
			CheckNotifications();
			bCheckNotifications = false;
		}
	}

	private void UpdateHint() {
		if (stubsShown.Count == 0 || userInteracted) {
			return;
		}

		// Unscaled time keeps the hint timer running even when the time scale is zero.
		timeSinceNotificationAppeared += Time.unscaledDeltaTime;
		const float HINT_FREQUENCY = 7;

		if (timeSinceNotificationAppeared > HINT_FREQUENCY) {
			timeSinceNotificationAppeared = 0;

			if (tapHint) { tapHint.SetTrigger("ShowHint"); }
		}
	}

	private NotificationStub FindStubForNotification(Notification notification) {
		return System.Array.Find(notifications, stub => (stub.notification == notification));
	}

	private void CheckNotifications() {
		var notes = DraranorMessages.GetNotifications(true);

		if (notes == null || notes.Length == 0) {
			empty = true;
			return;
		}

		foreach (var notification in notes) {
			// Notifications already bound to a stub are skipped; a null from AddStub means no slot
			// was free, so the rest wait for a later refill.
			if (FindStubForNotification(notification) != null) {
				continue;
			}

			if (AddStub(notification) == null) {
				break;
			}
		}
	}

	private void OnNotificationAdded(Notification notification) {
		// A destroyed component still held by the static event compares equal to null under
		// Unity's ==.
		if (this != null && isActiveAndEnabled) {
			AddStub(notification);
		}
	}

	private void SetStubPosition(NotificationStub stub, int slot) {
		var transform = stub.transform as RectTransform;
		var height = transform.sizeDelta.y;
		// With an 80-unit height, slot 0 is centered at y -40 and slot 2 at -(40 + 160) = -200.
		var position = height / 2 + height * slot;

		transform.anchoredPosition = new Vector2(transform.anchoredPosition.x, -position); // Yes, it's inverted. WHATEVAH
	}

	private NotificationStub AddStub(Notification notification) {
		var ns = System.Array.Find(notifications, n => (!n.gameObject.activeSelf));

		// With the pool full, the shown stub with the lowest priority that still ranks below the
		// new notification is dismissed but kept in DraranorMessages, and null is returned so the
		// new one waits for a refill. If no stub ranks lower, the new notification is not shown.
		if (ns == null) {
			NotificationStub toRemove = null;

			for (var i = stubsShown.Count - 1; i >= 0; i--) {
				var stub = stubsShown[i];
				if (stub.notification == null) { continue; }

				if (stub.notification.priority < notification.priority) {
					if (toRemove == null || toRemove.notification.priority > stub.notification.priority) {
						toRemove = stub;
					}
				}
			}

			if (toRemove != null) {
				toRemove.Dismiss(false);
				return null;
			}
		}

		if (ns != null) {
			empty = false;
			SetStubPosition(ns, stubsShown.Count);
			stubsShown.Add(ns);
			ns.Show(notification);
		}

		return ns;
	}

	private void OnStubRemoved(NotificationStub stub) {
		userInteracted = true;

		var index = stubsShown.IndexOf(stub);

		stubsShown.RemoveAt(index);

		// Stubs after the removed one move up one slot, so list index and slot stay equal.
		for (; index < stubsShown.Count; index++) {
			SetStubPosition(stubsShown[index], index);
		}

		bCheckNotifications = true;
		refillTime = Time.time + refillDelay;
	}

	private void OnStubSelected(NotificationStub stub) {
		userInteracted = true;
	}

	public void EnableInteraction(bool enable) {
		foreach (var ns in notifications) {
			ns.EnableInteraction(enable);
		}
	}
}
