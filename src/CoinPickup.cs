using UnityEngine;

/// <summary>
/// Functionality for collectibles
/// </summary>
public class CoinPickup : Pickup
{
    public static event System.Action onCoinCollected;

    protected override void OnCollected(Collider other)
    {
        // Check to see if coin was collected by an actual user and not a ghost
        int otherLayer = other.gameObject.layer;
        bool playerWasGhost = false;

        // The ghost flag is read per collider layer: from the touching vehicle, from the player's
        // driver, or from the hamster ball. Any other layer counts as not ghost.
        if (otherLayer == vehicleLayer)
            playerWasGhost |= other.GetComponentInParent<Vehicle>().bGhost;
        else if (otherLayer == driverLayer)
            playerWasGhost |= GameManager.instance.playerVehicle.myDriver.isGhost;
        else if (otherLayer == hamsterLayer)
            playerWasGhost |= other.GetComponent<HamsterBall>().wasDriverGhost;

        // Ghost contacts still play the effect and consume the pickup below, but never add a coin
        // or raise onCoinCollected.
        if (!playerWasGhost)
        {
            GameData.AddCollectedCoin();

            // Blinger
            // Convert world position to canvas position of vanity canvas
            Vector3 castPosition = RectTransformExtension.WorldToCanvasPosition(CoinBlinger.instance.canvasRect, CameraManager.instance.activeCamera, transform.position);

            CoinBlinger.instance.SpawnBling(castPosition, GameData.GetCoinValue());

            if (onCoinCollected != null)
            {
                onCoinCollected();
            }
        }

        Rigidbody otherRBody = other.gameObject.layer == vehicleLayer ? other.transform.root.GetComponent<Vehicle>().rBody : other.GetComponent<Rigidbody>();
        // Spawn effect and make it move upwards quickly
        if (otherRBody != null)
        {
            Vector3 vel = otherRBody.velocity;
            // Horizontal x is multiplied by five and y is at least 5, so the effect always rises;
            // e.g. velocity (2, -3, 4) becomes (10, 5, 4).
            vel = new Vector3(vel.x * 5, Mathf.Max(vel.y, 5), vel.z);
            FXManager.instance.CreateFX(FXManager.FXType.CoinCollect, transform.position, Quaternion.identity, vel);
        }

        base.OnCollected(other);
    }
}
