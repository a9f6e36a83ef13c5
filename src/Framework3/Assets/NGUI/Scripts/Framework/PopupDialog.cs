/*
 * Base behaviour for a modal dialog whose outcome is an integer index. Show activates it. Dismiss
 * or DismissWithResult sets the result and sets the Animator's Closed flag, and the close
 * animation calls DisableSelf. OnDisable then fires the matching onResult event, the onClosed
 * callbacks and onPopupDismiss with the open duration. Without an animator controller, the dialog
 * disables at once. A static count rises in OnEnable and falls in OnDisable, so other code can
 * tell whether any dialog is showing.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;

public class PopupDialog : MonoBehaviour {
	static public Action<PopupDialog, int, float> onPopupDismiss;
	static public Action<PopupDialog> onPopupShow = null;
	public event Action<int>	onClosed;
	public UnityEvent[]         onResult;

	private Animator    animator;
	private int         animId_closed;
	private int         result;

	private bool		closing = false;
	private bool		opening = false;
	private float		openTime;
	public float lastOpenDuration { get; private set; }

	public Button firstSelected;
	public bool immediateResult = false;

	protected virtual void Awake() {
		animator = GetComponent<Animator>();
		animId_closed = Animator.StringToHash("Closed");
	}
	
	private static int numberOfActivePopups = 0;
	
	public static bool anInstanceIsActive {
		get {
			return numberOfActivePopups > 0;
		}
	}
	
	protected void OnEnable () {
		numberOfActivePopups += 1;
		openTime = Time.unscaledTime;

		if (onPopupShow != null)
			onPopupShow(this);
	}
	
	protected void OnDisable () {
		if (result >= 0 && onResult != null && result < onResult.Length && onResult[result] != null)
			onResult[result].Invoke();

		if (onClosed != null) onClosed(result);
		// Cleared after each close, so callbacks added by Show run once and do not pile up across
		// shows.
		onClosed = null;

		closing = false;
		opening = false;
		if (firstSelected != null) Gamepad.PopFirstButtonForNavigation();

		float duration = Time.unscaledTime - openTime;

		if (onPopupDismiss != null)
			onPopupDismiss(this, result, duration);

		numberOfActivePopups -= 1;
	}

	protected void Update() {
		if (Input.GetKeyDown(KeyCode.Escape) || Gamepad.GetButtonDown(Gamepad.Button.BACK)) {
			Dismiss();
		}
	}

	// Called by the close animation
	protected void DisableSelf() {
		gameObject.SetActive(false);
	}

	// Closes the dialog, the cancel option if there is one (defaults to result index 0)
	public void Dismiss() {
		if (closing)
			return;

		// Escape, gamepad Back and Dismiss all report result 0, so onResult[0] acts as the cancel
		// action.
		result = 0;
		closing = true;
		if (animator != null && animator.runtimeAnimatorController != null) {
			animator.SetBool(animId_closed, true);
		} else {
			DisableSelf();
		}
	}
	
	// Closes the dialog with the designated result (used as an index into onResult)
	public void DismissWithResult(int result) {
		if (closing)
			return;
		
		this.result = result;
		if (animator != null && animator.runtimeAnimatorController != null) {
			animator.SetBool(animId_closed, true);
			closing = true;
			// With immediateResult, callbacks fire as the close animation starts. Clearing
			// onClosed first stops OnDisable from calling them again.
			if (immediateResult && onClosed != null) {
				Action<int> tmp = onClosed;
				onClosed = null;
				tmp.Invoke(result);
			}
		} else {
			DisableSelf();
		}
	}

	// Shows the dialog with the optional callback param (alternative is to use onResult UnityEvent array)
	public void Show(Action<int> onClosedCallback=null) {
		if (onClosedCallback != null)
			onClosed += onClosedCallback;
		gameObject.SetActive(true);
		if (animator != null) {
			animator.SetBool(animId_closed, false);
		}
		// The opening flag stops a repeated Show from pushing firstSelected twice; OnDisable pops
		// it once.
		if (firstSelected != null && !opening) Gamepad.PushFirstButtonForNavigation(firstSelected);
		opening = true;
		closing = false;
	}

	public void Show() {
		Show(null);
	}
}
