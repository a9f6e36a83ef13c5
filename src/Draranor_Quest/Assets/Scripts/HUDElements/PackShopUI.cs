using UnityEngine;
using UnityEngine.UI;



public class PackShopUI : MonoBehaviour
{
    public static int showThisPack = -1;



    //-============-//
    //   Members  //
    //-============-//
    
    public SnapListController dragInput;
    public ItemPreviewRack previewRack;
    public GameObject cameraRig;

    public GameObject packDiorama;
    


    //-========-//
    //  Data  //
    //-========-//

    private Text namePlate;
    private Button viewPackObj;

    private int packIndex;
    private PurchasePacks.Pack[] packs;
    private PackPreviewObject[] packDisplays;

    private bool isTransacting;
    private bool inTransition;
    private bool setupComplete;

    // UI
    public PurchaseStatus purchaseStatus;
    public AllPacksScreen allPacksScreen;
    public PackScreen packsScreen;



    //-=================-//
    //   Getters/Set   //
    //-=================-//

    PackPreviewObject packDisplay
    {
        get
        {
            // Holds null until the rack has asked for that index through GetItemObject.
            return packDisplays[packIndex];
        }
    }



    //-============-//
    //  Lifecycle //
    //-============-//

    public void Setup()
    {
        // Setup runs once. It may be called from outside before OnEnable, which then skips it.
        if (setupComplete) return;

        namePlate = transform.Find("Item/Text").GetComponent<Text>();
        packs = PurchasePacks.GetAllValidPacks();

        viewPackObj = transform.Find("ViewPack").GetComponent<Button>();
        viewPackObj.onClick.AddListener(LoadPackDetails);

        Initialize();
        setupComplete = true;



        GameObject backTextObj = transform.Find("NoPacks").gameObject;
        // With no valid packs, only the NoPacks text shows and the name plate and view button are
        // hidden.
        bool active = SelectedPack != null;
        namePlate.transform.parent.gameObject.SetActive(active);
        viewPackObj.gameObject.SetActive(active);
        backTextObj.SetActive(!active);
    }

    void OnEnable()
    {
        // First ensure things are setup
        if (!setupComplete) Setup();



        //Reset our index
        packIndex = 0;

        if (SelectedPack == null) previewRack.gameObject.SetActive(false);
        else
        {
            previewRack.gameObject.SetActive(true);
            previewRack.SetItemFocus(packIndex);
        }

        //Diorama is dependent on it's camera rig being active
        cameraRig.SetActive(true);

        //Load our deets
        UpdateItemPlate();
    }
    void OnDisable()
    {
        //Cleanup
        cameraRig.SetActive(false);
        previewRack.gameObject.SetActive(false);
    }



    //-==================-//
    //  Initialization  //
    //-==================-//

    private void Initialize()
    {
        //Setup the diorama
        packDisplays = new PackPreviewObject[packs.Length];

        //Setup the itembox
        previewRack.Initialize(GetSetProgression, GetItemObject);



        //Function Hookups
        dragInput.onDirectionIncrement = TryIndexCycle;

        dragInput.onFocusClick = LoadPackDetails;
    }



    //-=================================-//
    //   Itembox // Transition Methods   //
    //-=================================-//

    private float GetSetProgression()
    {
        // Whole part is the pack index and the fractional part is the drag in progress; 2 plus 0.4
        // puts the rack 40% toward pack 3.
        return packIndex + dragInput.progression;
    }

    // Callback from rack items to figure out where they get stuck on the rack
    private Transform GetItemObject(int index)
    {
        // Returns null past the last pack. Each call instantiates a new diorama and replaces the
        // stored entry.
        if (index >= packs.Length) return null;

        //Create display from the item
        PackPreviewObject display = GetPackPreviewObject(packs[index]);
        display.gameObject.SetActive(true);
        packDisplays[index] = display;

        return display.transform;
    }



    //-======================-//
    //   Cycling // UI Update //
    //-======================-//

    public bool TryIndexCycle(int direction)
    {
        if (packs.Length == 0) return false;

        int previousPackIndex = packIndex;
        // Clamped, with no wrap-around. At either end it returns false so the drag input knows no
        // move happened.
        packIndex = Mathf.Clamp(packIndex + direction, 0, packs.Length - 1);
        if(previousPackIndex == packIndex)
        {
            return false;
        }

        //Update UI
        UpdateItemPlate();

        //Success
        return true;
    }

    //Update the display plate with the menu item we are on's name
    private void UpdateItemPlate()
    {
        //Get selected pack
        var pack = SelectedPack;

        //Set the plate to its title
        if (pack != null)
        {
            namePlate.text = pack.title;
        }
    }


    private void LoadPackDetails()
    {
        var pack = SelectedPack;
        if (pack == null) return;

        allPacksScreen.GoToPack(pack.productID);
    }


    //-========-//
    // Getter //
    //-========-//

    // The currently selected pack

    PurchasePacks.Pack SelectedPack
    {
        get
        {
            if (packs == null || packs.Length == 0) return null;
            // packIndex is reset to 0 on enable and clamped when cycling, so it stays in range
            // while packs exist.
            return packs[packIndex];
        }
    }

    /* -=== Utility Methods === */

    // Get a pack preview object based on the pack data

    public PackPreviewObject GetPackPreviewObject(PurchasePacks.Pack pack)
    {
        // Created at the scene root, not under this object, so disabling the shop doesn't hide it.
        GameObject packObj = Instantiate(packDiorama);
        var packViewModel = packObj.GetComponent<PackPreviewObject>();
        packViewModel.Skin(pack);
        return packViewModel;
    }
}
