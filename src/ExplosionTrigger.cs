using UnityEngine;

// A traffic car a missile blows up: a big explosion, and the car thrown up off the road, rolling over.
public class ExplosionTrigger : MonoBehaviour
{
	public float upSpeed = 15f;
	public float spinSpeed = 5f;

	private bool exploded;

	private void OnEnable()
	{
		exploded = false;
	}

	public void Explode()
	{
		if (exploded)
			return;
		exploded = true;

		FXManager.instance.CreateFX(FXManager.FXType.Explosion, transform.position, Quaternion.identity);
		Rigidbody rBody = GetComponentInParent<Rigidbody>();
		if (rBody != null)
		{
			rBody.isKinematic = false;
			rBody.velocity += Vector3.up * upSpeed;
			rBody.angularVelocity = transform.forward * spinSpeed;
		}
	}
}
