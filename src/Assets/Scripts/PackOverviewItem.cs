/*
 * Fills a bundle overview entry with a label, a press handler and the ability icons of the
 * bundle's vehicles. Awake finds one icon per Vehicle.Ability value by its enum name, plus a
 * separate "Money" icon. Show resolves each item id to a VehicleInfo, hides every icon, and then
 * turns on those the vehicles call for.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PackOverviewItem : MonoBehaviour 
{
    Transform xForm;

    GameObject[] abilityIcons;
    GameObject piggybankIcon;

    Text label;
    Text price;

    Image icon;

    Button button;

    VehicleInfo[] bundleVehicles;

    void Awake()
    {
        xForm = transform.Find("Root");
        
        var abilities = xForm.Find("SpecialAbilities");

        // One child is the "Money" icon, so the array has one fewer slot. Child s must be named
        // after ability value s: 4 children give abilities 0–2.
        abilityIcons = new GameObject[abilities.childCount - 1];
        for(int s = 0; s < abilityIcons.Length; s++)
        {
            abilityIcons[s] = abilities.Find(((Vehicle.Ability)s).ToString()).gameObject;
        }

        piggybankIcon = abilities.Find("Money").gameObject;

        label = xForm.Find("Label").GetComponent<Text>();

        button = xForm.GetComponentInChildren<Button>();

        price = xForm.Find("Price").GetComponent<Text>();
    }

    public void Show(string[] itemIds, string name, UnityAction onPress)
    {
        bundleVehicles = new VehicleInfo[itemIds.Length];
        var infoSet = VehicleInfoSet.instance;

        for (int v = 0; v < bundleVehicles.Length; v++)
        {
            bundleVehicles[v] = infoSet.data[infoSet.GetIndex(itemIds[v])];
        }

        label.text = name;

        for (int a = 0; a < abilityIcons.Length; a++)
        {
            abilityIcons[a].SetActive(false);
        }

        piggybankIcon.SetActive(false);

        // choose what abilities to show
        for (int i = 0; i < bundleVehicles.Length; i++ )
        {
            var ability = bundleVehicles[i].specialAbility;
        
            // Vehicles without an ability light no icon.
            if (ability == Vehicle.Ability.None)
            {
                continue;
            }

            // The vehicle at index 51 lights the piggybank icon instead of its ability icon.
            if(bundleVehicles[i].index == 51)
            {
                piggybankIcon.SetActive(true);
                continue;
            }
            else
            {
                // The ability's integer value is the array index, so it must be below
                // abilityIcons.Length.
                abilityIcons[(int)ability].SetActive(true);
            }
        }

        // Old listeners are cleared so a reused item fires only the latest onPress.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(onPress);
    }
}
