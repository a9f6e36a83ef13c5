using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;

#if UNITY_PURCHASING
using UnityEngine.Purchasing;
#endif

public class CostumeShopUI : MonoBehaviour
{
	public float cameraFOVSpeed = 1.0f;
	public SnapListController dragInput;
	public GameObject itemPreviewRackObj;
	public ItemPreviewRack previewRack;
	public GameObject cameraRig;

	private int costumeIndex;
	private CostumePreviewObject costumeDisplay { get { return costumeDisplays[costumeIndex]; } }

	public CostumeItemInfo[] availableCostumes;
	private CostumeInfoSet dataSet;

	private Text itemName;
	private Text cashBuyLabel;
	private Text coinBuyLabel;
	private Text extraItemInfo;
	private Image itemSetIcon;
	private CostumePreviewObject[] costumeDisplays;

	public enum Action { None = -1, Equip, Buy, Unavailable, Secret }
	private const int ACTION_COUNT = 4;
	private GameObject[] actionObjs;
	private GameObject actionSetObj;
	private GameObject itemPlateObj;
	private GameObject inspectObj;
	private GameObject stopInspectObj;
	private GameObject additionalInfoObj;

	public ScrollItemFocus scrollFocus;

	List<TabSelectionScreen.InfoNote> infoNotes = new List<TabSelectionScreen.InfoNote>();

	private string[] prices;
	private bool isTransacting;
	private bool inTransition;
	public PurchaseStatus purchaseStatus;

	private bool setupComplete;
	public void Setup()
	{
		if (setupComplete)
		{
			return;
		}
		dataSet = Resources.Load<CostumeInfoSet>(Global.ResourceRoot + "/CostumeSet");
		purchaseStatus = new PurchaseStatus(transform.Find("TransactionStatus"));
		actionSetObj = transform.Find("Actions").gameObject;
		itemPlateObj = transform.Find("Item").gameObject;
		itemName = transform.Get<Text>("Item/Text");
		itemSetIcon = transform.Get<Image>("Item/Icon");
		var equipObj = transform.Find("Actions/Equip").gameObject;
		var cashObj = transform.Find("Actions/CashBuy").gameObject;
		var unavailableObj = transform.Find("Actions/Unavailable").gameObject;
		var secretObj = transform.Find("Actions/Secret").gameObject;
		actionObjs = new GameObject[] { equipObj, cashObj, unavailableObj, secretObj };
		cashBuyLabel = actionObjs[(int)Action.Buy].GetComponentInChildren<Text>();
		inspectObj = transform.Find("Inspection/Inspect").gameObject;
		stopInspectObj = transform.Find("Inspection/Back").gameObject;
		inspectObj.GetComponent<Button>().onClick.AddListener(() => { ToggleInspection(true); });
		stopInspectObj.GetComponent<Button>().onClick.AddListener(() => { ToggleInspection(false); });
		actionObjs[(int)Action.Equip].GetComponent<Button>().onClick.AddListener(OnPlayClicked);
		actionObjs[(int)Action.Buy].GetComponent<Button>().onClick.AddListener(OnCashBuyClicked);
		actionObjs[(int)Action.Unavailable].GetComponent<Button>().onClick.AddListener(OnUnavaliableClicked);

		additionalInfoObj = transform.Find("Actions/AdditionalInfo").gameObject;
		extraItemInfo = additionalInfoObj.transform.Find("Text").GetComponent<Text>();
		
		costumeInspectionCamera = cameraRig.GetComponentInChildren<Camera>();
		noteRoot = transform.Find("InspectionPanel/Info");
		noteTemplate = noteRoot.Find("InfoTab");
		infoPopup = new InfoPopup(transform.parent.Find("InfoPopup"));

		RequestPrices();
		Initialize();
		setupComplete = true;
	}

	void OnEnable()
	{
		StoreManager.TransactionUpdateEvent += OnTransactionUpdate;
		
		if (!setupComplete)
		{
			Setup();
		}

		if (ShopManager.selectedTheme != lastTheme)
		{
			Initialize();
		}

		FindCostume();
		previewRack.gameObject.SetActive(true);
		previewRack.SetItemFocus(costumeIndex);
		cameraRig.SetActive(true);

		UpdateState();
	}

	void OnDisable()
	{
		StoreManager.TransactionUpdateEvent -= OnTransactionUpdate;
		if (ShopManager.exiting)
			return;
		DisablePreviewRacks();
	}

	public void DisablePreviewRacks()
	{
		cameraRig.SetActive(false);
		previewRack.gameObject.SetActive(false);
		for (int i = 0; i < powerupDioramas.Length; i++)
		{
			powerupDioramas[i].SetActive(false);
		}
	}
	
	void Update()
	{
		if (inspecting)
		{
			if (costumeInspectionCamera.fieldOfView > INSPECTION_FOV)
			{
				costumeInspectionCamera.fieldOfView -= cameraFOVSpeed;
			}
		}
		else
		{
			if (costumeInspectionCamera.fieldOfView < RACK_FOV)
			{
				costumeInspectionCamera.fieldOfView += cameraFOVSpeed;
			}
		}
	}



	public static int showThisCostume = -1;
	void FindCostume()
	{
		if (showThisCostume > -1)
		{
			int found = Array.FindIndex(availableCostumes, costume => costume.index == showThisCostume);
			if (found > -1)
			{
				costumeIndex = found;
			}
			showThisCostume = -1;
		}
		else
		{
			costumeIndex = 0;
		}
	}

	int lastTheme = -1;
	void Initialize()
	{
		availableCostumes = CostumeInfoSet.instance.GetThemeLocationCostumes(ShopManager.selectedTheme);
		lastTheme = ShopManager.selectedTheme;
		costumeDisplays = new CostumePreviewObject[availableCostumes.Length];

		if (previewRack.gameObject == itemPreviewRackObj) // one copy of the rack, made once and initialized again for each theme
		{
			this.previewRack = Instantiate(itemPreviewRackObj, itemPreviewRackObj.transform.position, itemPreviewRackObj.transform.rotation, itemPreviewRackObj.transform.parent).GetComponent<ItemPreviewRack>();
		}
		previewRack.Initialize(GetSetProgression, GetItemObject);

		dragInput.onDirectionIncrement = TryIndexCycle;
		dragInput.onFocusClick = () => { ToggleInspection(true); };
	}

	private bool CheckIfBundledVehicleIsSecret(CostumeItemInfo data)
	{
		if (data.bundledVehicle == null)
		{
			return false;
		}
		else if (data.bundledVehicle.available_secret)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	float GetSetProgression()
	{
		return costumeIndex + dragInput.progression;
	}
	
	Transform GetItemObject(int index)
	{
		if (index >= availableCostumes.Length)
		{
			return null;
		}

		Material mat = null;
		if (availableCostumes[index].bundledVehicle != null && availableCostumes[index].bundledVehicle.available_secret && !GameData.GetCostumeAvailable(availableCostumes[index].index))
		{
			mat = ShopManager.instance.secretMaterial;
		}

		CostumePreviewObject costume;
		if (availableCostumes[index].driver == 0)
		{
			costume = ItemPreviewSystem.instance.GetPreviewObject(ItemPreviewSystem.ItemType.MaleCostume, availableCostumes[index].index, mat) as CostumePreviewObject;
		}
		else
		{
			costume = ItemPreviewSystem.instance.GetPreviewObject(ItemPreviewSystem.ItemType.FemaleCostume, availableCostumes[index].index, mat) as CostumePreviewObject;
		}

		costume.SetInteractible(false);
		costumeDisplays[index] = costume;

		var pivot = costume.GetComponent<Pivot>();
		costume.transform.eulerAngles = new Vector3(pivot.restAngle.x, pivot.restAngle.y, costume.transform.eulerAngles.z);

		var animator = costume.GetComponentInChildren<Animator>();
		animator.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(availableCostumes[index].GetAnimationPath());

		return costume.transform;
	}

	public bool TryIndexCycle(int direction)
	{
		var prevIndex = costumeIndex;
		costumeIndex = Mathf.Clamp(costumeIndex + direction, 0, availableCostumes.Length - 1);

		if (prevIndex == costumeIndex)
		{
			return false;
		}

		UpdateState();
		return true;
	}

	void UpdateState()
	{
		UpdateInfoPlate();
		UpdateActionState();
		UpdateInfoNotes();
		SetSpecialDiorama();
	}

	CostumeItemInfo SelectedCostume { get { return availableCostumes[costumeIndex]; } }

	void UpdateInfoPlate()
	{
		var item = SelectedCostume;
		itemName.text = item.label;
		itemSetIcon.sprite = ThemeMapDatabase.instance.content[item.set].theme.themeIcon;
	}

	void UpdateActionState()
	{
		var item = SelectedCostume;

		if (GameData.GetCostumeAvailable(item.index))
		{
			SetActionState(Action.Equip);
		}
		else if (item.bundledVehicle != null && item.bundledVehicle.available_secret)
		{
			SetActionState(Action.Secret);
		}
		else if (!String.IsNullOrEmpty(prices[item.index]))
		{
			cashBuyLabel.Set(prices[item.index]);
			SetActionState(Action.Buy);
		}
		else
		{
			SetActionState(Action.Unavailable);
		}
	}

	public void SetActionState(Action action)
	{
		for (int i = 0; i < ACTION_COUNT; i++)
		{
			actionObjs[i].SetActive(i == (int)action);
		}
	}
	const float INSPECTION_FOV = 35;
	const float RACK_FOV = 45;

	Camera costumeInspectionCamera;
	bool inspecting;
	void ToggleInspection(bool on)
	{
		ShopManager.instance.screenControls.gameObject.SetActive(!on);
		costumeDisplay.SetInteractible(on);
		dragInput.pause = on;
		inspecting = on;

		if (on)
		{
			CommonScreen.instance.HideUI();
			for (int i = 0; i < costumeDisplays.Length; i++)
			{
				if (costumeDisplays[i] != null)
				{
					costumeDisplays[i].gameObject.SetActive(i == costumeIndex);
				}
			}
		}
		else
		{
			CommonScreen.instance.ShowUI();
			for (int i = 0; i < costumeDisplays.Length; i++)
			{
				if (costumeDisplays[i] != null)
				{
					costumeDisplays[i].gameObject.SetActive(true);
				}
			}
		}

		ShopManager.instance.ShowCommonUI(!on);
		inspectObj.SetActive(!on);
		stopInspectObj.SetActive(on);
	}

	void EnableInteraction(bool enable)
	{
		dragInput.enabled = enable;
		inspectObj.SetActive(enable);
		ShopManager.instance.EnableInteraction(enable);
	}

	protected void RequestPrices()
	{
		var costumes = CostumeInfoSet.instance;
		prices = new string[costumes.data.Length];

		var productIds = Array.ConvertAll(
			costumes.data, costume => costume.bundledVehicle != null
				? costume.bundledVehicle.id
				: costume.GetId());

		StoreManager.GetStoreProducts(productIds, products =>
		{
			if (this == null)
			{
				return;
			}

			for (int i = 0; i < costumes.data.Length; i++)
			{
				var costume = costumes.data[i];
				var id = costume.bundledVehicle != null
					? costume.bundledVehicle.id
					: costume.GetId();

				StoreProduct product;
				if (products.TryGetValue(id, out product))
				{
					prices[i] = product.price;
				}
			}

			if (setupComplete && isActiveAndEnabled)
			{
				UpdateActionState();
			}
		});
	}

	void OnTransactionUpdate(string productIdentifier, StoreManager.SKPaymentTransactionState state)
	{
		var productId = SelectedCostume.bundledVehicle != null
			? SelectedCostume.bundledVehicle.id
			: SelectedCostume.GetId();

		if (state == StoreManager.SKPaymentTransactionState.Purchased)
		{
			UpdateState();
		}

		if (productIdentifier != productId)
		{
			return;
		}

		if (state == StoreManager.SKPaymentTransactionState.Purchasing)
		{
			purchaseStatus.Show(Translation.Get("iap.purchasing"));
			return;
		}

		isTransacting = false;
		EnableInteraction(!inTransition && !isTransacting);
		UpdateState();

		if (state == StoreManager.SKPaymentTransactionState.Deferred)
		{
			TimedTransactionStatus(Translation.Get("iap.transactiondeferred"), 2f);
		}
		else if (state == StoreManager.SKPaymentTransactionState.Purchased)
		{
			GameData.SetCostume(SelectedCostume.driver, SelectedCostume.index);
			GameData.SetDriver(SelectedCostume.driver);
			GameData.Save();

			UpdateState();
			TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2f);
		}
		else if (state == StoreManager.SKPaymentTransactionState.Failed)
		{
			TimedTransactionStatus(Translation.Get("iap.transactionfailed"), 2f);
		}
		else if (state == StoreManager.SKPaymentTransactionState.Canceled)
		{
			TimedTransactionStatus(Translation.Get("iap.transactionfailed"), 2f);
		}
	}

	void CoinsForProductTransaction(int costumeIndex)
	{
		isTransacting = true;
		EnableInteraction(false);
		purchaseStatus.Show(Translation.Get("iap.purchasing"));
		Global.After(new WaitForSeconds(3f), () =>
		{
			isTransacting = false;
			EnableInteraction(!inTransition);

			CostumeItemInfo costumeInfo = dataSet.data[costumeIndex];

			if (costumeInfo.GetCoinsCost() > GameData.GetTotalCoinCount())
			{
				TimedTransactionStatus(Translation.Get("coinsforcars.notenough"), 2f);
			}
			else
			{
				TimedTransactionStatus(Translation.Get("iap.purchasesuccessful"), 2f);

				GameData.SpendCoinsOnProduct(costumeInfo.GetCoinsCost());
				if (costumeInfo.bundledVehicle != null)
				{
					GameData.SetVehicleUnlocked(costumeInfo.bundledVehicle.index);
				}
				else
				{
					GameData.SetCostumeUnlocked(costumeIndex);
				}

				GameData.SetCostume(SelectedCostume.driver, SelectedCostume.index);
				GameData.SetDriver(SelectedCostume.driver);
				GameData.Save();
				Analytics.CoinsForProductEvent("Purchased", costumeInfo.GetId());
			}
			UpdateState();
		});
	}

	public void StartTransaction(string product)
	{
		isTransacting = true;
		EnableInteraction(false);
		StoreManager.RequestProductPayment(product);
	}

	void TimedTransactionStatus(string message, float duration)
	{
		purchaseStatus.Show(message);
		StartCoroutine(TimedTransactionStatusDismiss(duration));
	}

	IEnumerator TimedTransactionStatusDismiss(float duration)
	{
		yield return new WaitForSeconds(duration);
		if (purchaseStatus != null)
			purchaseStatus.SetActive(false);
	}

	void OnPlayClicked()
	{
		OnEquipClicked();
		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		OnExit();
	}

	void OnEquipClicked()
	{
		var costume = SelectedCostume;

		if (!GameData.GetCostumeAvailable(costume.index))
		{
			return;
		}

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		GameData.SetCostume(costume.driver, costume.index);
		GameData.SetDriver(costume.driver);
		GameData.Save();
		UpdateState();
	}

	void OnCashBuyClicked()
	{
		var costume = SelectedCostume;
		var costumeIndex = costume.index;
		if (GameData.GetCostumeAvailable(costumeIndex))
		{
			return;
		}

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);

		var productId = SelectedCostume.bundledVehicle != null
			? SelectedCostume.bundledVehicle.id
			: costume.GetId();

		StartTransaction(productId);
	}

	public void OnCoinBuyClicked()
	{
		var costume = SelectedCostume;
		var costumeIndex = costume.index;
		if (GameData.GetCostumeAvailable(costumeIndex) || !costume.GetCanPurchaseWithCoins())
		{
			return;
		}

		AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		bool canPurchase = costume.GetCoinsCost() < GameData.GetTotalCoinCount();
		
		CoinsForProductTransaction(costumeIndex);
	}

	void OnUnavaliableClicked()
	{
		if (prices == null)
		{
			return;
		}
	}

	void OnExit()
	{
		DisablePreviewRacks();
		inTransition = true;
		ShopManager.instance.ExitShop();
	}

	Transform noteRoot, noteTemplate;
	void UpdateInfoNotes()
	{
		var data = SelectedCostume;
		int noteCount = 0;

		var bundledVehicle = data.bundledVehicle;
		if (bundledVehicle != null)
		{
			var name2 = Translation.Format("common.comeswith.car", bundledVehicle.label);
			FillTab(ref noteCount, null, name2, () =>
			{
				ToggleInspection(false);
				VehicleShopUI.showThisVehicle = bundledVehicle.index;
				ShopManager.instance.SetState((int)ShopManager.State.Vehicles);
			}, viewPack);
		}

		if (data.bonusCoins > 0)
		{
			FillTab(ref noteCount, bonusCoins, Translation.Format("costumes.coins", data.bonusCoins), null, null);
		}

		int powerupIndex = (int)data.specialAbility;
		if (powerupIndex > 0)
		{
			string name = data.specialAbility.ToString();
			var text = Translation.Get(crashEffectNoteStrings[powerupIndex - 1]);
			FillTab(ref noteCount, specialAbilities[powerupIndex - 1], text, () =>
			{
				infoPopup.Show(text + ". " + Translation.Get("costumes.effectdoubler"));
			}, null);
		}

		UpdateInfoNotes(noteCount);
	}

	static string[] crashEffectNoteStrings = new string[]
	{
		"costumes.hamster",
		"costumes.gravity",
		"costumes.rocket",
		"costumes.bomb"
	};

	protected void FillTab(ref int index, Sprite sprite, string text, System.Action onTap, Sprite onTapIcon)
	{
		if (index == infoNotes.Count)
		{
			var to = index == 0 ? noteTemplate : Instantiate(noteTemplate, noteRoot);
			infoNotes.Add(new TabSelectionScreen.InfoNote(to));
		}

		infoNotes[index].Fill(sprite, text, onTap, onTapIcon);
		index++;
	}

	void UpdateInfoNotes(int noteCount)
	{
		noteRoot.gameObject.SetActive(noteCount > 0);
		for (int i = noteCount; i < infoNotes.Count; i++)
		{
			infoNotes[i].SetActive(false);
		}
	}

	public GameObject[] powerupDioramas;
	public Vector3 powerupDisplayPos, hamsterballDisplayPos;
	void SetSpecialDiorama()
	{
		if (SelectedCostume.specialAbility == CrashEffect.Effect.None)
		{
			return;
		}

		int index = (int)SelectedCostume.specialAbility - 1;
		if (powerupDioramas[index].gameObject.activeInHierarchy)
		{
			return;
		}

		powerupDioramas[index].gameObject.SetActive(true);
		powerupDioramas[index].transform.SetParent(costumeDisplay.transform);
		if (SelectedCostume.specialAbility == CrashEffect.Effect.HamsterBall)
		{
			powerupDioramas[index].transform.localPosition = hamsterballDisplayPos;
		}
		else
		{
			powerupDioramas[index].transform.localPosition = powerupDisplayPos;
		}
		powerupDioramas[index].transform.SetParent(previewRack.transform);
	}

	public Sprite bonusCoins, viewPack, specialTabIcon;
	public Sprite[] specialAbilities;

	InfoPopup infoPopup;
	void ShowInfoPopUp(string message)
	{
		infoPopup.Show(Translation.Get(message));
	}

	public static void RegisterDeeplinkHandlers()
	{
		DeepLinks.RegisterDeeplinkHandler("costume", (path, args) =>
		{
			string pathString = path;
			int index = 0;
			if (!Int32.TryParse(pathString, out index))
			{
				index = CostumeInfoSet.instance.GetIndex(pathString);
			}
			if (index >= 0 && index < CostumeInfoSet.instance.data.Length)
			{
				showThisCostume = index;
				GameManager.instance.LoadShop(ShopManager.State.Costume);
			}
		});
	}
}
