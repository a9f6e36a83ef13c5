using UnityEngine;

/*
 * Pickup control and data for crash effect mystery box.
 */
public class CrashEffectPickup : Pickup
{
    // Animation curve for pickup pulse.
    public AnimationCurve effectPulse;
    public GameObject[] effects;

    [SerializeField]
    private float selectionDuration = 2;

    public delegate int HandleGetReplayCrashEffect();
    public delegate void HandleSetReplayCrashEffect(int id);
    /// <summary>
    /// The handler may overwrite seed through ref; range is the count of selectable effects.
    /// </summary>
    public delegate void HandleGetSeedForCrashEffectPickup(ref int seed, int range);

    public static HandleGetReplayCrashEffect onHandleGetReplayCrashEffect;
    public static HandleSetReplayCrashEffect onHandleSetReplayCrashEffect;
    public static HandleGetSeedForCrashEffectPickup onHandleGetSeedForCrashEffectPickup;

    // Index and time stamps.
    private int selectionIndex;
    private float selectionTimestamp;

    private Transform effectRoot;

    /// <summary>
    /// Caches the effect root of the pickup.
    /// </summary>
    private void Awake()
    {
        // Base holds one child per crash effect, named after the enum values, and is also the
        // transform the pulse scales.
        effectRoot = transform.Find("Base");
    }

    /// <summary>
    /// Ensures we init our effects.
    /// </summary>
    private void Start()
    {
        // Effects must exist before effects.Length is used as the selection range.
        SetProjectCrashEffects();

        // Only the index is chosen here; no effect object is activated.
        if (onHandleGetSeedForCrashEffectPickup != null)
        {
            onHandleGetSeedForCrashEffectPickup(ref selectionIndex, effects.Length);
        }
        else
        {
            selectionIndex = Random.Range(0, effects.Length);
        }
    }

    /// <summary>
    /// Caches out crash effects to pickup.
    /// </summary>
    private void SetProjectCrashEffects()
    {
        CrashEffect.Effect[] allEffects = (CrashEffect.Effect[])System.Enum.GetValues(typeof(CrashEffect.Effect));
        // The first enum value is left out, so effects[i] matches the enum value at i + 1; e.g.
        // five enum values give four effects.
        effects = new GameObject[allEffects.Length - 1];

        for (int i = 0; i < effects.Length; ++i)
        {
            effects[i] = effectRoot.Find(allEffects[i + 1].ToString()).gameObject;
        }
    }

    /// <summary>
    /// Called when object becomes active. Locally caches effects.
    /// </summary>
    private void OnEnable()
    {
        // Builds the list only when none is assigned; Start rebuilds it regardless.
        if (effects == null)
            SetProjectCrashEffects();
    }

    /// <summary>
    /// Drives our animation curve pulse based on time stamp.
    /// </summary>
    private void Update()
    {
        // Calculates the normalize progression time based on the animation curve.
        float normalizeProgression = (Time.time - selectionTimestamp) / selectionDuration;

        // Re-size the base root of the pickup.
        effectRoot.localScale = (Vector3.one * effectPulse.Evaluate(normalizeProgression));

        // If the curve reaches 1 or more, select next effect - as the curve is 0 at each end.
        if (normalizeProgression >= 1)
            CycleSelection();
    }

    /// <summary>
    /// Shows the next crash effect and restarts the pulse.
    /// </summary>
    private void CycleSelection()
    {
        effects[selectionIndex].SetActive(false);
        // Wraps to 0 after the last effect.
        selectionIndex = selectionIndex < (effects.Length - 1) ? selectionIndex + 1 : 0;
        effects[selectionIndex].SetActive(true);

        selectionTimestamp = Time.time;

        // We skip over the blue flames.
        if (selectionIndex == 3)
            CycleSelection();
    }

    /// <summary>
    /// Gives the selected crash effect to the player's driver.
    /// </summary>
    /// <param name="other">Collider that collected the pickup.</param>
    protected override void OnCollected(Collider other)
    {
        // -1 means there is no replay value, so the current selection is used.
        int id = -1;

        if (onHandleGetReplayCrashEffect != null)
        {
            id = onHandleGetReplayCrashEffect();
        }

        if (id == -1)
        {
            id = selectionIndex;
        }

        if (onHandleSetReplayCrashEffect != null)
        {
            onHandleSetReplayCrashEffect(selectionIndex);
        }

        // Set crash effect on driver.
        GameManager.instance.playerVehicle.myDriver.AddCrashEffect(effects[id].name, GameManager.instance.playerVehicle.crashed && other.gameObject.layer == driverLayer);
        base.OnCollected(other);
    }
}
