/*
 * Runs the prize-crate screen. Awake caches up to three crate slots by child name. Init lays out
 * the used slots and builds hidden prize models inside the crates. Update turns a gamepad choice
 * or a touch raycast into selectedPrizeIndex and starts PrizeOpeningSequece, which opens the
 * crates in turn. Alongside it, DelayEffects places the effects on the winner and then
 * FocusOnPrize pans and zooms the camera onto it while shrinking the rest. Orientation changes
 * recompute orthographic sizes and re-anchor crates, and the focusing and sequenceComplete flags
 * decide which camera size applies.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PrizeScreenCameraController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened controller is the one exposed.
    /// </summary>
    public static PrizeScreenCameraController instance;

    /// <summary>
    /// Raised by DelayEffects once FXDelay has passed, just before the effects are moved onto the
    /// winning crate.
    /// </summary>
    public static System.Action onPrizeRevealed;
    /// <summary>
    /// Raised with the chosen PrizeInfo as soon as a crate is picked, by gamepad or touch.
    /// </summary>
    public static System.Action<PrizeInfo> onPrizeSelected;

    public float transitionTime = 1;
    /// <summary>
    /// Seconds between the winning crate's Open trigger and the second crate's.
    /// </summary>
    public float secondCrateDelay = 5;
    public float thirdCrateDelay = 0.5f;
    public float focusDelay = 1;
    /// <summary>
    /// Counted from the start of PrizeOpeningSequece, because DelayEffects runs alongside the
    /// crate-opening waits rather than after them.
    /// </summary>
    public float FXDelay = 3.5f;
    
    /// <summary>
    /// Sizes every per-slot array. prizeCount is how many slots are in use; it is static, so it is
    /// shared by every instance and reassigned by Init.
    /// </summary>
    private const int MAX_PRIZE_COUNT = 3;
    private static int prizeCount = 3;
    /// <summary>
    /// -1 means nothing chosen yet. While it is -1, Update accepts input and UpdateSelectedScale
    /// applies the gamepad highlight.
    /// </summary>
    private int selectedPrizeIndex = -1;

    /// <summary>
    /// Start view width in world units for landscape; portrait adds a lerp between orthoStartMin
    /// and orthoStartMax.
    /// </summary>
    private float orthoStartBase = 26;
    public float orthoStartMin;
    public float orthoStartMax;
    /// <summary>
    /// Overwritten by every CalculateOrthoSize call, so any value set here does not survive.
    /// </summary>
    public float orthographicStartBaseWidth = 1;
    
    /// <summary>
    /// Both sizes are recomputed by CalculateOrthoSize; FocusOnPrize blends from the first to the
    /// second.
    /// </summary>
    public float startOrthoSize = 1;
    public float endOrthoSize = 1;
    public float minEndOrthoSize = 4.5f;
    public float orthographicEndBaseWidth = 7.5f;

    public float minEndOrthoSizeCostumePortrait = 2.25f;
    public float orthoEndWidthCostumePortrait = 2.25f;
    private Vector3 camOffsetPortrait = new Vector3(0, 1f, 0);

    public float minEndOrthoSizeCostumeLandscape = 3.5f;
    public float orthoEndWidthCostumeLandscape = 3.5f;
    private Vector3 camOffsetLandscape = new Vector3(0, 0.75f, 0);

    /// <summary>
    /// Maps normalized time 0..1 to the blend factor shared by the camera move, the zoom and the
    /// shrinking of the other crates.
    /// </summary>
    public AnimationCurve transitionCurve;
    public LayerMask buttonMask;
    
    /// <summary>
    /// Landscape and portrait anchors; crates are reparented under one set or the other according
    /// to the current orientation.
    /// </summary>
    private Transform[] LS_Pos = new Transform[MAX_PRIZE_COUNT];
    private Transform[] PT_Pos = new Transform[MAX_PRIZE_COUNT];

    private Transform[] prizeRoot = new Transform[MAX_PRIZE_COUNT];
    private Animator[] prizeAnimator = new Animator[MAX_PRIZE_COUNT];
    private Transform[] prizeOffset = new Transform[MAX_PRIZE_COUNT];
    private Transform[] crateRoot = new Transform[MAX_PRIZE_COUNT];
    private Transform[] touchColliders = new Transform[MAX_PRIZE_COUNT];
    /// <summary>
    /// Current smoothed uniform scale of each crate, written back to the crates every physics step.
    /// </summary>
    private float[] prizeScalers = new float[MAX_PRIZE_COUNT];

    private Transform cameraXForm;
    private Camera cam;

    private GameObject audioSource;
    private Transform effects;

    /// <summary>
    /// Stays false until Init, so Update ignores all input before the prizes exist.
    /// </summary>
    private bool selectingEnabled;
    /// <summary>
    /// focusing is true only while FocusOnPrize runs and sequenceComplete is true after it ends;
    /// together they decide the camera size and parent.
    /// </summary>
    private bool sequenceComplete;
    private bool focusing;

    /// <summary>
    /// Built at runtime by CreatePrizes; entry i belongs to crate slot i.
    /// </summary>
    [System.NonSerialized]
    public PrizeInfo[] prizes;

    /// <summary>
    /// Looks children up by 1-based names, e.g. i = 0 gives "LS_Pos_01" and "PrizeRoot_01". A
    /// missing PrizeRoot or CarCrate makes the chained lookups below throw, so the hierarchy must
    /// contain all three slots.
    /// </summary>
    void Awake()
    {
        instance = this;

        Transform root = transform;
        for (int i = 0; i < MAX_PRIZE_COUNT; i++)
        {
            LS_Pos[i] = root.Find("LS_Pos_0" + (i + 1));
            PT_Pos[i] = root.Find("PT_Pos_0" + (i + 1));

            prizeRoot[i] = root.Find("PrizeRoot_0" + (i + 1));
            crateRoot[i] = prizeRoot[i].transform.Find("CarCrate");
            prizeAnimator[i] = crateRoot[i].GetComponent<Animator>();
            prizeOffset[i] = root.Find("Prize_0" + (i + 1) + "_xForm");

            touchColliders[i] = prizeRoot[i].Find("TouchCollider");
        }
        effects = root.Find("FX");
        audioSource = root.Find("Audio").gameObject;

        // root now points at CamRoot, so the camera is searched under it rather than under the
        // controller.
        root = transform.Find("CamRoot");
        cameraXForm = root.Find("Camera");
        cam = cameraXForm.GetComponent<Camera>();
        
        // Needs cam from the line above and GameManager.instance to be ready.
        CalculateOrthoSize();
    }

    /// <summary>
    /// prizeCount becomes the longer array's length. Slots past the shorter array get only one kind
    /// of prize. Both arrays must stay within MAX_PRIZE_COUNT.
    /// </summary>
    public void Init(VehicleInfo[] vehicles, CostumeItemInfo[] costumes)
    {
        prizeCount = Mathf.Max(vehicles.Length, costumes.Length);
        gamepadSelectedPrize = Mathf.Min(gamepadSelectedPrize, prizeCount - 1); // the middle crate, or the last of fewer

        SetPrizeDisplayPositions();
        
        selectingEnabled = true;

        // Crates beyond prizeCount are left as they were rather than deactivated.
        for (int i = 0; i < MAX_PRIZE_COUNT; i++)
        {
            if (i < prizeCount)
                crateRoot[i].gameObject.SetActive(true);
        }

        SetTouchColliders();

        CreatePrizes(vehicles, costumes);
    }

    /// <summary>
    /// With three prizes, each crate sits on its own anchor. With two, each of the first two
    /// anchors is moved to the x midway between its world x and the next anchor's world x, written
    /// as a local x. With one, only the first crate is reparented, and its anchor is moved to local
    /// x 0.
    /// </summary>
    void SetPrizeDisplayPositions()
    {
        Transform[] xForm = GameManager.instance.orientation == ScreenOrientation.LandscapeRight ? LS_Pos : PT_Pos;

        if (prizeCount > 2)
        {
            for (int i = 0; i < prizeCount; i++)
            {
                prizeRoot[i].parent = xForm[i];
                prizeRoot[i].localPosition = Vector3.zero;
            }
        }
        else if (prizeCount == 2)
        {
            for (int i = 0; i < prizeCount; i++)
            {
                prizeRoot[i].parent = xForm[i];
                prizeRoot[i].localPosition = Vector3.zero;

                if (i < prizeCount)
                {
                    float middleX = (xForm[i].position.x + xForm[i + 1].position.x) / 2;
                    xForm[i].localPosition = new Vector3(middleX, xForm[i].localPosition.y, xForm[i].localPosition.z);
                }
            }
        }
        else
        {
            prizeRoot[0].parent = xForm[0];
            xForm[0].localPosition = new Vector3(0, xForm[0].localPosition.y, xForm[0].localPosition.z);
        }
    }

    /// <summary>
    /// Disabling colliders past prizeCount keeps touches from selecting an empty slot.
    /// </summary>
    void SetTouchColliders()
    {
        for (int i = 0; i < touchColliders.Length; i++)
        {
            if (i > prizeCount - 1)
                touchColliders[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Resets selection each time the screen is shown. Slot 1 is the middle crate. Both gamepad
    /// flags start true, so an ACTION press still held from the previous screen, or a stick still
    /// pushed, is ignored until released.
    /// </summary>
    void OnEnable()
    {
        selectedPrizeIndex = -1;
        gamepadSelectedPrize = 1;
        gamepadActionNotHeldDownOnStart = true;
        gamepadRepeatedInputBlocker = true;

        prizeScalers[0] = 1;
        prizeScalers[1] = 1;
        prizeScalers[2] = 1;
        
        GameManager.onOrientationChanged += UpdateOrientation;
        UpdateOrientation();
    }

    void UpdateOrientation()
    {
        CalculateOrthoSize();
        SetPrizePositions();
    }

    /// <summary>
    /// Landscape example: base 26 at 1920×1080 (aspect 1.778) gives 26 / 1.778 / 2 ≈ 7.31. The end
    /// size is 7.5 / 1.778 / 2 ≈ 2.11, which is raised to minEndOrthoSize 4.5. In portrait, aspect
    /// is below 1 and serves directly as the lerp factor.
    /// </summary>
    void CalculateOrthoSize()
    {
        float orthographicSize = 0;

        float w = Screen.width;
        float h = Screen.height;
        float aspect = w / h;

        if(GameManager.instance.orientation == ScreenOrientation.LandscapeRight)
        {
            orthographicStartBaseWidth = orthoStartBase;
            orthographicSize = (orthographicStartBaseWidth / aspect) / 2;
        }
        else
        {
            orthographicStartBaseWidth = (orthoStartBase + Mathf.Lerp(orthoStartMin, orthoStartMax, aspect));

            orthographicSize = ((orthographicStartBaseWidth / 2) / aspect) / 2;
        }

        startOrthoSize = orthographicSize;
        endOrthoSize = (orthographicEndBaseWidth / aspect) / 2;

        if(endOrthoSize < minEndOrthoSize)
            endOrthoSize = minEndOrthoSize;

        // After the sequence, the end size applies. During focusing, FocusOnPrize owns the size.
        // Otherwise the start size applies.
        if(sequenceComplete)
            cam.orthographicSize = endOrthoSize;
        else if(!focusing)
            cam.orthographicSize = orthographicSize;
    }
    
    /// <summary>
    /// Transform.parent assignment keeps world position, so setting localPosition to zero is what
    /// snaps each crate onto its anchor.
    /// </summary>
    void SetPrizePositions()
    {
        Transform[] xForm = GameManager.instance.orientation == ScreenOrientation.LandscapeRight ? LS_Pos : PT_Pos;

        for (int i = 0; i < prizeCount; i++)
        {
            prizeRoot[i].parent = xForm[i];
            prizeRoot[i].localPosition = Vector3.zero;
        }

        if(sequenceComplete || focusing)
        {
            // selectedPrizeIndex is always at least 0 here, because either flag is set only after
            // a crate has been chosen.
            effects.position = prizeRoot[selectedPrizeIndex].position;

            if (focusing == false)
                cameraXForm.parent = prizeOffset[selectedPrizeIndex];
        }
    }

    void OnDisable()
    {
        GameManager.onOrientationChanged -= UpdateOrientation;
    }

    /// <summary>
    /// Each row lists the opening order for a chosen slot, winner first; for example, choosing 1
    /// opens 1, then 0, then 2. The second and third crates are skipped when fewer prizes exist.
    /// </summary>
    IEnumerator PrizeOpeningSequece()
    {
        audioSource.SetActive(true);

        StartCoroutine(DelayEffects());

        int[][] crateOrder = new int[][] { new int[] { 0, 1, 2 }, new int[] { 1, 0, 2 }, new int[] { 2, 1, 0 } };

        prizeAnimator[crateOrder[selectedPrizeIndex][0]].SetTrigger("Open");

        yield return new WaitForSeconds(secondCrateDelay);

        if (prizeCount > 1)
            prizeAnimator[crateOrder[selectedPrizeIndex][1]].SetTrigger("Open");


        yield return new WaitForSeconds(thirdCrateDelay);

        if (prizeCount > 2)
            prizeAnimator[crateOrder[selectedPrizeIndex][2]].SetTrigger("Open");

    }

    /// <summary>
    /// With the defaults, the effects appear 3.5 s after selection and the camera focus starts 1 s
    /// after that.
    /// </summary>
    IEnumerator DelayEffects()
    {
        yield return new WaitForSeconds(FXDelay);

        if(onPrizeRevealed != null)
            onPrizeRevealed();

        effects.position = prizeRoot[selectedPrizeIndex].position;
        effects.gameObject.SetActive(true);
        prizeRoot[selectedPrizeIndex].GetComponent<Rotator>().enabled = true;

        yield return new WaitForSeconds(focusDelay);

        StartCoroutine(FocusOnPrize());
    }

    /// <summary>
    /// t grows by deltaTime / transitionTime and is capped at 1. The curve is evaluated before the
    /// yield, so the first frame uses t = 0. A transitionTime of 0 gives an infinite step, capped
    /// to 1, so the move lasts one frame.
    /// </summary>
    IEnumerator FocusOnPrize()
    {
        focusing = true;

        Vector3 startPos = cameraXForm.position;
        Vector3 endPos;

        endPos = prizeOffset[selectedPrizeIndex].position;
        
        float t = 0;

        do
        {            
            float curveValue = transitionCurve.Evaluate(t);
            
            for(int i = 0; i < prizeCount; i++)
            {
                if(i != selectedPrizeIndex)
                    prizeRoot[i].localScale = Vector3.Lerp(Vector3.one, Vector3.zero, curveValue);
            }

            cameraXForm.position = Vector3.Lerp(startPos, endPos, curveValue);
            cam.orthographicSize = Mathf.Lerp(startOrthoSize, endOrthoSize, curveValue);

            // Keeps crates on the right anchors if orientation changes mid-move; because focusing
            // is true, this leaves the camera size and parent alone.
            UpdateOrientation();

            yield return null;

            t = Mathf.Min(1, t + (Time.deltaTime / transitionTime));
        }
        while (t < 1);

        for(int i = 0; i < prizeCount; i++)
        {
            if (i != selectedPrizeIndex)
                prizeRoot[i].gameObject.SetActive(false);
        }

        focusing = false;
        sequenceComplete = true;

        // With sequenceComplete now set, this call snaps the size to endOrthoSize and parents the
        // camera to the winner's offset transform.
        UpdateOrientation();
    }

    /// <summary>
    /// Each slot pairs the costume and the vehicle at the same index; either can be null. The
    /// costume prefab is instantiated only to borrow its meshes for the doll model, and then
    /// destroyed. All renderers are moved to the UI layer and hidden until revealed.
    /// </summary>
    public void CreatePrizes(VehicleInfo[] vehicles, CostumeItemInfo[] costumes)
    {
        prizes = new PrizeInfo[prizeCount];

        for (int i = 0; i < prizeCount; i++)
        {
            CostumeItemInfo costume = (i < costumes.Length) ? costumes[i] : null;
            VehicleInfo vehicle = (i < vehicles.Length) ? vehicles[i] : null;

            prizes[i] = new PrizeInfo(costume, vehicle);

            List<MeshRenderer> meshes = new List<MeshRenderer>();

            GameObject costumeObj = null;

            //Get Costume
            if(costume != null)
            {
                GameObject tempCarCostumeAsset = Instantiate<GameObject>(costume.LoadPrefab());

                MeshFilter[] costumeMesh = tempCarCostumeAsset.GetComponentsInChildren<MeshFilter>(); // Assimp spits out a pointless node before the mesh. so we can't use GetComponent<MeshFilter> in the parent gameobject
                
                costumeObj = Instantiate<GameObject>(Resources.Load<GameObject>(costume.GetDollPath()), crateRoot[i]);


                List<MeshFilter> newMeshList = new List<MeshFilter>();
                MeshFilter[] allCostumeMeshes = costumeObj.GetComponentsInChildren<MeshFilter>();

                //We want to seperate the head doll from the non head doll partsso we can animate it seperately
                for (int j = 0; j < allCostumeMeshes.Length; j++)
                {
                    // Only the mesh's direct parent name is checked.
                    if (allCostumeMeshes[j].transform.parent.name != "Head")
                        newMeshList.Add(allCostumeMeshes[j]);
                }


                // Pairs meshes by index, so the costume's mesh order must match the doll's
                // non-Head meshes, and the doll needs at least as many of them.
                for (int j = 0; j < costumeMesh.Length; j++)
                    newMeshList[j].sharedMesh = costumeMesh[j].sharedMesh;

                
                costumeObj.name = "Doll";
                costumeObj.GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(costume.GetAnimationPath());
                
                Destroy(tempCarCostumeAsset);

                meshes.AddRange(costumeObj.GetComponentsInChildren<MeshRenderer>());
            }
            
            //Get Vehicle
            GameObject vehicleObj = null;

            if (vehicle != null)
            {
                vehicleObj = Instantiate<GameObject>(vehicle.LoadPrefab(), crateRoot[i]);

                // Kinematic so the display vehicle stays put inside the crate instead of being
                // simulated.
                vehicleObj.GetComponent<Vehicle>().rBody.isKinematic = true;
                vehicleObj.GetComponent<Vehicle>().rBody.interpolation = RigidbodyInterpolation.None;
                vehicleObj.GetComponent<Vehicle>().DisableEffects();

                meshes.AddRange(vehicleObj.GetComponentsInChildren<MeshRenderer>());
            }


            //If both a costume and vehicle exist, offset their positions
            if (costume != null && vehicle != null)
            {
                costumeObj.transform.localPosition = new Vector3(1.5f, 0, 0);
                vehicleObj.transform.localPosition = new Vector3(-0.8f, 0, 0);
            }

            //Set layers
            int UILayer = LayerMask.NameToLayer("UI");

            foreach (MeshRenderer mesh in meshes)
            {
                mesh.gameObject.layer = UILayer;
                // Turned back on per slot by ShowPrizeMeshes.
                mesh.enabled = false; //Start with them disabled
            }

            prizes[i].meshes = meshes.ToArray();
        }
    }

    /// <summary>
    /// index must be below prizeCount, since prizes holds exactly that many entries.
    /// </summary>
    void ShowPrizeMeshes(int index)
    {
        foreach (MeshRenderer mesh in prizes[index].meshes)
        {
            mesh.enabled = true;
        }
    }

    /// <summary>
    /// Fixed-index wrappers for slots 0, 1 and 2, each taking no arguments.
    /// </summary>
    public void Prize_01_Revealed()
    {
        ShowPrizeMeshes(0);
    }

    public void Prize_02_Revealed()
    {
        ShowPrizeMeshes(1);
    }

    public void Prize_03_Revealed()
    {
        ShowPrizeMeshes(2);
    }

    GameObject currentUIVehicleRoot;
    
    /// <summary>
    /// Slot highlighted by the gamepad; Update clamps it to 0..prizeCount-1.
    /// </summary>
    int gamepadSelectedPrize;
    /// <summary>
    /// Stays true until ACTION has been released once after OnEnable.
    /// </summary>
    bool gamepadActionNotHeldDownOnStart;
    /// <summary>
    /// Stays true from one step until the stick or D-pad returns near centre.
    /// </summary>
    bool gamepadRepeatedInputBlocker;

    private Vector2 touchPos;

    private Transform winningRoot;

	void FixedUpdate () 
    {	
        UpdateSelectedScale();
    }

    bool playJumpBuffer = false;

    /// <summary>
    /// Applies the previous step's scale, then moves 45% of the way toward the goal. For example,
    /// going 1 → 1.1 gives 1.045, then about 1.070, converging in a few steps. A crate grows to 1.1
    /// or shrinks to 0.9 only when a gamepad is in use and nothing is chosen yet.
    /// </summary>
    private void UpdateSelectedScale()
    {
        for (int i = 0; i < prizeCount; i++)
        {
            prizeRoot[i].localScale = new Vector3(prizeScalers[i], prizeScalers[i], prizeScalers[i]);

            float goal = 1;

            if (selectedPrizeIndex == -1 && Gamepad.UsingGamepad())
                goal = (gamepadSelectedPrize == i) ? 1.1f : 0.9f;

            prizeScalers[i] += (goal - prizeScalers[i]) * 0.45f;
        }
    }

	void Update () 
    {
        if (!selectingEnabled)
            return;

	    if(Gamepad.UsingGamepad() && selectedPrizeIndex == -1)
        {
            // Summing D-pad and left stick lets either one move the highlight.
            float leftAxi = Gamepad.GetAxis(Gamepad.Axis.D_PAD_X) + Gamepad.GetAxis(Gamepad.Axis.L_JOYSTICK_X);

            // One step per push: after a step the blocker is set, and it clears only once |axis|
            // drops below 0.25.
            if(!gamepadRepeatedInputBlocker)
            {
                if(Mathf.Abs(leftAxi) > 0.25f)
                {
                    if(leftAxi < 0)
                    {
                        gamepadSelectedPrize--;
                    }
                    else
                    {
                        gamepadSelectedPrize++;
                    }
                    
                    // Clamps rather than wraps, so pushing past the end crate does nothing.
                    gamepadSelectedPrize = Mathf.Clamp(gamepadSelectedPrize, 0, prizeCount - 1);


                    gamepadRepeatedInputBlocker = true;
                }
            }

            if(gamepadRepeatedInputBlocker)
            {
                if(Mathf.Abs(leftAxi) < 0.25f)
                {
                    gamepadRepeatedInputBlocker = false;
                }
            }



            if (gamepadActionNotHeldDownOnStart == false)
            {                
                if (Gamepad.GetButtonDown(Gamepad.Button.ACTION))
                {
                    // Setting the index stops further input, since both input branches require -1.
                    selectedPrizeIndex = gamepadSelectedPrize;

                    StartCoroutine(PrizeOpeningSequece());

                    winningRoot = crateRoot[selectedPrizeIndex].parent;

                    if (onPrizeSelected != null)
                        onPrizeSelected(prizes[selectedPrizeIndex]);
                }
            }

            if (gamepadActionNotHeldDownOnStart == true)
            {
                if (Gamepad.GetButtonUp(Gamepad.Button.ACTION))
                    gamepadActionNotHeldDownOnStart = false;
            }
        }

        // Only the first touch, and only on the frame it begins, can pick a crate.
        if (Input.touchCount > 0 && selectedPrizeIndex == -1)
        {
            if(Input.GetTouch(0).phase == TouchPhase.Began)
            {
                Vector2 touchRay = Input.GetTouch(0).position;
                // Orthographic camera, so the ray starts at the touched point and runs along the
                // camera's forward axis, up to 200 units within buttonMask.
                Vector3 ray = cam.ScreenToWorldPoint(touchRay);

                RaycastHit hit;

                if (Physics.Raycast(ray, cameraXForm.forward, out hit, 200, buttonMask, QueryTriggerInteraction.Ignore))
                {
                    Touchable touch = hit.transform.GetComponent<Touchable>();

                    if (touch != null)
                    {
                        // The Touchable's touchID is used directly as the slot index, so it must
                        // match the crate's position in the arrays.
                        selectedPrizeIndex = touch.touchID;

                        StartCoroutine(PrizeOpeningSequece());

                        winningRoot = touch.transform.parent;

                        onPrizeSelected(prizes[selectedPrizeIndex]);
                    }
                }
            }
        }


    }
}
