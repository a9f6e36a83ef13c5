using UnityEngine;
using UnityEngine.UI;

// The world map of themes along the road: each location opens at its distance travelled. It opens on one
// location (themeOnOpen, which the shop compares with its own choice), and shows the miles gained outside
// a run (purchases, mission rewards): the locations they reach are unlocked (ThemeMapDatabase) and saved.
public class WorldMap : MonoBehaviour
{
	public static WorldMap instance;

	public int themeOnOpen = -1;

	[SerializeField] GameObject mapScreen = null;
	[SerializeField] Text locationLabel = null;
	[SerializeField] Text distanceLabel = null;
	[SerializeField] Button closeButton = null;
	[SerializeField] float distanceCountTime = 1.5f;

	float shownDistance;
	float countFrom;
	float countTime;

	void Awake()
	{
		instance = this;

		if (closeButton != null)
			closeButton.onClick.AddListener(Close);

		if (mapScreen != null)
			mapScreen.SetActive(false);
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	public void OpenMap(int mapIndex)
	{
		ThemeMapDatabase.MapLocation[] locations = ThemeMapDatabase.instance.content;
		themeOnOpen = Mathf.Clamp(mapIndex, 0, locations.Length - 1);

		if (locationLabel != null)
			locationLabel.text = Translation.Get(locations[themeOnOpen].theme.themeUIname);

		shownDistance = countFrom = GameData.GetTravelledDistanceTotal();
		countTime = distanceCountTime;
		ShowDistance(shownDistance);

		if (mapScreen != null)
			mapScreen.SetActive(true);
	}

	// The miles (already added to the save game) are applied: the map counts up from where it last stood to
	// the total and opens on the furthest location reached.
	public void ShowDistanceFromPurchase(float miles)
	{
		float from = GameData.GetAppliedDistanceTotal();

		ThemeMapDatabase.ApplyDistanceUpdate();
		GameData.Save(false);

		OpenMap(ThemeMapDatabase.instance.GetIndexOfLastUnlockedTheme());

		countFrom = Mathf.Min(from, GameData.GetTravelledDistanceTotal() - miles);
		countTime = 0f;
		ShowDistance(countFrom);

		if (Fader.instance != null)
			Fader.instance.FadeIn(0.25f, true);
	}

	void Update()
	{
		if (countTime >= distanceCountTime)
			return;

		countTime += Time.unscaledDeltaTime;
		float total = GameData.GetTravelledDistanceTotal();
		ShowDistance(Mathf.Lerp(countFrom, total, countTime / distanceCountTime));
	}

	void ShowDistance(float distance)
	{
		shownDistance = distance;

		if (distanceLabel != null)
			distanceLabel.text = Mathf.FloorToInt(distance).ToString();
	}

	void Close()
	{
		countTime = distanceCountTime;

		if (mapScreen != null)
			mapScreen.SetActive(false);
	}
}
