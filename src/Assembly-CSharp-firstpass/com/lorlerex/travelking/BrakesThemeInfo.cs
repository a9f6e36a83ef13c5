using UnityEngine;

// A theme of Brakes: its name and icon in the menus, the files that replace the default music, coin
// and logo, the shop diorama and the lighting of the customisation scene.
public class BrakesThemeInfo : ThemeInfo
{
	public string themeUIname;
	public Sprite themeIcon;
	public Color themeIconBGColor = Color.white;

	public string overrideMusicFilename;
	public string overrideOutroFilename;
	public string ambienceSound;
	public string overrideCoinFilename;
	public string overrideLogoImage;

	public GameObject diorama;
	public GameObject plinth;
	public GameObject costumePlinthOverride;

	public Color lightColor = Color.white;
	public float lightIntensity = 1f;
	public Color ambientSkyColor = Color.white;
	public Color ambientEquatorColor = Color.white;
	public Color ambientGroundColor = Color.white;
}
