using UnityEngine;
using UnityEngine.Events;

// Handles base live cycle mono MonoEvents
public class MonoEventListener : MonoBehaviour
{
    // Events raised on each lifecycle step
    public UnityEvent awake;
    public UnityEvent onEnable;
    public UnityEvent start;
    public UnityEvent onDisable;

    // Awake
    private void Awake()
    {
        // Each event mirrors one Unity callback: awake, onEnable, then start before the first
        // frame. onEnable and onDisable repeat on every toggle.
        if (awake != null)
        {
            awake.Invoke();
        }
    }

    // On
    private void OnEnable()
    {
        if (onEnable != null)
        {
            onEnable.Invoke();
        }
    }

    // Start
    private void Start()
    {
        if (start != null)
        {
            start.Invoke();
        }
    }

    // Off
    private void OnDisable()
    {
        if (onDisable != null)
        {
            onDisable.Invoke();
        }
    }
}
