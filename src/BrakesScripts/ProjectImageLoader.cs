/*
 * Sets this object's Image sprite on Start to the title logo named by the current theme's
 * overrideLogoImage.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProjectImageLoader : MonoBehaviour
{
    public Vector3 offset;
    public float seasonalScale = 1;

    void Start()
    {
        var theme = (BrakesThemeInfo)ThemeInfo.current;

        Sprite newSprite = BrakesBundleManager.LoadTitleLogo(theme.overrideLogoImage);
        GetComponent<Image>().sprite = newSprite;
    }
}
