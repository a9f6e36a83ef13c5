/*
 * On a first run, when no distance has been travelled yet, locks the landing screen so the player
 * is guided to play: the start and add buttons are disabled, customization is hidden, the tutorial
 * hand is shown and notifications stop taking input. Once any distance is recorded, enabling the
 * screen changes nothing, and the setup flag limits Setup to once per instance.
 */
using UnityEngine;
using UnityEngine.UI;

public class LandingScreen : MonoBehaviour {

	private bool setup;

	void OnEnable()
    {
		// Locks already applied earlier in the session are not undone here.
		if (GameData.GetTravelledDistanceTotal () > 0) {
			return;			
		}
		else if(!setup){
			Setup();
		}
    }

    void Setup()
    {
        NotificationArea landingNotificationArea = transform.Find("NotificationArea").GetComponent<NotificationArea>();
        GameObject newCustomizationObject = transform.Find("ButtonRow/Customization").gameObject;
        Button startButton = transform.Find("ButtonRow/Start/Empty").GetComponent<Button>();
		Button addButton = transform.Find("ButtonRow/Start/Add").GetComponent<Button>();
		GameObject tutorialHand = transform.Find("ButtonRow/Start/Play/TutorialHand").gameObject;

		startButton.GetComponentInChildren<TweenColor>().enabled = false;
		// The half-transparent icon and the stopped colour tween mark the start button as
		// disabled.
		startButton.transform.Get<Image>("Icon").color = new Color(1, 1, 1, 0.5f);

        newCustomizationObject.SetActive(false);
        startButton.interactable = false;
        addButton.interactable = false;
        tutorialHand.SetActive(true);

        landingNotificationArea.EnableInteraction(false);

		setup = true;
    }
}
