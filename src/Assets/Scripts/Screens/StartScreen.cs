using UnityEngine;

// The start screen of the HUD ("StartScreen"). Other screens tell it through these statics
// how the next start should go; its buttons start the run or open the shop and the customisation scene.
public class StartScreen : MonoBehaviour
{
	// Start the next run straight away instead of waiting on the start screen.
	public static bool quickStart;

	// Restart the run at once (after a replay challenge or a declined trial).
	public static bool quickRestart;

	// Open a pack's page when the start screen comes back, and which one.
	public static bool bShowPackOnOpen;
	public static string showThisPackOnOpen;

	// The popups of the notifications and messages (DraranorMessages.ShowPopup) show in the HUD's dialog
	// while the start screen is up.
	DynamicDialog popupDialog;

	// The power-ups equipped for the next run, shown beside Play with its Empty and Add buttons.
	PowerupSelectScreen.ActivePowerupDisplay activePowerups;

	void Awake()
	{
		popupDialog = new DynamicDialog(transform.parent.Find("DynamicDialog"));
		activePowerups = new PowerupSelectScreen.ActivePowerupDisplay(transform.Find("ButtonRow/Start"));
	}

	void OnEnable()
	{
		activePowerups.Refresh();
		DraranorMessages.showPopup += popupDialog.Show;
		if (bShowPackOnOpen) StartCoroutine(ShowPack());
	}

	void OnDisable()
	{
		DraranorMessages.showPopup -= popupDialog.Show;
	}

	// Back from a pack's item (ShopManager.OpenPackItem): the shop opens on the packs and the pack's page.
	System.Collections.IEnumerator ShowPack()
	{
		bShowPackOnOpen = false;
		string packID = showThisPackOnOpen;
		showThisPackOnOpen = null;
		PurchasePacks.Pack pack = string.IsNullOrEmpty(packID) ? null : PurchasePacks.GetPackFromPackProductID(packID);
		if (pack == null || !pack.isValid()) yield break;

		// A frame later, once the screen that brought us here has finished with the HUD
		yield return null;
		GameManager.instance.LoadShop(ShopManager.State.Neutral);
		ShopManager.instance.packShop.gameObject.SetActive(true);
		ShopManager.instance.packShop.allPacksScreen.GoToPack(packID);
	}

	public void Play()
	{
		GameManager.instance.StartGameIntro();
	}

	public void OpenShop()
	{
		GameManager.instance.LoadShop(ShopManager.State.Vehicles);
	}

	public void OpenCustomization()
	{
		GameManager.instance.LoadVehicleSelectionScene(true, false);
	}
}
