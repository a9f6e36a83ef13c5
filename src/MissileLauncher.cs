using UnityEngine;

/// <summary>
/// Logic for visuals for missile launcher
/// </summary>
public class MissileLauncher : MonoBehaviour
{
    public GameObject missilePrefab;
    public Transform missileRef;
    private GameObject baseObject;
    private Animator animator;

    /// <summary>
    /// Parent missile, save indexes on itself and disable base (to disable visuals for ability)
    /// </summary>
    private void Awake()
    {
        // One missile per launcher, created under missileRef. parentXForm is assigned after
        // Instantiate, so the missile's first OnEnable sees null and does not launch.
        Missile missile = ((GameObject)Instantiate(missilePrefab, missileRef.position, missileRef.rotation)).GetComponent<Missile>();
        missile.transform.parent = missileRef;
        missile.parentXForm = missileRef;
        baseObject = transform.Find("Launcher_Base").gameObject;
        // The base stays hidden until the Missiles ability turns on.
        baseObject.SetActive(false);
        animator = GetComponent<Animator>();
    }
    /// <summary>
    /// Register events.
    /// </summary>
    private void OnEnable()
    {
        // Paired with OnDisable, so a disabled launcher receives no callbacks.
        VehicleAbilityManager.onPickupStatusChanged += ToggleLauncher;
        Vehicle.onVehicleCliffed += DisableLauncher;
    }
    /// <summary>
    /// Unregister events.
    /// </summary>
    private void OnDisable()
    {
        VehicleAbilityManager.onPickupStatusChanged -= ToggleLauncher;
        Vehicle.onVehicleCliffed -= DisableLauncher;
    }

    /// <summary>
    /// Manager ability to fire.
    /// </summary>
    /// <param name="type">Type of pickup.</param>
    /// <param name="isOn">Is pickup available.</param>
    private void ToggleLauncher(Vehicle.Ability type, bool isOn)
    {
        // Only the missiles ability drives the launcher
        if(type != Vehicle.Ability.Missiles)
        {
            return;
        }
        if (isOn)
        {
            baseObject.SetActive(true);
            animator.SetTrigger("Enable");
        }
        else
        {
            // Only the animation trigger is set here; the base is hidden by DisableBase.
            animator.SetTrigger("Disable");
        }
    }
    /// <summary>
    /// Set animation trigger to disable launcher
    /// similar to "ToggleLauncher" but more specific and doesn't depend on parameters
    /// </summary>
    private void DisableLauncher()
    {
        animator.SetTrigger("Disable");
    }
    /// <summary>
    /// Disables launcher base, manages animation triggering
    /// </summary>
    private void DisableBase()
    {
        baseObject.SetActive(false);
    }
}
