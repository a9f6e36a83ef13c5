/*
 * Runs a vehicle shop screen for the selected theme. It builds an ordered list of that theme's
 * vehicles, feeds preview objects to a preview rack, and lets a SnapListController step through
 * them. Setup runs once to look up child UI, wire buttons and request store prices. Initialize
 * rebuilds the list each time the screen is enabled. Every change of selection runs UpdateState,
 * which refreshes the name plate, the one visible action button, the inspection notes and the
 * powerup diorama. Purchases go either through the store, reported by TransactionUpdateEvent, or
 * through a delayed coin exchange. Both lock interaction until they finish.
 */
using System;
using UnityEngine.Store;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class VehicleShopUI : MonoBehaviour
{
	/// <summary>
	/// Holds a VehicleInfo.index, not a list position. FindVehicle consumes it on enable and resets
	/// it to -1.
	/// </summary>
	static public int showThisVehicle = -1;

	/// <summary>
	/// Values 0 to 3 index actionObjs in the order Setup fills it. None (-1) matches no slot, so
	/// SetActionState(None) hides all four buttons.
	/// </summary>
	public enum Action {None = -1, Equip, Buy, Unavailable, Secret};

	public SnapListController dragInput;
	public GameObject itemPreviewRackObj;
	public GameObject cameraRig;

	/// <summary>
	/// Position within availableVehicles, not the vehicle's global index.
	/// </summary>
	int vehicleIndex;

	public VehicleInfo[] availableVehicles;
	VehicleInfoSet dataSet;

	Text itemName;
	Text cashBuyLabel;
	Text coinBuyLabel;
	Text extraItemInfo;
	Image itemSetIcon;

	ItemPreviewRack previewRack;
	VehiclePreviewObject[] vehicleDisplays;

	/// <summary>
	/// Stays null for a slot until the rack asks GetItemObject for that index.
	/// </summary>
	VehiclePreviewObject vehicleDisplay { get{ return vehicleDisplays[vehicleIndex]; } }

	const int ACTION_COUNT = 4;

	GameObject[] actionObjs;

	GameObject actionSetObj;
	GameObject itemPlateObj;

	GameObject inspectObj;
	GameObject stopInspectObj;

	GameObject additionalInfoObj;

	/// <summary>
	/// Indexed by position in VehicleInfoSet.instance.data but read with info.index, so the two
	/// must coincide. Entries stay null until the store callback fills them.
	/// </summary>
	string[] prices;
	bool isTransacting = false;

	bool inTransition = false;

	bool setupComplete = false;

	public ScrollItemFocus scrollFocus;
	public PurchaseStatus purchaseStatus;

	public InfoPopup infoPopup;
	public InfoPopup confirmPopup;

	int vehicleLayer;
	int itemPreviewSystemLayer;

	// For inspection
	public float cameraFOVSpeed = 1f;
	Camera vehicleInspectionCamera;
	const float RACK_FOV = 45f;
	const float INSPECTION_FOV = 30f;
	bool inspecting = false;

	public Sprite bonusCoins;
	public Sprite viewPack;
	public Sprite specialTabIcon;

	public Sprite[] specialAbilities;
	List<TabSelectionScreen.InfoNote> infoNotes = new List<TabSelectionScreen.InfoNote>();
	Transform noteRoot;
	Transform noteTemplate;

	// Powerup dioramas --------------------------

	public Vector3 powerupDisplayPos;
	public GameObject[] powerupDioramas;

	// -- -- -- -- -- -- -- -- -- -- --

	int lastTheme = -1;

	/// <summary>
	/// Subscribes first, then runs Setup once, rebuilds the list for the current theme and picks
	/// the vehicle. Only after that does it show the rack focused on the selection and refresh the
	/// UI.
	/// </summary>
	void OnEnable()
	{
		StoreManager.TransactionUpdateEvent += OnTransactionUpdate;

		if (!setupComplete)
			Setup();

		if (ShopManager.selectedTheme != lastTheme)
			Initialize();

		Initialize();

		// Must follow Initialize because it searches the rebuilt availableVehicles.
		FindVehicle();

		itemPreviewRackObj.SetActive(true);
		previewRack.SetItemFocus(vehicleIndex);

		cameraRig.SetActive(true);

		UpdateState();
	}

	void OnDisable()
	{
		StoreManager.TransactionUpdateEvent -= OnTransactionUpdate;

		// When the whole shop is exiting, the racks and dioramas are left as they are.
		if(ShopManager.exiting)
			return;

		DisablePreviewRacks();
	}

	public void DisablePreviewRacks()
	{
		cameraRig.SetActive(false);
		itemPreviewRackObj.SetActive(false);

		for (int i = 0; i < powerupDioramas.Length; i++)
		{
			powerupDioramas[i].SetActive(false);
		}
	}

	void FindVehicle()
    {
		if(showThisVehicle > -1)
        {
			// If the requested vehicle is not in this theme's list, vehicleIndex keeps its
			// previous value. The request is cleared either way.
			int targetIndex = Array.FindIndex(availableVehicles, (VehicleInfo vehicle) => { return vehicle.index == showThisVehicle; });

			if (targetIndex > -1)
				vehicleIndex = targetIndex;

            showThisVehicle = -1;
        }
        else
        {
			vehicleIndex = 0;
		}
	}

	public void Setup() 
	{
		if(setupComplete)
			return;
		
		dataSet = Resources.Load<VehicleInfoSet>(Global.ResourceRoot + "/VehicleSet");

		actionSetObj = transform.Find("Actions").gameObject;
		itemPlateObj = transform.Find("Item").gameObject;

		itemName = transform.Get<Text>("Item/Text");
		itemSetIcon = transform.Get<Image>("Item/Icon");

		infoPopup = new InfoPopup(transform.parent.Find("InfoPopup"));
		confirmPopup = new InfoPopup(transform.parent.Find("ConfirmPopup"));
		purchaseStatus = new PurchaseStatus(transform.Find("TransactionStatus"));

		previewRack = itemPreviewRackObj.GetComponent<ItemPreviewRack>();

		GameObject equipObj = transform.Find("Actions/Equip").gameObject;
		GameObject cashBuyObj = transform.Find("Actions/CashBuy").gameObject;
		GameObject unavailableObj = transform.Find("Actions/Unavailable").gameObject;
		GameObject secretObj = transform.Find("Actions/Secret").gameObject;
		
		// The order must match the Action enum: Equip 0, Buy 1, Unavailable 2, Secret 3. Click
		// listeners are added for the first three only.
		actionObjs = new GameObject[]{equipObj, cashBuyObj, unavailableObj, secretObj};
		
		cashBuyLabel = actionObjs[1].GetComponentInChildren<Text>();
		
		additionalInfoObj = transform.Find("Actions/AdditionalInfo").gameObject;
		extraItemInfo = additionalInfoObj.transform.Find("Text").GetComponent<Text>();
		
		inspectObj = transform.Find("Inspection/Inspect").gameObject;
		stopInspectObj = transform.Find("Inspection/Back").gameObject;
		
		inspectObj.GetComponent<Button>().onClick.AddListener(()=> { ToggleInspection(true); });
		stopInspectObj.GetComponent<Button>().onClick.AddListener(()=> { ToggleInspection(false);});
		
		actionObjs[0].GetComponent<Button>().onClick.AddListener(OnPlayClicked);
		actionObjs[1].GetComponent<Button>().onClick.AddListener(OnCashBuyClicked);
		actionObjs[2].GetComponent<Button>().onClick.AddListener(OnUnavaliableClicked);

		vehicleInspectionCamera = cameraRig.GetComponentInChildren<Camera>();

		noteRoot = transform.Find("InspectionPanel/Info");
		noteTemplate = noteRoot.Find("InfoTab");

		// Prices arrive later through a callback. Until then every unowned, non-secret vehicle
		// shows Unavailable, because its price entry is null.
		RequestPrices();
		
		Initialize();

		vehicleLayer = LayerMask.NameToLayer("Vehicle");
		itemPreviewSystemLayer = LayerMask.NameToLayer("ItemPreviewSystem");

		setupComplete = true;
	}

	void Initialize()
	{
		int setID = ShopManager.selectedTheme;

		// Remembered so OnEnable can tell when the theme has changed.
		lastTheme = ShopManager.selectedTheme;

		availableVehicles = OrganiseSet(setID);
		vehicleDisplays = new VehiclePreviewObject[availableVehicles.Length];
		// The rack gets two delegates: a continuous position (selected index plus drag fraction)
		// and a factory for preview transforms.
		previewRack.Initialize(()=> { return GetSetProgression(); }, (index)=> { return GetItemObject(index); });

		// A drag step is accepted only when TryIndexCycle really moves the selection, so the drag
		// offset clamps at either end of the list.
		dragInput.onDirectionIncrement = TryIndexCycle;
		dragInput.onFocusClick = ()=>
		{
			ToggleInspection(true);
		};
	}

	/// <summary>
	/// Orders the theme's vehicles as: free vehicle, regular ones, secret-available ones, then
	/// special ones. For example, free F, regular A and B, secret S and special P give [F, A, B, S,
	/// P].
	/// </summary>
	VehicleInfo [] OrganiseSet(int setID)
	{
		List<VehicleInfo> vehicles = new List<VehicleInfo>();
		VehicleInfo [] setVehicles = Array.FindAll
		(
			VehicleInfoSet.instance.data,
			(VehicleInfo vehicle)=> { return vehicle.set == setID; }
		);
		int freeVehicleIndex = VehicleInfoSet.instance.GetIndex(ThemeMapDatabase.instance.content[setID].freeVehicleID);
		VehicleInfo freeVehicle = null;

		// A negative index means the theme has no free vehicle, and the list starts with the
		// regular vehicles.
		if (freeVehicleIndex > -1)
			freeVehicle = VehicleInfoSet.instance.data[freeVehicleIndex];

		VehicleInfo [] special = Array.FindAll
		(
			setVehicles, 
			(VehicleInfo data)=> 
			{ 
				return data.special && !data.available_secret && data != freeVehicle; 
			}
		);

		VehicleInfo [] others = Array.FindAll(setVehicles, (VehicleInfo data)=> { return !data.special && !data.available_secret && data != freeVehicle; });
		VehicleInfo [] secret = Array.FindAll(VehicleInfoSet.instance.data, (VehicleInfo vehicle)=> { return vehicle.set == setID && vehicle.available_secret == true; });
		
		if(freeVehicleIndex > -1)
			vehicles.Add(freeVehicle);

		vehicles.AddRange(others);
		vehicles.AddRange(secret);
		vehicles.AddRange(special);

		return vehicles.ToArray();
	}

	float GetSetProgression()
	{
		// For example, index 2 with a drag progression of 0.25 gives 2.25.
		return vehicleIndex + dragInput.progression;
	}

	/// <summary>
	/// The FOV moves by cameraFOVSpeed per frame, not scaled by time, toward 30 or 45. With a speed
	/// of 4 it goes 45, 41, 37, 33, 29 and stops below 30.
	/// </summary>
	void Update()
	{
		if(inspecting)
		{
			if(vehicleInspectionCamera.fieldOfView > INSPECTION_FOV)
				vehicleInspectionCamera.fieldOfView -= cameraFOVSpeed;
		}
		else
		{
			if(vehicleInspectionCamera.fieldOfView < RACK_FOV)
				vehicleInspectionCamera.fieldOfView += cameraFOVSpeed;
		}	
	}

	Transform GetItemObject(int index)
	{
		// Returning null past the end tells the rack that no item exists there.
		if (index >= availableVehicles.Length)
			return null;

		VehiclePreviewObject vPreviewObj = ItemPreviewSystem.instance.GetPreviewObject(ItemPreviewSystem.ItemType.Vehicle, availableVehicles[index].index) as VehiclePreviewObject;
		vPreviewObj.SetInteractible(false);

		// Cached so that vehicleDisplay, ToggleInspection and SetSpecialDiorama can reach the same
		// preview.
		vehicleDisplays[index] = vPreviewObj;

		Pivot yawController = vPreviewObj.GetComponent<Pivot>();
		vPreviewObj.transform.eulerAngles = new Vector3(yawController.restAngle.x, yawController.restAngle.y, vPreviewObj.transform.eulerAngles.z);
        
		Vehicle vehicle = vPreviewObj.GetComponentInChildren<Vehicle>();
		vehicle.engineSoundSource.Stop();

		CostumeItemInfo bundledDriverInfo = availableVehicles[index].bundledCostume;
        
		if (bundledDriverInfo != null)
		{
			vehicle.SetDriverIndex(bundledDriverInfo.driver);
			vehicle.myDriver.previewCostumeIndex = bundledDriverInfo.index;

			vehicle.GetComponentInChildren<DriverHeadLook>().enabled = false;
		}

		// A secret vehicle that is not yet available is drawn with the secret material, and its
		// bundled driver is drawn with it too.
		if(availableVehicles[index].available_secret && !GameData.GetVehicleAvailable(availableVehicles[index].index))
		{                    
			vehicle.ChangeMaterial(ShopManager.instance.secretMaterial);

			if(availableVehicles[index].bundledCostume)
				vehicle.myDriver.silhouette = ShopManager.instance.secretMaterial;
		}

		vehicle.ChangeMeshLayer(vehicleLayer);

		Rigidbody rb = vehicle.rBody.GetComponentInChildren<Rigidbody>();

		// Only vertical movement stays free. The downward push then settles the vehicle.
		rb.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ |
						RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;

		rb.AddForce(Vector3.down * 10f);

		return vPreviewObj.transform;
	}

	public bool TryIndexCycle(int direction)
	{
		int previousIndex = vehicleIndex;
		// For example, at index 0 with direction -1 the index stays 0 and false is returned, so
		// the snap list holds its offset.
		vehicleIndex = Mathf.Clamp(vehicleIndex + direction, 0, availableVehicles.Length - 1);

		if(previousIndex == vehicleIndex)
			return false;

		UpdateState();
		return true;
	}

	void UpdateInfoPlate()
	{
		VehicleInfo info = SelectedVehicle;
		
		bool showExtraInfo = false;
		
		itemName.text = info.label;
		itemSetIcon.sprite = ThemeMapDatabase.instance.content[info.set].theme.themeIcon;

		if(info.bundledCostume != null)
		{
			showExtraInfo = true;
			extraItemInfo.text = "Comes with " + info.bundledCostume.label + " Costume"; 
		}
		
		additionalInfoObj.SetActive(showExtraInfo);	
	}

	void SetSpecialDiorama()
	{
		// Only special vehicles get a diorama. A negative ability has none, and an already active
		// diorama is left in place.
		if (!SelectedVehicle.special)
			return;

		int activeDiorama = (int)SelectedVehicle.specialAbility;

		if (activeDiorama < 0 || powerupDioramas[activeDiorama].gameObject.activeInHierarchy) // the money ability has no diorama
			return;

		Transform rootVehicle = vehicleDisplay.transform;
		Transform displayTransform = rootVehicle.Find("SpecialDisplay");

		powerupDioramas[activeDiorama].gameObject.SetActive(true);
		// The diorama is parented to the vehicle so that localPosition places it relative to that
		// vehicle. It is then moved under the rack, keeping its world position.
		powerupDioramas[activeDiorama].transform.SetParent(rootVehicle);
		powerupDioramas[activeDiorama].transform.localPosition = powerupDisplayPos;
		powerupDioramas[activeDiorama].transform.SetParent(previewRack.transform);
	}

	void UpdateActionState()
	{
		VehicleInfo info = SelectedVehicle;

		// Priority order: a locked secret vehicle shows Secret, an owned one shows Equip, one with
		// a known price shows Buy, and anything else shows Unavailable.
		if(!GameData.GetVehicleAvailable(info.index) && info.available_secret)
		{
			SetActionState(Action.Secret);
		}
		else if(GameData.GetVehicleAvailable(info.index))
		{
			SetActionState(Action.Equip);
		}
		else if(!string.IsNullOrEmpty(prices[info.index]))
		{	
			cashBuyLabel.Set(prices[info.index]);	
			SetActionState(Action.Buy);
		}
		else
		{
			SetActionState(Action.Unavailable);
		}
	}

	void UpdateState()
	{
		UpdateInfoPlate();
		UpdateActionState();
		UpdateInfoNotes();
		SetSpecialDiorama();
	}

	public void SetActionState(Action action)
	{
		// Shows exactly the button whose slot matches the action.
		for(int i = 0; i < ACTION_COUNT; i++)
			actionObjs[i].SetActive(i == (int)action);
	}

	/// <summary>
	/// Pausing the drag input also zeroes its offset. While inspecting, only the selected preview
	/// stays visible. Previews never created are skipped in both directions.
	/// </summary>
	void ToggleInspection(bool on)
	{
		ShopManager.instance.screenControls.gameObject.SetActive(!on);
		vehicleDisplay.SetInteractible(on);
		dragInput.pause = on;
		inspecting = on;

		if (on)
		{
			CommonScreen.instance.HideUI();
			for (int i = 0; i < vehicleDisplays.Length; i++)
                if(vehicleDisplays[i] != null)
                    vehicleDisplays[i].gameObject.SetActive(i == vehicleIndex);
		}
		else
		{
			CommonScreen.instance.ShowUI();
			for (int i = 0; i < vehicleDisplays.Length; i++)
				if (vehicleDisplays[i] != null)
					vehicleDisplays[i].gameObject.SetActive(true);
		}

		ShopManager.instance.ShowCommonUI(!on);

		inspectObj.SetActive(!on);
		stopInspectObj.SetActive(on);
	}

	VehicleInfo SelectedVehicle { get { return availableVehicles[vehicleIndex]; } }

	void EnableInteraction(bool enable)
	{
		dragInput.enabled = enable;
		inspectObj.SetActive(enable);

		ShopManager.instance.EnableInteraction(enable);
	}

	void RequestPrices()
	{
		VehicleInfo [] vehicles = VehicleInfoSet.instance.data;
		int count = vehicles.Length;
		prices = new string[count];
		string [] priceIDs = new string[count];

		for(int i = 0; i < count; i++)
			priceIDs[i] = vehicles[i].id;

		StoreManager.GetStoreProducts(priceIDs, (Dictionary<string, StoreProduct> products)=> 
		{
			// The callback can arrive after this object is destroyed, and Unity's overloaded ==
			// reports that case as null.
			if(this == null)
				return;
			
			for(int i = 0; i < count; i++)
			{
				string id = vehicles[i].id;

				// Product ids the store did not return leave their price null.
				if(products.ContainsKey(id))
					prices[i] = products[id].price;
			}	

			// The buttons are refreshed only while the screen is set up and live.
			if(setupComplete && isActiveAndEnabled)
				UpdateActionState();
		});
	}

	public void StartTransaction(string product)
	{
		isTransacting = true;
		EnableInteraction(false);
		StoreManager.RequestProductPayment(product);
	}

	void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
	{
		// Events for any product other than the selected vehicle are ignored.
		if(productIdentifier != SelectedVehicle.id)
			return;

		// While the purchase is in progress, only the status is shown and interaction stays
		// locked.
		if(state == StoreManager.SKPaymentTransactionState.Purchasing)
		{
			purchaseStatus.Show(Translation.Get("iap.purchasing"));
			return;
		}

		isTransacting = false;
		// Any other state ends the transaction. Interaction is unlocked unless the shop is
		// exiting.
		EnableInteraction(!inTransition && !isTransacting);
		UpdateState();

		if(state == StoreManager.SKPaymentTransactionState.Deferred)
		{
			TimedTransactionStatus(Translation.Get("iap.transactiondeferred"), 2f);
		}
		else if(state == StoreManager.SKPaymentTransactionState.Purchased)
		{
			TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2f);
			// The vehicle is set, saved, and the state refreshed again so the buttons reflect the
			// purchase.
			GameData.SetVehicle(SelectedVehicle.index);
			GameData.Save(false);
			UpdateState();
		}
		else if(state == StoreManager.SKPaymentTransactionState.Failed)
		{
			TimedTransactionStatus(Translation.Get("iap.transactionfailed"), 2f);
		}
		else if(state == StoreManager.SKPaymentTransactionState.Canceled)
		{
			TimedTransactionStatus(Translation.Get("iap.transactionfailed"), 2f);
		}
	}

	void TimedTransactionStatus(string message, float duration)
	{
		purchaseStatus.Show(message);
		
		StartCoroutine(TimedTransactionStatusDismiss(duration));
	}

	IEnumerator TimedTransactionStatusDismiss(float duration)
	{
		yield return new WaitForSeconds(duration);

		if(purchaseStatus != null)
			purchaseStatus.SetActive(false);
	}
	
	void OnPlayClicked()
	{
		OnEquipClicked();
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		// The equip call runs first. If it opened the trial confirmation, leaving the screen is
		// handled by that popup's callback.
		if(!PopupDialog.anInstanceIsActive) // a trial's confirm answers first
			OnExit();
	}

	void OnEquipClicked()
	{
		VehicleInfo vehicle = SelectedVehicle;

		int vehicleIndex = vehicle.index;

		if(!GameData.GetVehicleAvailable(vehicleIndex))
			return;

		// During a trial of a different vehicle, equipping needs confirmation. A result of 1 means
		// the player accepted.
		if(GameData.IsTrial() && vehicleIndex != GameData.GetTrialVehicle())
		{
			confirmPopup.Show(Translation.Get("vehicles.confirmcanceltrial"), (result)=>
			{
				if(result == 1)
				{
					EquipVehicle(vehicle);
					OnExit();
				}
			});
		}
		else
		{
			EquipVehicle(vehicle);
		}
	}
	
	void EquipVehicle(VehicleInfo vehicle)
	{
		int previousIndex = GameData.GetVehicle();
		
		// Choosing the vehicle that is already current skips the save and analytics, but still
		// refreshes the state.
		if(vehicle.index != previousIndex)
		{
			GameData.CancelTrial();
			GameData.SetVehicle(vehicle.index);
			GameData.Save(false);

			Analytics.VehicleSelected(vehicle.index);
		}
		
		UpdateState();
	}

	void OnCashBuyClicked()
	{
		VehicleInfo vehicle = SelectedVehicle;
		
		if(GameData.GetVehicleAvailable(vehicle.index))
			return;

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		StartTransaction(vehicle.id);
		EnableInteraction(false);
	}

	public void OnCoinBuyClicked()
	{
		VehicleInfo vehicle = SelectedVehicle;

		if(GameData.GetVehicleAvailable(vehicle.index))
			return;

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		// The coin balance is checked before asking, and checked again when the delayed exchange
		// completes.
		if(vehicle.GetCoinsCost() > GameData.GetTotalCoinCount())
		{
			infoPopup.Show(Translation.Get("coinsforcars.notenough"));
		}
		else
		{
			confirmPopup.Show(Translation.Format("common.buythisforcoins", vehicle.label, vehicle.GetCoinsCost()), (result)=> 
			{
				if(result == 1)
					CoinsForProductTransaction(vehicle.index);
			});
		}
	}

	void OnUnavaliableClicked()
	{
		if(prices == null)
			return;
	}

	void OnExit()
	{
		DisablePreviewRacks();
		inTransition = true;
		ShopManager.instance.ExitShop();
	}

	void CoinsForProductTransaction(int vehicleIndex)
	{
		isTransacting = true;
		EnableInteraction(false);

		// spinner
		purchaseStatus.Show(Translation.Get("iap.purchasing"));

		// A three-second spinner runs before the exchange. On success the coins are spent, the
		// vehicle is unlocked, bonus coins are added, the vehicle is equipped, and everything is
		// saved.
		Global.After(new WaitForSeconds(3f), ()=>
		{
			isTransacting = false;
			EnableInteraction(!inTransition);

			// The coin exchange looks the vehicle up in dataSet.data by its VehicleInfo.index.
			VehicleInfo vehicle = dataSet.data[vehicleIndex];

			if(vehicle.GetCoinsCost() > GameData.GetTotalCoinCount())
			{
				TimedTransactionStatus(Translation.Get("coinsforcars.notenough"), 2f);
			}
			else
			{
				TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2f);
				GameData.SpendCoinsOnProduct(vehicle.GetCoinsCost());
				GameData.SetVehicleUnlocked(vehicleIndex);
                GameData.AddCoinsByCoinsForCars(vehicle.bonusCoins);
                GameData.SetVehicle(vehicle.index);
				GameData.Save(false);

				Analytics.CoinsForProductEvent("Purchased", vehicle.id);
			}
														    
			UpdateState();
		});
	}

	// Inspection notes

	void UpdateInfoNotes()
	{
		VehicleInfo info = SelectedVehicle;
		int infoCount = 0;

		CostumeItemInfo bundledCostume = info.bundledCostume;

		if (bundledCostume != null)
		{
			string label = Translation.Format("common.comeswith.costume", bundledCostume.label);
			FillTab(ref infoCount, null, label, ()=> 
				{
					ToggleInspection(false);
					CostumeShopUI.showThisCostume = bundledCostume.index;
					ShopManager.instance.SetState((int)ShopManager.State.Costume);
				}, null);
		}

		if (!GameData.GetVehicleAvailable(info.index))
		{
			// Bonus coins are listed only while the vehicle is still locked.
			if (info.bonusCoins > 0)
			{
				FillTab(ref infoCount, bonusCoins, Translation.Format("costumes.coins", info.bonusCoins), null);
			}
		}

		int special = (int)info.specialAbility;

		if(special > -1)
		{
			string title = string.Empty;
			string desc = string.Empty;

			switch (info.specialAbility)
			{
				case Vehicle.Ability.Money: 
					title = "vehicles.2xcredits"; 
					desc = "vehicles.2xcreditsallcars"; 
					break;

				case Vehicle.Ability.Missiles: 
					title = "vehicles.startsmissiles"; 
					desc = "vehicles.longermissiles"; 
					break;

				case Vehicle.Ability.Shield: 
					title = "vehicles.startsshield"; 
					desc = "vehicles.longershield"; 
					break;

				case Vehicle.Ability.Armor: 
					title = "vehicles.startsarmor"; 
					desc = "vehicles.longerarmor"; 
					break;

				case Vehicle.Ability.LMG: 
					title = "vehicles.startlmg"; 
					desc = "vehicles.longerlmg"; 
					break;
			}

			// The icon comes from specialAbilities, indexed by the ability value. Tapping the note
			// shows the title and description together.
			FillTab(ref infoCount, specialAbilities[special], Translation.Get(title), ()=> { infoPopup.Show(Translation.Get(title) + ". " + Translation.Get(desc)); });
		}

		UpdateInfoNotes(infoCount);
	}

	/// <summary>
	/// Tab slots are reused in order. The first slot is the template itself and later slots are
	/// clones. If one vehicle needs three notes, the template and two clones exist; a later vehicle
	/// with one note fills slot 0, and UpdateInfoNotes hides slots 1 and 2.
	/// </summary>
	protected void FillTab(ref int index, Sprite sprite, string text, System.Action onTap, Sprite onTapIcon = null)
	{
		if (index == infoNotes.Count)
		{
			Transform tabRoot = index == 0 ? noteTemplate : Instantiate(noteTemplate, noteRoot);
			infoNotes.Add(new TabSelectionScreen.InfoNote(tabRoot));
		}

		infoNotes[index].Fill(sprite, text, onTap, onTapIcon);
		index++;
	}

	/// <summary>
	/// The whole panel is hidden when there are no notes. Unused slots are hidden but kept.
	/// </summary>
	void UpdateInfoNotes(int noteCount)
	{
		noteRoot.gameObject.SetActive(noteCount > 0);

		for (int i = noteCount; i < infoNotes.Count; i++)
			infoNotes[i].SetActive(false);
	}

	void ShowInfoPopUp(string message) 
	{
		infoPopup.Show(Translation.Get(message));
	}

	public static void RegisterDeeplinkHandlers()
	{
		// The path is either a numeric vehicle index or a vehicle id resolved through GetIndex. An
		// index outside the data range is ignored. A valid one is stored in showThisVehicle, and
		// the shop is loaded in its vehicle state, where OnEnable picks it up.
		DeepLinks.RegisterDeeplinkHandler("vehicle", (string path, Dictionary<string, object> args)=>
		{         
			string vehicleNamePath = path;
			
			int vehicleIndex = 0;
			
			if(!int.TryParse(vehicleNamePath, out vehicleIndex))
            {
				vehicleIndex = VehicleInfoSet.instance.GetIndex(vehicleNamePath);
			}
			
			if(vehicleIndex >= 0 && vehicleIndex < VehicleInfoSet.instance.data.Length)
			{
				showThisVehicle = vehicleIndex;
				GameManager.instance.LoadShop(ShopManager.State.Vehicles);
			}
		});
	}
}
