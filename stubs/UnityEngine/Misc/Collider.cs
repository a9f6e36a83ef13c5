// Stand-in for Unity's Collider, BoxCollider, SphereCollider, CapsuleCollider and WheelCollider, written
// from the project's callers: plain state, with bounds worked out from the shape and the transform.
// Nothing collides unless a caller sends the contact (OnTriggerEnter, OnCollisionEnter).
namespace UnityEngine
{
	public class Collider : Component
	{
		bool m_Enabled = true;
		bool m_IsTrigger;

		public bool enabled
		{
			get { return m_Enabled; }
			set { m_Enabled = value; }
		}

		public bool isTrigger
		{
			get { return m_IsTrigger; }
			set { m_IsTrigger = value; }
		}

		/// <summary>The rigidbody on this object or the nearest parent with one.</summary>
		public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }

		// The shape's box in the object's local space.
		internal virtual Bounds localBounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }

		/// <summary>The world-space box around the shape (empty while disabled or inactive, as in Unity).</summary>
		public Bounds bounds
		{
			get
			{
				if (!m_Enabled || gameObject == null || !gameObject.activeInHierarchy)
					return new Bounds(Vector3.zero, Vector3.zero);
				return Renderer.TransformBounds(localBounds, transform);
			}
		}

		/// <summary>The point of the bounds nearest to position.</summary>
		public Vector3 ClosestPointOnBounds(Vector3 position)
		{
			var b = bounds;
			var min = b.min;
			var max = b.max;
			return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
		}
	}

	public class BoxCollider : Collider
	{
		Vector3 m_Center;
		Vector3 m_Size = Vector3.one;

		public Vector3 center
		{
			get { return m_Center; }
			set { m_Center = value; }
		}

		public Vector3 size
		{
			get { return m_Size; }
			set { m_Size = value; }
		}

		internal override Bounds localBounds { get { return new Bounds(m_Center, m_Size); } }
	}

	public class SphereCollider : Collider
	{
		Vector3 m_Center;
		float m_Radius = 0.5f;

		public Vector3 center
		{
			get { return m_Center; }
			set { m_Center = value; }
		}

		public float radius
		{
			get { return m_Radius; }
			set { m_Radius = value; }
		}

		internal override Bounds localBounds { get { return new Bounds(m_Center, Vector3.one * (2f * m_Radius)); } }
	}

	public class CapsuleCollider : Collider
	{
		Vector3 m_Center;
		float m_Radius = 0.5f;
		float m_Height = 2f;
		int m_Direction = 1;

		public Vector3 center
		{
			get { return m_Center; }
			set { m_Center = value; }
		}

		public float radius
		{
			get { return m_Radius; }
			set { m_Radius = value; }
		}

		public float height
		{
			get { return m_Height; }
			set { m_Height = value; }
		}

		/// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
		public int direction
		{
			get { return m_Direction; }
			set { m_Direction = value; }
		}

		internal override Bounds localBounds
		{
			get
			{
				float d = 2f * m_Radius;
				float h = Mathf.Max(m_Height, d);
				var size = new Vector3(m_Direction == 0 ? h : d, m_Direction == 1 ? h : d, m_Direction == 2 ? h : d);
				return new Bounds(m_Center, size);
			}
		}
	}

	/// <summary>A wheel: its settings, and isGrounded as a caller sets it (false until then).</summary>
	public class WheelCollider : Collider
	{
		Vector3 m_Center;
		float m_Radius = 0.5f;
		float m_SuspensionDistance = 0.3f;
		float m_Mass = 20f;
		float m_MotorTorque;
		float m_BrakeTorque;
		float m_SteerAngle;
		bool m_IsGrounded;

		public Vector3 center
		{
			get { return m_Center; }
			set { m_Center = value; }
		}

		public float radius
		{
			get { return m_Radius; }
			set { m_Radius = value; }
		}

		public float suspensionDistance
		{
			get { return m_SuspensionDistance; }
			set { m_SuspensionDistance = value; }
		}

		public float mass
		{
			get { return m_Mass; }
			set { m_Mass = value; }
		}

		public float motorTorque
		{
			get { return m_MotorTorque; }
			set { m_MotorTorque = value; }
		}

		public float brakeTorque
		{
			get { return m_BrakeTorque; }
			set { m_BrakeTorque = value; }
		}

		public float steerAngle
		{
			get { return m_SteerAngle; }
			set { m_SteerAngle = value; }
		}

		public bool isGrounded
		{
			get { return m_IsGrounded; }
			set { m_IsGrounded = value; }
		}

		internal override Bounds localBounds { get { return new Bounds(m_Center, Vector3.one * (2f * m_Radius)); } }
	}
}
