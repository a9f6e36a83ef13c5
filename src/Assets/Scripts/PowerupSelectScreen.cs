/*
 * Lets the player equip owned powerups before a run. Setup builds one PowerupDisplay per entry of
 * powerupList from the matching child of Panel/Items, and Fill refreshes each display's count and
 * state from GameData and the player vehicle's ability manager. EquipPowerup records each choice
 * in equipped. Exit logs those choices, clears them and returns to the GameOver or Start screen.
 * ActivePowerupDisplay summarises, under its own root transform, which of the same abilities are
 * ready.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using System;

public class PowerupSelectScreen : MonoBehaviour
{
	/// <summary>
	/// Entry i pairs with child i under Panel/Items and with slot i of powerups and equipped, so
	/// the order must match the scene's child order.
	/// </summary>
	static Vehicle.Ability[] powerupList = new Vehicle.Ability[]
	{
		Vehicle.Ability.LMG,
		Vehicle.Ability.Missiles,
		Vehicle.Ability.Shield,
		Vehicle.Ability.Armor
	};

	static string[] powerupPackIDs = new string[] {
		"fb.mguns.1",
		"fb.rockets.1",
		"fb.shield.1",
		"fb.armor.1" };

	/// <summary>
	/// Guards Setup because OnEnable can run before Start; whichever runs first does the work and
	/// the other returns.
	/// </summary>
	bool setup = false;

	GameObject obj;
	Action<Vehicle.Ability> onEquipped;
	PowerupDisplay[] powerups;
	bool[] equipped;

	void OnEnable ()
	{
		if (!setup)
		{
			Setup();
		}

		Fill();
	}

	void Start ()
	{
		Setup();
	}

	void Update ()
	{
		if (Gamepad.GetButtonDown(Gamepad.Button.BACK) && !PopupDialog.anInstanceIsActive)
		{
			Exit();
		}
	}

	void Setup ()
	{
		if (setup)
		{
			return;
		}

		obj = transform.gameObject;

		Transform itemContainer = transform.Find("Panel/Items");
		Transform infoPopUp = transform.Find("InfoPopup");



		Button infoButton = transform.Find ("Panel/Banner/InfoButton").GetComponent<Button>();
		infoButton.onClick.AddListener(() => {
			infoPopUp.gameObject.SetActive(true);
		});

		powerups = new PowerupDisplay[powerupList.Length];
		equipped = new bool[powerupList.Length];

		for (int i = 0; i < powerups.Length; i++)
		{
			int index = i;
			powerups[i] = new PowerupDisplay(
				itemContainer.GetChild(i), powerupList[i],
				() => EquipPowerup(index),
				() => HUDManager.instance.GoToScreen(HUDManager.Screen.IAPShop));
		}

		transform.Get<Button>("Done").Set(Exit);

		// The info popup opens on each of the first three Setups, and the flags count them. With
		// no flags set, PowerupPopupOne is set; the next time Two; then Three. After that the
		// popup only opens from the info button.
		if (!GameData.GetFlag(GameData.GameFlag.PowerupPopupThree))
		{
			infoPopUp.gameObject.SetActive(true);

			if (GameData.GetFlag(GameData.GameFlag.PowerupPopupOne))
			{
				if (!GameData.GetFlag(GameData.GameFlag.PowerupPopupTwo))
				{
					GameData.SetFlag(GameData.GameFlag.PowerupPopupTwo, true);
				}
				else if (!GameData.GetFlag(GameData.GameFlag.PowerupPopupThree))
				{
					GameData.SetFlag(GameData.GameFlag.PowerupPopupThree, true);
				}
			}
			else
			{
				GameData.SetFlag(GameData.GameFlag.PowerupPopupOne, true);
			}
		}

		Fill();

		setup = true;
	}

	void Fill ()
	{
		for (int i = 0; i < powerups.Length; i++)
		{
			powerups[i].Fill(GetPowerupTotal(i));
		}
	}

	int GetPowerupTotal (int index)
	{
		int total = -1;
		Vehicle.Ability ability = powerupList[index];
		switch (ability)
		{
		case Vehicle.Ability.Armor:
			total = GameData.GetTotalArmorCount();
			break;
		case Vehicle.Ability.Shield:
			total = GameData.GetTotalShieldCount();
			break;
		case Vehicle.Ability.LMG:
			total = GameData.GetTotalLMGCount();
			break;
		case Vehicle.Ability.Missiles:
			total = GameData.GetTotalRocketCount();
			break;
		}

		// An already equipped item is not counted as available: 3 armor owned with armor ready
		// gives 2.
		if (GameManager.instance.playerVehicle.abilityManager.IsIAPReady(ability))
		{
			total--;
		}
		return total;
	}

	void EquipPowerup (int index)
	{
		int total = GetPowerupTotal(index);
		// Nothing to equip at zero or below, which includes the -1 left when the switch matches no
		// ability.
		if (total <= 0)
		{
			return;
		}

		switch (powerupList[index])
		{
		case Vehicle.Ability.Armor:
			GameManager.instance.playerVehicle.abilityManager.SetIAPItemDuration(Vehicle.Ability.Armor);
			break;
		case Vehicle.Ability.Shield:
			GameManager.instance.playerVehicle.abilityManager.SetIAPItemDuration(Vehicle.Ability.Shield);
			break;
		case Vehicle.Ability.LMG:
			GameManager.instance.playerVehicle.abilityManager.SetIAPItemDuration(Vehicle.Ability.LMG);
			break;
		case Vehicle.Ability.Missiles:
			GameManager.instance.playerVehicle.abilityManager.SetIAPItemDuration(Vehicle.Ability.Missiles);
			break;
		default:
			return;
		}

		// total was read before the item was equipped, so the label drops by one: with 2 available
		// it shows x1.
		powerups[index].Fill(total - 1);

		equipped[index] = true;
	}

	public void SetActive (bool on)
	{
		obj.SetActive(on);
	}

	void Exit ()
	{
		if (equipped != null)
		{
			// LOGGING
			string powerupList = string.Empty;
			for (int i = 0; i < equipped.Length; i++)
			{
				if (equipped[i])
				{
					powerupList += (Vehicle.Ability)i;
				}
				// Flags are reset as they are logged, so the next visit starts with nothing
				// equipped.
				equipped[i] = false;
			}
			Analytics.PowerupMenu(powerupList);
		}

		if (GameManager.gameOver)
		{
			HUDManager.instance.GoToScreen(HUDManager.Screen.GameOver);
		}
		else
		{
			HUDManager.instance.GoToScreen(HUDManager.Screen.Start);
		}
	}

	struct PowerupDisplay
	{
		GameObject[] stateObjs;

		Text countLabel;
		Action onEquip;

		Vehicle.Ability type;
		public PowerupDisplay (Transform root, Vehicle.Ability type,
			Action onEquip, Action onShop)
		{
			stateObjs = root.Find("Options").gameObject.GetChildren();

			countLabel = root.Get<Text>("Icon/Count/Text");
			this.type = type;

			this.onEquip = onEquip;

			root.Get<Button>("Options/Use").Set(OnEquip);
			root.Get<Button>("Options/Shop").Set(() => onShop.Invoke());
		}

		public void Fill (int count)
		{
			// Picks which Options child stays enabled: 2 when this ability is already ready,
			// otherwise 1 when any are left, otherwise 0. For example, not ready with count 0
			// shows state 0.
			int state = GameManager.instance.playerVehicle.abilityManager.IsIAPReady(type) ? 2 : (count > 0 ? 1 : 0);
			stateObjs.EnableOnly(state);

			countLabel.Set("x" + count);
		}

		void OnEquip ()
		{
			onEquip.Invoke();
			stateObjs.EnableOnly(2);
		}
	}

	public struct ActivePowerupDisplay
	{
		GameObject[] stateObjs;
		GameObject emptyObj;
		GameObject addObj;

		public ActivePowerupDisplay (Transform root)
		{
			// One child per powerupList entry, found by the ability's enum name and kept in
			// powerupList order.
			stateObjs = Array.ConvertAll(powerupList, powerup => root.Find(powerup.ToString()).gameObject);
			emptyObj = root.Find("Empty").gameObject;
			addObj = root.Find("Add").gameObject;
		}

		public void Refresh ()
		{
			VehicleAbilityManager manager = GameManager.instance.playerVehicle.abilityManager;
			int activeCount = 0;
			for (int i = 0; i < powerupList.Length; i++)
			{
				bool ready = manager.IsIAPReady(powerupList[i]);
				stateObjs[i].SetActive(ready);
				if (ready)
				{
					activeCount++;
				}
			}

			// Add shows while at least one of the four abilities is not ready; Empty shows only
			// when none are.
			addObj.SetActive(activeCount < powerupList.Length);
			emptyObj.SetActive(activeCount == 0);
		}
	}
}
