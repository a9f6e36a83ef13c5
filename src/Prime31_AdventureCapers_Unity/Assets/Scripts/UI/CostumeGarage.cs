/*
 * Drives the costume garage screen. Setup loads the costume data set, keeps only unlocked
 * costumes, orders them by set and then by index, and builds one bookmark tab per set. The drag
 * list, the bookmark tabs and the preview rack all move the shared costumeIndex, and each move
 * goes through UpdateState to refresh the name plate, the Equip/Play button and the highlighted
 * tab. Equipping writes the choice to GameData and saves it. Play equips, then loads scene 1 and
 * starts the game intro once the fade finishes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System;
using System.Linq;
using System.Collections.Generic;


public class CostumeGarage : MonoBehaviour
{
	/// <summary>
	/// Holds a costume's own index, not a position in garageCostumes, with -1 meaning none. Setup
	/// fills it with the current driver's costume when it is negative, and OnEnable consumes it and
	/// resets it to -1.
	/// </summary>
	public static int showThisCostume = -1;

	/// <summary>
	/// The enum values double as positions in actionObjs, so Equip = 0 and Play = 1 must match the
	/// array order built in Setup.
	/// </summary>
	public enum Action
	{
		None = -1,
		Equip = 0,
		Play
	}

	public SnapListController dragInput;
	public ItemPreviewRack previewRack;
	public GameObject cameraRig;

	/// <summary>
	/// A position within garageCostumes and costumeDisplays, not a costume's own index.
	/// </summary>
	int costumeIndex;
	public CostumeItemInfo[] garageCostumes;
	CostumeInfoSet dataSet;

	// UI
	private Text itemName;
	private Text extraItemInfo;
	private Image itemSetIcon;

	/// <summary>
	/// Filled lazily by GetItemObject as the preview rack asks for slots, so entries stay null
	/// until requested.
	/// </summary>
	CostumePreviewObject[] costumeDisplays;
	CostumePreviewObject costumeDisplay { get { return costumeDisplays[costumeIndex]; } }

	const int ACTION_COUNT = 2;
	GameObject[] actionObjs;
	GameObject actionSetObj;
	GameObject itemPlateObj;
	GameObject inspectObj;
	GameObject stopInspectObj;

	// for donut plating garage
	public Transform bookmarkRootObj;
	public Button bookmarkTabObj;
	// this is dependent on childred being actual bookmarktabs for now
	List<BookmarkTab> bookmarkTabs = new List<BookmarkTab>();
	public ScrollItemFocus scrollFocus;
	CostumeItemInfo SelectedCostume
	{
		get
		{
			return garageCostumes[costumeIndex];
		}
	}

	bool isTransacting = false;
	bool inTransition = false;
	bool setupComplete = false;
	/// <summary>
	/// Starts at -1, below any set SortSet keeps, so the first UpdateState always refreshes the
	/// bookmark tabs.
	/// </summary>
	int lastCostumeSet = -1;

	/// <summary>
	/// The setupComplete guard lets GarageManager.Setup and OnEnable both call this in either
	/// order. Initialize needs dataSet and the button lookups, so it must run after them.
	/// </summary>
	public void Setup()
	{
		if (setupComplete)
			return;

		dataSet = Resources.Load<CostumeInfoSet>(Global.ResourceRoot + "/CostumeSet");

		actionSetObj = transform.Find("Actions").gameObject;
		itemPlateObj = transform.Find("Item").gameObject;

		itemName = transform.Get<Text>("Item/Text");
		itemSetIcon = transform.Get<Image>("Item/Icon");

		GameObject actionEquip = transform.Find("Actions/Equip").gameObject;
		GameObject actionPlay = transform.Find("Actions/Play").gameObject;
		actionObjs = new GameObject[] { actionEquip, actionPlay };

		inspectObj = transform.Find("Inspection/Inspect").gameObject;
		stopInspectObj = transform.Find("Inspection/Back").gameObject;
		inspectObj.GetComponent<Button>().onClick.AddListener(InspectItem);
		stopInspectObj.GetComponent<Button>().onClick.AddListener(StopInspection);

		actionObjs[(int)Action.Play].GetComponent<Button>().onClick.AddListener(OnPlayClicked);
		actionObjs[(int)Action.Equip].GetComponent<Button>().onClick.AddListener(OnEquipClicked);

		Initialize();

		if (showThisCostume < 0)
		{
			showThisCostume = GameData.GetCostume(GameData.GetDriver());
		}

		setupComplete = true;
	}

    /// <summary>
    /// If the requested costume is not among the unlocked ones, costumeIndex keeps whatever value
    /// it last had. Without a request, the list starts at the first item.
    /// </summary>
    void OnEnable()
    {
		if (!setupComplete) Setup();
		
		// if ths is true, we started this garage from the character screen
		if(showThisCostume > -1)
		{
			int costumeIndex = GetIndexOfSeekIndex(garageCostumes, showThisCostume);
			if (costumeIndex > -1)
				this.costumeIndex = costumeIndex;

			showThisCostume = -1;
		}
		else
		{
			costumeIndex = 0;
		}

		int i = bookmarkTabs.FindIndex(x => x.index == garageCostumes[costumeIndex].set);
		scrollFocus.SetIndex(i, false);

		previewRack.gameObject.SetActive(true);
		previewRack.SetItemFocus(costumeIndex);
		cameraRig.SetActive(true);
		UpdateState();
    }

    void OnDisable()
    {
        // While the garage is exiting, the camera rig and preview rack are left as they are.
        if (GarageManager.exiting)
            return;

		DisablePreviewRacks();
    }

    public void DisablePreviewRacks()
    {
        cameraRig.SetActive(false);
		previewRack.gameObject.SetActive(false);
	}

	/// <summary>
	/// Maps a costume index to its position by linear search. For costumes with indices [4, 7, 9],
	/// seeking 7 returns 1 and seeking 5 returns -1.
	/// </summary>
	int GetIndexOfSeekIndex(CostumeItemInfo[] costumes, int desiredCostumeIndex)
	{
		for(int i=0; i<costumes.Length; i++)
		{
			if (costumes[i].index == desiredCostumeIndex)
				return i;
		}

		return -1;
	}

	bool CostumeUnlocked(CostumeItemInfo costume)
	{
		return GameData.GetCostumeUnlocked(costume.index);
	}

	void Initialize()
	{
		CostumeItemInfo[] costsToSort = System.Array.FindAll(dataSet.data, costume => costume.available_store);
		// Only unlocked costumes make up the list.
		garageCostumes = System.Array.FindAll(dataSet.data, costume => CostumeUnlocked(costume));
		garageCostumes = SortSet(garageCostumes);

		costumeDisplays = new CostumePreviewObject[garageCostumes.Length];
		// The rack pulls its position and its preview objects through these callbacks.
		previewRack.Initialize(GetSetProgression, GetItemObject);

		dragInput.onDirectionIncrement = TryIndexCycle;
		dragInput.onFocusClick = InspectItem;

		// for donut plating garage layer management
		int previousSet = -1;
		scrollFocus.ResetItems();
		// Because garageCostumes is sorted by set, a tab is added at the first costume of each new
		// set, and that position becomes the tab's jump target. For sets [0, 0, 2, 3] with 3 theme
		// entries, this adds tabs for set 0 at 0 and set 2 at 2, plus an extra-set tab at 3.
		for (int i = 0; i < garageCostumes.Length; i++)
		{
			if (garageCostumes[i].set > previousSet)
			{
				if (garageCostumes[i].set < ThemeMapDatabase.instance.content.Length)
				{
					previousSet = garageCostumes[i].set;
					AddBookMark(garageCostumes[i].set, i);
				}
				else
				{
					previousSet = garageCostumes[i].set;
					AddExtraSetBookMark(garageCostumes[i].set, i);
				}
			}
		}
	}

	// ensures that the costumes are set out according to the order the appear in their themes
	CostumeItemInfo[] SortSet(CostumeItemInfo[] set)
	{
		// Walks set numbers 0 through dataSet.sets.Length inclusive, so a costume with a set
		// outside that range is dropped. For sets.Length 2, (set 1, index 5), (0, 9), (0, 3)
		// become (0, 3), (0, 9), (1, 5).
		List<CostumeItemInfo> sortedSet = new List<CostumeItemInfo>();

		// plus one for extra set
		for(int i=0; i<dataSet.sets.Length + 1; i++)
		{
			// specify a certain set
			CostumeItemInfo[] allCostumesInSet = System.Array.FindAll(set, data => data.set == i);
			// sort that set by index
			Array.Sort<CostumeItemInfo>(allCostumesInSet, (a, b) => a.index.CompareTo(b.index));
			// stack current set into final sorted costumes
			sortedSet.AddRange(allCostumesInSet);
		}

		return sortedSet.ToArray();
	}

    /// <summary>
    /// Adds the drag progression to the current position, so costumeIndex 3 with progression 0.4
    /// gives 3.4.
    /// </summary>
    float GetSetProgression()
    {
        return costumeIndex + dragInput.progression;
    }

    /// <summary>
    /// Returns null for positions past the list. The driver value is cast to the preview item type.
    /// </summary>
    Transform GetItemObject(int index)
	{
		if (index >= garageCostumes.Length)
			return null;

		CostumePreviewObject g = ItemPreviewSystem.instance.GetPreviewObject((ItemPreviewSystem.ItemType)garageCostumes[index].driver, garageCostumes[index].index) as CostumePreviewObject;
		g.SetInteractible(false);
		costumeDisplays[index] = g;

		// Making every child rigidbody kinematic keeps physics from moving the preview.
		Rigidbody[] physGeo = g.GetComponentsInChildren<Rigidbody>();
		foreach (Rigidbody body in physGeo)
		{
			body.isKinematic = true;
		}

		return g.transform;
	}

	/// <summary>
	/// Clamps instead of wrapping. With 5 costumes at index 4, direction +1 stays at 4 and returns
	/// false, so UpdateState is skipped.
	/// </summary>
	public bool TryIndexCycle(int direction)
	{
		int prev = costumeIndex;
		costumeIndex = Mathf.Clamp(costumeIndex + direction, 0, garageCostumes.Length - 1);

		if (prev == costumeIndex)
			return false;

		UpdateState();
		return true;
	}

	/// <summary>
	/// Hides every loaded display except the selected one and swaps the Inspect button for Back.
	/// StopInspection reverses this, reactivating all loaded displays.
	/// </summary>
	void InspectItem()
	{
		// disable top screen controls
		GarageManager.instance.screenControls.gameObject.SetActive(false);

		InspectItem(true);

		for (int i = 0; i < costumeDisplays.Length; i++)
		{
			if (costumeDisplays[i] != null)
				costumeDisplays[i].gameObject.SetActive(i == costumeIndex);
		}
		inspectObj.SetActive(false);
		stopInspectObj.SetActive(true);
	}

	void StopInspection()
	{
		// enable top screen controls
		GarageManager.instance.screenControls.gameObject.SetActive(true);

		InspectItem(false);
		for (int i = 0; i < costumeDisplays.Length; i++)
		{
			if (costumeDisplays[i] != null)
				costumeDisplays[i].gameObject.SetActive(true);
		}
		inspectObj.SetActive(true);
		stopInspectObj.SetActive(false);
	}

	void UpdateInfoPlate()
	{
		CostumeItemInfo info = SelectedCostume;
		itemName.text = info.label;
		// Set numbers past the theme list get the extra-set icon, the same split Initialize uses
		// for bookmarks.
		if (SelectedCostume.set >= ThemeMapDatabase.instance.content.Length)
		{
			itemSetIcon.sprite = GarageManager.instance.extraSetIcon;
		}
		else
		{
			itemSetIcon.sprite = ThemeMapDatabase.instance.content[info.set].theme.themeIcon;
		}
    }

	void UpdateActionState()
	{
        CostumeItemInfo info = SelectedCostume;
		// Compares against the current driver's equipped costume, not the selected costume's
		// driver.
		if (GameData.GetCostume(GameData.GetDriver()) == info.index)
        {
			SetActionState(Action.Play);
        }
        else
        {
			SetActionState(Action.Equip);
		}
	}

	/// <summary>
	/// Sets the "Active" parameter and also jumps the animator straight to the matching state.
	/// </summary>
	void UpdateBookMarks()
	{
		CostumeItemInfo info = SelectedCostume;
		for (int i = 0; i < bookmarkTabs.Count; i++)
		{
			if (bookmarkTabs[i].index == SelectedCostume.set)
			{
				bookmarkTabs[i].animator.SetBool("Active", true);
				bookmarkTabs[i].animator.Play("Active");
			}
			else
			{
				bookmarkTabs[i].animator.SetBool("Active", false);
				bookmarkTabs[i].animator.Play("Inactive");
			}
		}

		lastCostumeSet = info.set;
	}

	void UpdateState()
	{
		UpdateInfoPlate();
		UpdateActionState();

		// Tabs are touched only when the selection crosses into another set.
		if (SelectedCostume.set != lastCostumeSet)
			UpdateBookMarks();
	}

	public void SetActionState(Action action)
	{
		// Only the button whose position equals the action stays active, so Action.None hides
		// both.
		for (int i = 0; i < ACTION_COUNT; i++)
		{
			// thanks to use of the enum the two actions at play here are mutually exclusive
			actionObjs[i].SetActive(i == (int)action);
		}
	}

	/// <summary>
	/// When on is true, the selected display becomes interactive, dragging pauses and all garage UI
	/// hides. When on is false, each step is reversed.
	/// </summary>
	protected void InspectItem(bool on)
	{
		costumeDisplay.SetInteractible(on);
		dragInput.pause = on;
		ShowCostumeUI(!on);
		GarageManager.instance.ShowCommonUI(!on);
	}

	void ShowCostumeUI(bool show)
	{
		itemPlateObj.SetActive(show);
		actionSetObj.SetActive(show);

		// for donut geometry
		bookmarkRootObj.gameObject.SetActive(show);
	}

	void EnableInteraction(bool enable)
	{
		dragInput.enabled = enable;
		inspectObj.SetActive(enable);
		GarageManager.instance.EnableInteraction(enable);
	}

	// For donut geometry
	void GoToBookmark(int theme, int index)
	{
		costumeIndex = index;

		int i = bookmarkTabs.FindIndex(x => x.index == theme);
		scrollFocus.SetIndex(i, false);

		UpdateState();
	}

    private void AddBookMark(int theme, int index)
    {
		ThemeMapDatabase.MapLocation mapLocation = ThemeMapDatabase.instance.content[theme];
		Sprite icon = mapLocation.theme.themeIcon;
		Color iconBGColor = mapLocation.theme.themeIconBGColor;
		string label = mapLocation.theme.themeUIname;

		// Clones the template tab under the same parent and leaves the template itself untouched.
		GameObject gameObject = Instantiate(bookmarkTabObj.gameObject, Vector3.zero, bookmarkTabObj.transform.rotation, bookmarkTabObj.transform.parent);
		gameObject.transform.Find("BG").GetComponent<Image>().color = iconBGColor;
		gameObject.transform.Find("BG/Icon").GetComponent<Image>().sprite = icon;
		gameObject.transform.Find("BG/Text").GetComponent<Text>().text = Translation.Get(label);
		gameObject.GetComponent<Button>().onClick.AddListener(delegate { GoToBookmark(theme, index); });

		gameObject.gameObject.SetActive(true);
		// The tab keeps the set number so UpdateBookMarks and OnEnable can match it to the
		// selected costume.
		bookmarkTabs.Add(new BookmarkTab(theme, false, gameObject.GetComponent<Animator>()));
		scrollFocus.AddItem(gameObject.transform, true);
	}

    /// <summary>
    /// Same as AddBookMark, but the colour and icon come from GarageManager's extra-set values
    /// instead of a theme.
    /// </summary>
    private void AddExtraSetBookMark(int theme, int index)
    {
		GameObject gameObject = Instantiate(bookmarkTabObj.gameObject, Vector3.zero, bookmarkTabObj.transform.rotation, bookmarkTabObj.transform.parent);
		gameObject.transform.Find("BG").GetComponent<Image>().color = GarageManager.instance.extraSetColor;
		gameObject.transform.Find("BG/Icon").GetComponent<Image>().sprite = GarageManager.instance.extraSetIcon;
		gameObject.transform.Find("BG/Text").GetComponent<Text>().text = Translation.Get("");
		gameObject.GetComponent<Button>().onClick.AddListener(delegate { GoToBookmark(theme, index); });

		gameObject.gameObject.SetActive(true);
		bookmarkTabs.Add(new BookmarkTab(theme, false, gameObject.GetComponent<Animator>()));
		scrollFocus.AddItem(gameObject.transform, true);
	}

	private void OnPlayClicked()
	{
		// OnExit still runs even when the equip is refused.
		OnEquipClicked();
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select, false, false);
		OnExit();
	}

	void OnEquipClicked()
	{
		CostumeItemInfo info = SelectedCostume;
		int item = info.index;

		if (!GameData.GetCostumeAvailable(item))
			return;
		
		EquipCostume(info);
	}

	void EquipCostume(CostumeItemInfo costume)
	{
		if (!GameData.GetCostumeAvailable(costume.index))
			return;

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select, false, false);

		// Stores the costume for its own driver and also makes that driver current, then
		// UpdateState flips the button to Play.
		GameData.SetCostume(costume.driver, costume.index);
		GameData.SetDriver(costume.driver);
		GameData.Save();

		UpdateState();
	}

	void OnExit()
	{
		cameraRig.SetActive(false);
		previewRack.gameObject.SetActive(false);

		// Set before loading so the garages' OnDisable skips its preview teardown. The HUD switch
		// and game intro wait for the fade callback.
		GarageManager.exiting = true;
		GameManager.ConfigureNextScene();

		StartScreen.quickStart = true;
		SceneManager.LoadScene(1);
		inTransition = true;
		Fader.instance.FadeOut(0.25f, true, () => 
		{
			HUDManager.instance.GoToScreen(HUDManager.Screen.Game);
			GameManager.instance.StartGameIntro();
		});
	}
}
