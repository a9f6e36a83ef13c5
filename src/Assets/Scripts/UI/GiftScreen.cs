using UnityEngine;
using UnityEngine.UI;

// The end-of-run gift (HUDManager's "GiftCollectScreen" and "PresentCollectScreen" children). HUDManager
// fades out, sets the mode and shows it: the seasonal daily gift (more coins each day of an unbroken
// streak), the special prize collected on the road, or (the mode it is in otherwise) the present that is
// due every 6 hours. Opening it ("OpenButton") hands the coins over, saves and flies them to the HUD's
// counter; "ContinueButton" goes on to the game-over screen.
public class GiftScreen : MonoBehaviour
{
	public enum Mode
	{
		GSM_PRESENT,
		GSM_DAILY_GIFT,
		GSM_SPECIAL_PRIZE
	}

	// The coins of each kind of gift (the amounts CoinBlinger has an animation for).
	static readonly int[] presentCoins = { 20, 25, 50, 75, 100 };
	static readonly int[] dailyGiftCoins = { 20, 25, 50, 75, 100 };
	const int SPECIAL_PRIZE_COINS = 200;

	static Mode mode = Mode.GSM_PRESENT;

	Text title;
	Text amount;
	Button openButton;
	Button continueButton;

	public static void SetMode(Mode newMode)
	{
		mode = newMode;
	}

	void Awake()
	{
		title = transform.Find("Title").GetComponent<Text>();
		amount = transform.Find("Amount").GetComponent<Text>();
		openButton = transform.Find("OpenButton").GetComponent<Button>();
		continueButton = transform.Find("ContinueButton").GetComponent<Button>();
		openButton.onClick.AddListener(Open);
		continueButton.onClick.AddListener(Continue);
	}

	void OnEnable()
	{
		switch (mode)
		{
			case Mode.GSM_DAILY_GIFT: title.text = Translation.Get("gift.daily"); break;
			case Mode.GSM_SPECIAL_PRIZE: title.text = Translation.Get("gift.specialprize"); break;
			default: title.text = Translation.Get("gift.present"); break;
		}
		amount.gameObject.SetActive(false);
		openButton.gameObject.SetActive(true);
		continueButton.gameObject.SetActive(false);
		Gamepad.SetFirstButtonForNavigation(openButton);

		if (Fader.instance != null)
			Fader.instance.FadeIn(0.2f, true);
	}

	// Left (or the game closed on it): the next gift is the present unless HUDManager says otherwise.
	void OnDisable()
	{
		mode = Mode.GSM_PRESENT;
	}

	// Hands the gift over: the coins are the player's from now on, whatever happens to the animation.
	int Give()
	{
		int coins;
		switch (mode)
		{
			case Mode.GSM_DAILY_GIFT:
				// The streak so far (broken by a missed day or a new season), then today's present counts.
				int streak = GameData.GetPresentsForSeasonCollectedStreak();
				coins = dailyGiftCoins[Mathf.Min(streak, dailyGiftCoins.Length - 1)];
				GameData.SetPresentForSeasonCollected();
				break;
			case Mode.GSM_SPECIAL_PRIZE:
				coins = SPECIAL_PRIZE_COINS;
				GameData.AddPrizeCollected();
				SpecialPrize.PrizeGiven();
				break;
			default:
				coins = presentCoins[Random.Range(0, presentCoins.Length)];
				GameData.SetPresentCollected();
				break;
		}
		GameData.AddPresentCoins(coins);
		GameData.Save();
		return coins;
	}

	void Open()
	{
		int coins = Give();
		openButton.gameObject.SetActive(false);
		amount.text = "+" + coins;
		amount.gameObject.SetActive(true);
		continueButton.gameObject.SetActive(true);
		Gamepad.SetFirstButtonForNavigation(continueButton);

		if (CoinBlinger.instance != null)
			CoinBlinger.instance.SpawnBling(Vector3.zero, coins);
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
	}

	void Continue()
	{
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		HUDManager.instance.GoToScreen(HUDManager.Screen.GameOver);
	}
}
