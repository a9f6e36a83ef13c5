using UnityEngine;

// A prop that breaks: hit by a missile's blast or a thrown projectile, its whole model goes and its
// pieces (the children of "Broken", each with a Rigidbody) fly off, away from what hit it.
public class DestructibleProp : MonoBehaviour
{
	public float pieceSpeed = 5f;
	public float explosionScale = 3f; // an explosion throws the pieces this much harder

	private GameObject intact;
	private GameObject broken;
	private Collider myCollider;
	private bool destructed;

	private void Awake()
	{
		intact = transform.Find("Intact").gameObject;
		broken = transform.Find("Broken").gameObject;
		myCollider = GetComponent<Collider>();
		broken.SetActive(false);
	}

	/// <summary>
	/// Breaks the prop (once).
	/// </summary>
	/// <param name="other">What hit it: the pieces fly away from it.</param>
	/// <param name="explosion">An explosion hit it.</param>
	public void Destruct(Collider other, bool explosion)
	{
		if (destructed)
			return;
		destructed = true;

		myCollider.enabled = false;
		intact.SetActive(false);
		broken.SetActive(true);

		Vector3 from = other != null ? other.transform.position : transform.position;
		float speed = explosion ? pieceSpeed * explosionScale : pieceSpeed;
		foreach (Rigidbody piece in broken.GetComponentsInChildren<Rigidbody>())
		{
			Vector3 away = piece.position - from;
			away.y = Mathf.Max(away.y, 0f);
			piece.isKinematic = false;
			piece.velocity = (away.normalized + Vector3.up) * speed;
		}
	}
}
