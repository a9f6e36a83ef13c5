using UnityEngine;
using UnityEngine.UI;

// The HUD's screen while a run is on (HUDManager's "GameScreen" child). It flashes what a pickup gave
// ("PickupText", with its label in "PickupText/Text") for a moment of real time.
public class GameScreen : MonoBehaviour
{
	const float PICKUP_TEXT_DURATION = 2f;

	public static GameScreen instance;

	GameObject pickupText;
	Text pickupLabel;
	Animator pickupAnimator;
	float pickupTextHideAt;

	void Awake()
	{
		instance = this;
		Transform root = transform.Find("PickupText");
		pickupText = root.gameObject;
		pickupLabel = root.Find("Text").GetComponent<Text>();
		pickupAnimator = root.GetComponent<Animator>();
		pickupText.SetActive(false);
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	public void DisplayPickupText(string text)
	{
		pickupLabel.text = text;
		pickupText.SetActive(true);
		if (pickupAnimator != null)
			pickupAnimator.SetTrigger("Show");
		pickupTextHideAt = Time.unscaledTime + PICKUP_TEXT_DURATION;
	}

	void Update()
	{
		if (pickupText.activeSelf && Time.unscaledTime >= pickupTextHideAt)
			pickupText.SetActive(false);
	}
}
