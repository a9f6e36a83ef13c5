// Stand-in for Unity's Collision and ContactPoint, written from the project's callers: built by a test or
// the start program and sent as OnCollisionEnter/Stay/Exit, as the engine would on a touch.
using System;

namespace UnityEngine
{
	public struct ContactPoint
	{
		Vector3 m_Point;
		Vector3 m_Normal;
		Collider m_ThisCollider;
		Collider m_OtherCollider;
		float m_Separation;

		public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation = 0f)
		{
			m_Point = point;
			m_Normal = normal;
			m_ThisCollider = thisCollider;
			m_OtherCollider = otherCollider;
			m_Separation = separation;
		}

		public Vector3 point { get { return m_Point; } }
		public Vector3 normal { get { return m_Normal; } }
		public Collider thisCollider { get { return m_ThisCollider; } }
		public Collider otherCollider { get { return m_OtherCollider; } }
		public float separation { get { return m_Separation; } }
	}

	/// <summary>A touch with another collider, seen from the object that receives it.</summary>
	public class Collision
	{
		Rigidbody m_Rigidbody;
		ContactPoint[] m_Contacts = new ContactPoint[0];

		public Collision() { }

		/// <param name="collider">The other object's collider.</param>
		public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
		{
			this.collider = collider;
			this.relativeVelocity = relativeVelocity;
			this.contacts = contacts;
		}

		/// <summary>The other object's collider.</summary>
		public Collider collider { get; set; }

		/// <summary>The other object's rigidbody: as set, else its collider's attached rigidbody.</summary>
		public Rigidbody rigidbody
		{
			get { return m_Rigidbody != null ? m_Rigidbody : (collider != null ? collider.attachedRigidbody : null); }
			set { m_Rigidbody = value; }
		}

		/// <summary>The other object: the rigidbody's if there is one, else the collider's.</summary>
		public GameObject gameObject
		{
			get
			{
				var body = rigidbody;
				return body != null ? body.gameObject : (collider != null ? collider.gameObject : null);
			}
		}

		public Transform transform
		{
			get
			{
				var go = gameObject;
				return go != null ? go.transform : null;
			}
		}

		public Vector3 relativeVelocity { get; set; }

		public Vector3 impulse { get; set; }

		public ContactPoint[] contacts
		{
			get { return (ContactPoint[])m_Contacts.Clone(); }
			set { m_Contacts = value != null ? (ContactPoint[])value.Clone() : new ContactPoint[0]; }
		}

		public int contactCount { get { return m_Contacts.Length; } }

		public ContactPoint GetContact(int index) { return m_Contacts[index]; }

		public int GetContacts(ContactPoint[] contacts)
		{
			int n = Math.Min(contacts.Length, m_Contacts.Length);
			Array.Copy(m_Contacts, contacts, n);
			return n;
		}
	}
}
