/*
 * Turns physics trigger contacts from objects on the chosen layers into events. Each entity (the
 * collider's rigidbody object, or else the collider's own object) is counted once per overlapping
 * collider. As a result, onEnter and onExit fire once per entity, and onOccupied and onVacant fire
 * on each change between empty and non-empty. Each event invokes its UnityEvent and sends its
 * message names to the entity, after delay seconds if set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class TriggerZone : MonoBehaviour
{
    public LayerMask detectionLayer;
    public UnityEvent onEnter;
    public UnityEvent onExit;
    public UnityEvent onOccupied;
    public UnityEvent onVacant;
    public float delay;
    public string[] onEnterMessages;
    public string[] onExitMessages;
    public string[] onOccupiedMessages;
    public string[] onVacantMessages;

    /// <summary>
    /// Holds, for each entity, the number of its colliders inside the zone. Entries are removed at
    /// zero, so Count is the number of entities present.
    /// </summary>
    private Dictionary<GameObject, int> detectedEntities = new Dictionary<GameObject, int>();


    void OnDisable()
    {
        // The counts are dropped without firing exit events, so a re-enabled zone starts empty.
        detectedEntities.Clear();
    }

    public bool isOccupied
    {
        get { return detectedEntities.Count > 0; }
    }

    void Fire(System.Action callback)
    {
        // With a delay of zero or less, callbacks run synchronously inside the physics callback.
        if (delay <= 0f) { callback(); }
        else
        {
            StartCoroutine(DoFire(callback));
        }
    }

    IEnumerator DoFire(System.Action callback)
    {
        yield return new WaitForSeconds(delay);
        callback();
    }

    void OnTriggerEnter(Collider other)
    {
        GameObject go;
        if (other.attachedRigidbody != null)
        {
            go = other.attachedRigidbody.gameObject;
        }
        else
        {
            go = other.gameObject;
        }
        // The layer test uses the collider's own object; layer 8, for example, needs bit 256 set
        // in the mask.
        if ((detectionLayer.value & 1 << other.gameObject.layer) == 0)
        {
            return;
        }

        // Checked before the entity is added, so it fires only when the first entity arrives in an
        // empty zone.
        if (detectedEntities.Count == 0)
        {
            Fire(() =>
            {
                onOccupied.Invoke();

                BroadcastMessage(go, onOccupiedMessages);
            });
        }
        if (!detectedEntities.ContainsKey(go))
        {
            detectedEntities[go] = 1;
            Fire(() =>
            {
                onEnter.Invoke();

                BroadcastMessage(go, onEnterMessages);
            });
        }
        else
        {
            detectedEntities[go] = detectedEntities[go] + 1;
        }
    }

    private void BroadcastMessage(GameObject target, string[] messages)
    {
        if (messages == null || messages.Length == 0) { return; }

        foreach (string message in messages)
        {
            target.SendMessage(message, SendMessageOptions.DontRequireReceiver);
        }
    }

    void OnTriggerExit(Collider other)
    {
        if ((detectionLayer.value & 1 << other.gameObject.layer) == 0)
        {
            return;
        }

        // ignore anything which did not enter the zone already
        GameObject go;
        if (other.attachedRigidbody != null)
        {
            go = other.attachedRigidbody.gameObject;
        }
        else
        {
            go = other.gameObject;
        }

        if (!detectedEntities.ContainsKey(go))
        {
            return;
        }

        detectedEntities[go] = detectedEntities[go] - 1;
        if (detectedEntities[go] == 0)
        {
            detectedEntities.Remove(go);
            Fire(() =>
            {
                onExit.Invoke();

                BroadcastMessage(go, onExitMessages);
            });
        }

        // Runs after the removal above, so the entity that just left is the one that receives
        // onVacantMessages.
        if (detectedEntities.Count == 0)
        {
            Fire(() =>
            {
                onVacant.Invoke();

                BroadcastMessage(go, onVacantMessages);
            });
        }
    }
}
