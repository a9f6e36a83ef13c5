/*
 * Shows a browsable carousel of the player's unlocked vehicles and lets the player equip one or
 * start a game with it. Setup loads the vehicle set, wires the buttons and builds one bookmark tab
 * per set, and OnEnable calls it before choosing which vehicle to focus. The preview rack pulls
 * the camera position from GetSetProgression and spawns vehicles through GetItemObject, while drag
 * input moves vehicleIndex through TryIndexCycle. UpdateState then refreshes the name plate, the
 * Equip/Play button and the bookmark tabs. Play equips the vehicle, loads the game scene and fades
 * to the game screen.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

public class VehicleGarage : MonoBehaviour
{
    /// <summary>
    /// Holds a VehicleInfo.index value, not a position in garageVehicles, for the vehicle to focus
    /// on the next OnEnable; -1 means no request. On the first Setup it is filled with the equipped
    /// vehicle, and OnEnable resets it to -1 once it has been used.
    /// </summary>
    public static int showThisVehicle = -1;
	public SnapListController dragInput;
    public ItemPreviewRack previewRack;
    public GameObject cameraRig; 
    /// <summary>
    /// Position in garageVehicles of the focused vehicle; the same number indexes vehicleDisplays
    /// and the preview rack's slot.
    /// </summary>
    private int vehicleIndex;
    /// <summary>
    /// Replaced in Initialize by the unlocked vehicles in display order, so values assigned in the
    /// inspector do not survive.
    /// </summary>
    public VehicleInfo[] garageVehicles;
    private VehicleInfoSet dataSet;
    protected Text itemName;
    protected Text extraItemInfo;
    protected Image itemSetIcon;
	/// <summary>
	/// Runs parallel to garageVehicles; an entry stays null until the rack asks for that slot
	/// through GetItemObject, so every loop over it checks for null.
	/// </summary>
	protected VehiclePreviewObject[] vehicleDisplays;
    /// <summary>
    /// Must equal the length of actionObjs and the number of Action values other than None.
    /// </summary>
    private const int ACTION_COUNT = 2;
    protected GameObject[] actionObjs;
    protected GameObject actionSetObj;
    protected GameObject itemPlateObj;
    protected GameObject inspectObj;
    protected GameObject stopInspectObj;
    protected List<BookmarkTab> bookmarkTabs = new List<BookmarkTab>();
    public Transform bookmarkRootObj;
    public Button bookmarkTabObj;
    public ScrollItemFocus scrollFocus;
    /// <summary>
    /// Set of the vehicle the tabs were last refreshed for; SortSets keeps only non-negative sets,
    /// so the starting -1 forces the first UpdateState to refresh them.
    /// </summary>
    private int lastVehicleSet = -1;
    private bool isTransacting;
    private bool inTransition;
    /// <summary>
    /// Equip (0) and Play (1) are used directly as indices into actionObjs, so the order of the two
    /// arrays must match.
    /// </summary>
    public enum Action { None = -1, Equip, Play } 
    /// <summary>
    /// Null until GetItemObject has spawned the object for the current slot.
    /// </summary>
    private VehiclePreviewObject vehicleDisplay { get { return vehicleDisplays[vehicleIndex]; } }

    private bool setupComplete;
	public void Setup()
    {
        // Setup is public and also called from OnEnable; running it twice would add the button
        // listeners and bookmark tabs a second time.
        if (setupComplete) return;

        dataSet = Resources.Load<VehicleInfoSet>(Global.ResourceRoot + "/VehicleSet");
      	actionSetObj = transform.Find("Actions").gameObject;
        itemPlateObj = transform.Find("Item").gameObject;
		itemName = transform.Get<Text>("Item/Text");
		itemSetIcon = transform.Get<Image>("Item/Icon");

        GameObject equip = transform.Find("Actions/Equip").gameObject;
        GameObject play = transform.Find("Actions/Play").gameObject;
        actionObjs = new GameObject[] { equip, play };
        inspectObj = transform.Find("Inspection/Inspect").gameObject;
        stopInspectObj = transform.Find("Inspection/Back").gameObject;
        inspectObj.GetComponent<Button>().onClick.AddListener(InspectItem);
        stopInspectObj.GetComponent<Button>().onClick.AddListener(StopInspection);
        actionObjs[(int)Action.Play].GetComponent<Button>().onClick.AddListener(OnPlayClicked);
        actionObjs[(int)Action.Equip].GetComponent<Button>().onClick.AddListener(OnEquipClicked);
        // Initialize reads dataSet, so it must run after the resource load above.
        Initialize();
		// Applies only when nothing requested a vehicle, so the first opening focuses the vehicle
		// currently equipped.
		if(showThisVehicle < 0) showThisVehicle = GameData.GetVehicle();
        setupComplete = true;
	}

    private void OnEnable()
    {
        if (!setupComplete) Setup();
        if (showThisVehicle > -1)
        {
            // Converts the requested vehicle's index into its garage position; a vehicle that is
            // not unlocked is not found, and vehicleIndex keeps its old value.
            int seekIndex = GetIndexOfSeekIndex(garageVehicles, showThisVehicle);
            if (seekIndex > -1) vehicleIndex = seekIndex;
            showThisVehicle = -1;
        }
        else
        {
            // Without a request, every later opening starts at the first vehicle in display order.
            vehicleIndex = 0;
        }
        // Scrolls the tab list to the tab for the focused vehicle's set; FindIndex gives -1 when
        // no tab matches.
        int scrollIndex = bookmarkTabs.FindIndex(x => x.index == garageVehicles[vehicleIndex].set);
        scrollFocus.SetIndex(scrollIndex, false);
        previewRack.gameObject.SetActive(true);
        // Puts the camera straight on the slot with zero velocity instead of letting it glide from
        // where it was last left.
        previewRack.SetItemFocus(vehicleIndex);
        cameraRig.SetActive(true);
        UpdateState();
    }

    void OnDisable()
    {
        // While exiting, OnExit has already disabled the racks itself.
        if (GarageManager.exiting) return;
        DisablePreviewRacks();
    }

    public void DisablePreviewRacks()
    {
        cameraRig.SetActive(false);
        previewRack.gameObject.SetActive(false);
    }

	/// <summary>
	/// Linear search on VehicleInfo.index; returns the array position, or -1 when no vehicle has
	/// that index.
	/// </summary>
	private int GetIndexOfSeekIndex(VehicleInfo[] vehicles, int desiredVehicleIndex)
    {
        for(int i = 0; i < vehicles.Length; i++)
        {
            if (vehicles[i].index == desiredVehicleIndex) return i;
        }
        return -1;
    }

    bool ShouldDisplayVehicle(VehicleInfo vehicle)
    {
        if (GameData.GetVehicleAvailable(vehicle.index)) return true;
        if (!vehicle.active) return false;
        return true;
    }

    bool VehicleUnlocked(VehicleInfo vehicle)
    {
        if (GameData.GetVehicleUnlocked(vehicle.index)) return true;
        return false;
    }

	void Initialize()
    {
        // Only unlocked vehicles enter the garage, and the order of dataSet.data is then replaced
        // by SortSets.
        garageVehicles = Array.FindAll(dataSet.data, vehicle => VehicleUnlocked(vehicle));
        garageVehicles = SortSets(garageVehicles);
		vehicleDisplays = new VehiclePreviewObject[garageVehicles.Length];
        previewRack.Initialize(GetSetProgression, GetItemObject);
        dragInput.onDirectionIncrement = TryIndexCycle;
        dragInput.onFocusClick = InspectItem;

        // Tracks the highest set given a tab so far; because garageVehicles is sorted by set, only
        // the first vehicle of each set creates a tab, and its position becomes the tab's jump
        // target. Example: sets [0,0,2,2,2] give a tab for set 0 at position 0 and one for set 2
        // at position 2.
        int seekIndex = -1;
        scrollFocus.ResetItems();
        for (int i = 0; i < garageVehicles.Length; i++)
        {
            if (garageVehicles[i].set > seekIndex)
            {
                // Sets at or past the theme database length get the extra-set tab style instead of
                // a theme's icon and colour.
                if (garageVehicles[i].set < ThemeMapDatabase.instance.content.Length)
                {
                    seekIndex = garageVehicles[i].set;
                    AddBookMark(garageVehicles[i].set, i);
                }
                else
                {
                    seekIndex = garageVehicles[i].set;
                    AddExtraSetBookMark(garageVehicles[i].set, i);
                }
            } 
        }
    }

    /// <summary>
    /// Groups vehicles by set from 0 up to and including the theme count, so vehicles with any
    /// other set value are left out; within a set the order is tier, then index. Example: with 3
    /// themes, sets 0 to 3 are kept and a set-4 vehicle is dropped.
    /// </summary>
    VehicleInfo[] SortSets(VehicleInfo[] set)
    {
        List<VehicleInfo> sortedSet = new List<VehicleInfo>();
        for(int i = 0; i < ThemeMapDatabase.instance.content.Length + 1; i++)
        {
            VehicleInfo[] sortedSetResult = Array.FindAll(set, data => data.set == i);
            // Sorting by index here is repeated inside each tier by SortSetByTier, so the final
            // order is tier first, then index.
            Array.Sort(sortedSetResult, (a, b) => a.index.CompareTo(b.index));
            sortedSetResult = SortSetByTier(sortedSetResult);
            sortedSet.AddRange(sortedSetResult);
        }
        return sortedSet.ToArray();
    }

    VehicleInfo[] SortSetByTier(VehicleInfo[] set)
    {
        List<VehicleInfo> sortedSet = new List<VehicleInfo>();
        // The three tiers from TierIndexOf cover every vehicle, so nothing is lost here.
        for (int i = 0; i < 3; i++)
        {
            VehicleInfo[] sortedSetResult = Array.FindAll(set, data => TierIndexOf(data) == i);
            Array.Sort(sortedSetResult, (a, b) => a.index.CompareTo(b.index));
            sortedSet.AddRange(sortedSetResult);
        }
        return sortedSet.ToArray();
    }

    int TierIndexOf(VehicleInfo data) 
    { 
        // special takes precedence over premium: a vehicle flagged as both is placed in tier 2.
        return data.special ? 2 : (data.premium ? 1 : 0); 
    }

    float GetSetProgression()
    {
        // Fractional slot that the rack scrolls to; e.g. vehicleIndex 3 with a drag progression of
        // 0.4 gives 3.4.
        return vehicleIndex + dragInput.progression;
    }

    Transform GetItemObject(int index)
    {
        // The rack also asks for the slot after the last one; returning null tells it there is
        // nothing to place.
        if (index >= garageVehicles.Length) return null;
        VehiclePreviewObject obj = ItemPreviewSystem.instance.GetPreviewObject(ItemPreviewSystem.ItemType.Vehicle, garageVehicles[index].index) as VehiclePreviewObject;
        // Vehicles on the rack start non-interactive; only InspectItem(true) makes the focused one
        // interactive.
        obj.SetInteractible(false);
        vehicleDisplays[index] = obj;

        // Disable all rigidbodies for this vehicle
        Rigidbody[] allRBs = obj.GetComponentsInChildren<Rigidbody>();
        // Makes the rigidbodies kinematic so physics does not move the display vehicles.
        foreach (Rigidbody rb in allRBs) rb.isKinematic = true;

        return obj.transform;
    }

    /*** Index Selection ***/
    public bool TryIndexCycle(int direction)
    {
        int lastIndex = vehicleIndex;
        // Clamped to the list, so a step past either end leaves the index unchanged and returns
        // false; e.g. index 0 with direction -1 stays at 0.
        vehicleIndex = Mathf.Clamp(vehicleIndex + direction, 0, garageVehicles.Length - 1);;
        if (lastIndex == vehicleIndex) return false;
        UpdateState();
        return true;
    }

    void InspectItem()
    {
        // disable screenControls
        GarageManager.instance.screenControls.gameObject.SetActive(false);
        // The bool overload does the shared state switch; this parameterless version is the
        // handler for the button and the focus click.
        InspectItem(true);
        for(int i = 0; i < vehicleDisplays.Length; i++)
        {
             // Hides every spawned vehicle except the focused one while inspecting.
             if(vehicleDisplays[i] != null) vehicleDisplays[i].gameObject.SetActive(i == vehicleIndex);
        }
        inspectObj.SetActive(false);
        stopInspectObj.SetActive(true);
    }

    void StopInspection()
    {
        // enable screenControls
        GarageManager.instance.screenControls.gameObject.SetActive(true);
        InspectItem(false);
        for (int i = 0; i < vehicleDisplays.Length; i++)
        {
            if (vehicleDisplays[i] != null) vehicleDisplays[i].gameObject.SetActive(true);
        }
        inspectObj.SetActive(true);
        stopInspectObj.SetActive(false);
    }

    /*** Data Population ***/
    void UpdateInfoPlate()
    {
        VehicleInfo data = SelectedVehicle;
        itemName.text = data.label;
        // Sets past the theme database use the extra-set icon, matching the tabs built by
        // AddExtraSetBookMark.
        if (SelectedVehicle.set >= ThemeMapDatabase.instance.content.Length)
        {
            itemSetIcon.sprite = GarageManager.instance.extraSetIcon;
        }
        else
        {
            itemSetIcon.sprite = ThemeMapDatabase.instance.content[data.set].theme.themeIcon;
        }
    }

    void UpdateActionState()
    {
        VehicleInfo data = SelectedVehicle; 
        // The equipped vehicle shows Play, and any other vehicle shows Equip.
        if (GameData.GetVehicle() == data.index)
        {
            SetActionState(Action.Play);
        }
        else
        {
            SetActionState(Action.Equip);
        }
    }

    void UpdateBookMarks()
    {
        VehicleInfo data = SelectedVehicle;
        // The tab whose set matches is switched to Active and all others to Inactive.
        for (int i = 0; i < bookmarkTabs.Count; i++)
        {
            if (bookmarkTabs[i].index == SelectedVehicle.set)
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
        lastVehicleSet = data.set;
    }

    void UpdateState()
    {
        UpdateInfoPlate();
        UpdateActionState();
        // Skips restarting the tab animations while scrolling within the same set.
        if (SelectedVehicle.set != lastVehicleSet) UpdateBookMarks();
    }

    public void SetActionState(Action action)
    {
        for(int i = 0; i < ACTION_COUNT; i++)
        {
            // Action.None (-1) matches no i, so passing it hides both buttons.
            actionObjs[i].SetActive(i == (int)action);
        }
    }

    protected void InspectItem(bool on)
    {
        vehicleDisplay.SetInteractible(on);
        // Pausing the drag input stops the carousel from scrolling while the vehicle is
        // interactive.
        dragInput.pause = on;
        ShowVehicleUI(!on);
        GarageManager.instance.ShowCommonUI(!on);
    }

    void ShowVehicleUI(bool show)
    {
        itemPlateObj.SetActive(show);
        actionSetObj.SetActive(show);
        bookmarkRootObj.gameObject.SetActive(show);
    }

    VehicleInfo SelectedVehicle { get { return garageVehicles[vehicleIndex]; } }

    void EnableInteraction(bool enable)
	{
		dragInput.enabled = enable;
		inspectObj.SetActive(enable);
		GarageManager.instance.EnableInteraction(enable);
	}

    void GoToBookmark(int theme, int index)
    {
        // Jumps to the set's first vehicle; the rack then glides there because it reads the new
        // index through GetSetProgression.
        vehicleIndex = index;

        int scrollIndex = bookmarkTabs.FindIndex(x => x.index == theme);
        scrollFocus.SetIndex(scrollIndex, false);
        UpdateState();
    }

    void AddBookMark(int theme, int index)
    {
        ThemeMapDatabase.MapLocation data = ThemeMapDatabase.instance.content[theme];
        // Clones the template tab under the template's own parent, leaving the template itself
        // unchanged.
        GameObject newTab = Instantiate(bookmarkTabObj.gameObject, Vector3.zero, bookmarkTabObj.transform.rotation, bookmarkTabObj.transform.parent);
        newTab.transform.Find("BG").GetComponent<Image>().color = data.theme.themeIconBGColor;
        newTab.transform.Find("BG/Icon").GetComponent<Image>().sprite = data.theme.themeIcon;
        newTab.transform.Find("BG/Text").GetComponent<Text>().text = Translation.Get(data.theme.themeUIname);
        // Each listener captures its own theme and index, so every tab jumps to its own set.
        newTab.GetComponent<Button>().onClick.AddListener(() => GoToBookmark(theme, index));
        newTab.gameObject.SetActive(true);
        // BookmarkTab.index stores the set number, which the FindIndex calls and UpdateBookMarks
        // compare against.
        bookmarkTabs.Add(new BookmarkTab(theme, false, newTab.GetComponent<Animator>()));
        scrollFocus.AddItem(newTab.transform);
    }

    void AddExtraSetBookMark(int theme, int index)
    {
        GameObject newTab = Instantiate(bookmarkTabObj.gameObject, Vector3.zero, bookmarkTabObj.transform.rotation, bookmarkTabObj.transform.parent);
        newTab.transform.Find("BG").GetComponent<Image>().color = GarageManager.instance.extraSetColor;
        newTab.transform.Find("BG/Icon").GetComponent<Image>().sprite = GarageManager.instance.extraSetIcon;
        newTab.transform.Find("BG/Text").GetComponent<Text>().text = Translation.Get(string.Empty);
        newTab.GetComponent<Button>().onClick.AddListener(() => GoToBookmark(theme, index));
        newTab.gameObject.SetActive(true);
        bookmarkTabs.Add(new BookmarkTab(theme, false, newTab.GetComponent<Animator>()));
        scrollFocus.AddItem(newTab.transform);
    }

    /*** Action Events ***/

    void OnPlayClicked()
    {
        // Play tries to equip first; if the vehicle is not available the equip is skipped, and the
        // game still starts with the vehicle that was already equipped.
        OnEquipClicked();
        AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        OnExit();
    }

    void OnEquipClicked()
    {
        VehicleInfo vehicle = SelectedVehicle;
        int vehicleIndex = vehicle.index;

        bool carAvailable = GameData.GetVehicleAvailable(vehicleIndex);
        // Unlocked vehicles that are not available can be browsed but not equipped.
        if (!carAvailable) return;
        EquipVehicle(vehicle);
    }

    void EquipVehicle(VehicleInfo vehicle)
    {
        // Choosing a vehicle cancels any running trial before the choice is stored and saved.
        GameData.CancelTrial();
        GameData.SetVehicle(vehicle.index);
        GameData.Save(false);
		Analytics.VehicleSelected(vehicle.index);
        UpdateState();
    }

    void OnExit()
    {
        DisablePreviewRacks();
        // Set before the scene load so that OnDisable skips a second rack disable while this
        // object is torn down.
        GarageManager.exiting = true;
        GameManager.ConfigureNextScene(true);
        StartScreen.quickStart = true;
        // Loads scene build index 1; the fade callback then moves the HUD to the game screen and
        // starts the game intro.
        UnityEngine.SceneManagement.SceneManager.LoadScene(1);
        inTransition = true;
        Fader.instance.FadeOut(0.25f, true, () =>
        {
            HUDManager.instance.GoToScreen(HUDManager.Screen.Game);
            GameManager.instance.StartGameIntro();
        });
    }
}
