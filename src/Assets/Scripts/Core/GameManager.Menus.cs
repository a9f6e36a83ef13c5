using UnityEngine;
using UnityEngine.SceneManagement;

// GameManager's ways out of the game scene to the menus: the shop hub, on the world map's theme, and the
// customisation scene on its vehicle or costume page.
public partial class GameManager
{
	const int CUSTOMIZATION_SCENE = 2;

	public WorldMap worldMap;

	public void LoadShop(ShopManager.State state)
	{
		ShopManager.state = state;
		HUDManager.instance.GoToScreen(HUDManager.Screen.ShopPanel);
		if (playerVehicle != null)
			playerVehicle.gameObject.SetActive(false);
	}

	public void LoadVehicleSelectionScene(bool fade, bool quickStart)
	{
		LoadCustomization(CustomizationManager.State.Vehicles, fade, quickStart);
	}

	public void LoadCostumeSelectionScene(bool fade)
	{
		LoadCustomization(CustomizationManager.State.Costumes, fade, false);
	}

	void LoadCustomization(CustomizationManager.State page, bool fade, bool quickStart)
	{
		CustomizationManager.openTo = page;
		GoToScene(CUSTOMIZATION_SCENE, fade, true, quickStart);
	}
}
