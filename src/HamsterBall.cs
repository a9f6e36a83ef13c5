using UnityEngine;

// The hamster-ball crash effect: a ball that closes round the thrown driver (it is made where the
// driver is) and rolls on with the driver's speed, the driver riding at its centre. The ball picks up
// coins on the way (its layer is one that collects).
public class HamsterBall : MonoBehaviour
{
	// The driver inside was a replay's ghost: what the ball collects is not the player's.
	[System.NonSerialized]
	public bool wasDriverGhost;

	private Rigidbody rBody;
	private Rigidbody driverBody;

	private void Awake()
	{
		rBody = GetComponent<Rigidbody>();
		Driver driver = GameManager.instance.playerVehicle.myDriver;
		wasDriverGhost = driver.isGhost;
		driverBody = driver.mainBody;
		rBody.velocity = driverBody.velocity;
	}

	private void FixedUpdate()
	{
		if (driverBody == null)
			return;
		driverBody.position = rBody.position;
		driverBody.velocity = rBody.velocity;
	}
}
