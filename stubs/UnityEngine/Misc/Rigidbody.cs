// Stand-in for Unity's Rigidbody and its enums (ForceMode, RigidbodyConstraints, RigidbodyInterpolation,
// CollisionDetectionMode), written from the project's callers: plain state. Forces change the velocities
// at once (by force/mass as the mode says); nothing moves the body but the caller.
using System;

namespace UnityEngine
{
	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

	[Flags]
	public enum RigidbodyConstraints
	{
		None = 0,
		FreezePositionX = 2,
		FreezePositionY = 4,
		FreezePositionZ = 8,
		FreezeRotationX = 16,
		FreezeRotationY = 32,
		FreezeRotationZ = 64,
		FreezePosition = 14,
		FreezeRotation = 112,
		FreezeAll = 126,
	}

	public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

	public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

	public class Rigidbody : Component
	{
		Vector3 m_Velocity;
		Vector3 m_AngularVelocity;
		float m_Mass = 1f;
		float m_Drag;
		float m_AngularDrag = 0.05f;
		bool m_UseGravity = true;
		bool m_IsKinematic;
		bool m_DetectCollisions = true;
		/// <summary>
		/// The center of mass and inertia tensor keep these fixed values until set, whereas Unity
		/// derives both from the attached colliders and the mass unless a script sets them.
		/// </summary>
		Vector3 m_CenterOfMass;
		Vector3 m_InertiaTensor = Vector3.one;
		float m_MaxAngularVelocity = 7f;
		RigidbodyConstraints m_Constraints;
		RigidbodyInterpolation m_Interpolation;
		CollisionDetectionMode m_CollisionDetectionMode;
		[NonSerialized] bool m_Sleeping;

		public Vector3 velocity
		{
			get { return m_Velocity; }
			set
			{
				m_Velocity = value;
				m_Sleeping = false;
			}
		}

		/// <summary>In radians per second, no faster than maxAngularVelocity.</summary>
		public Vector3 angularVelocity
		{
			get { return m_AngularVelocity; }
			set
			{
				m_AngularVelocity = ClampAngular(value);
				m_Sleeping = false;
			}
		}

		public float mass
		{
			get { return m_Mass; }
			set { m_Mass = Math.Max(1e-7f, value); }
		}

		public float drag
		{
			get { return m_Drag; }
			set { m_Drag = value; }
		}

		public float angularDrag
		{
			get { return m_AngularDrag; }
			set { m_AngularDrag = value; }
		}

		public bool useGravity
		{
			get { return m_UseGravity; }
			set { m_UseGravity = value; }
		}

		public bool isKinematic
		{
			get { return m_IsKinematic; }
			set { m_IsKinematic = value; }
		}

		public bool detectCollisions
		{
			get { return m_DetectCollisions; }
			set { m_DetectCollisions = value; }
		}

		/// <summary>In the body's local space.</summary>
		public Vector3 centerOfMass
		{
			get { return m_CenterOfMass; }
			set { m_CenterOfMass = value; }
		}

		public Vector3 worldCenterOfMass { get { return transform.TransformPoint(m_CenterOfMass); } }

		public Vector3 inertiaTensor
		{
			get { return m_InertiaTensor; }
			set { m_InertiaTensor = value; }
		}

		public float maxAngularVelocity
		{
			get { return m_MaxAngularVelocity; }
			set
			{
				m_MaxAngularVelocity = value;
				m_AngularVelocity = ClampAngular(m_AngularVelocity);
			}
		}

		public RigidbodyConstraints constraints
		{
			get { return m_Constraints; }
			set { m_Constraints = value; }
		}

		public bool freezeRotation
		{
			get { return (m_Constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; }
			set { m_Constraints = value ? m_Constraints | RigidbodyConstraints.FreezeRotation : m_Constraints & ~RigidbodyConstraints.FreezeRotation; }
		}

		public RigidbodyInterpolation interpolation
		{
			get { return m_Interpolation; }
			set { m_Interpolation = value; }
		}

		public CollisionDetectionMode collisionDetectionMode
		{
			get { return m_CollisionDetectionMode; }
			set { m_CollisionDetectionMode = value; }
		}

		/// <summary>The body's place: its transform's.</summary>
		public Vector3 position
		{
			// The transform changes at once here; in Unity, setting Rigidbody.position updates the
			// transform only after the next physics step.
			get { return transform.position; }
			set { transform.position = value; }
		}

		public Quaternion rotation
		{
			get { return transform.rotation; }
			set { transform.rotation = value; }
		}

		/// <summary>
		/// Setting the transform at once makes MovePosition a teleport here; Unity moves the body
		/// during the next physics step, with interpolation if it is enabled.
		/// </summary>
		public void MovePosition(Vector3 position) { transform.position = position; }

		public void MoveRotation(Quaternion rot) { transform.rotation = rot; }

		/// <summary>
		/// A body here sleeps only through Sleep and never falls asleep on its own, while Unity
		/// puts a slow body to sleep once it drops below its sleep threshold.
		/// </summary>
		public void Sleep() { m_Sleeping = true; }

		public void WakeUp() { m_Sleeping = false; }

		public bool IsSleeping() { return m_Sleeping; }

		// ---- Forces ----------------------------------------------------------------------------------

		Vector3 ClampAngular(Vector3 w)
		{
			float m = w.magnitude;
			return m > m_MaxAngularVelocity && m > 0f ? w * (m_MaxAngularVelocity / m) : w;
		}

		// The change of velocity a force makes in one physics step, as the mode says; divide is the mass (or inertia).
		static Vector3 Change(Vector3 force, ForceMode mode, Vector3 divide)
		{
			switch (mode)
			{
				case ForceMode.Force:
					return Divide(force, divide) * Time.fixedDeltaTime;
				case ForceMode.Acceleration:
					return force * Time.fixedDeltaTime;
				case ForceMode.Impulse:
					return Divide(force, divide);
				default:
					return force;
			}
		}

		static Vector3 Divide(Vector3 v, Vector3 d)
		{
			return new Vector3(d.x != 0f ? v.x / d.x : 0f, d.y != 0f ? v.y / d.y : 0f, d.z != 0f ? v.z / d.z : 0f);
		}

		Vector3 Mask(Vector3 v, RigidbodyConstraints x, RigidbodyConstraints y, RigidbodyConstraints z)
		{
			return new Vector3((m_Constraints & x) != 0 ? 0f : v.x, (m_Constraints & y) != 0 ? 0f : v.y, (m_Constraints & z) != 0 ? 0f : v.z);
		}

		public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }

		public void AddForce(Vector3 force, ForceMode mode)
		{
			if (m_IsKinematic)
				return;
			var dv = Change(force, mode, new Vector3(m_Mass, m_Mass, m_Mass));
			m_Velocity += Mask(dv, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
			m_Sleeping = false;
		}

		public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z)); }

		public void AddForce(float x, float y, float z, ForceMode mode) { AddForce(new Vector3(x, y, z), mode); }

		public void AddRelativeForce(Vector3 force) { AddForce(transform.TransformDirection(force), ForceMode.Force); }

		public void AddRelativeForce(Vector3 force, ForceMode mode) { AddForce(transform.TransformDirection(force), mode); }

		/// <summary>Torque in world space; the change is divided by the inertia tensor (in the body's axes).</summary>
		public void AddTorque(Vector3 torque) { AddTorque(torque, ForceMode.Force); }

		public void AddTorque(Vector3 torque, ForceMode mode)
		{
			if (m_IsKinematic)
				return;
			var rot = transform.rotation;
			var local = Quaternion.Inverse(rot) * torque;
			var dw = rot * Change(local, mode, m_InertiaTensor);
			m_AngularVelocity = ClampAngular(m_AngularVelocity + Mask(dw, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY, RigidbodyConstraints.FreezeRotationZ));
			m_Sleeping = false;
		}

		public void AddTorque(float x, float y, float z) { AddTorque(new Vector3(x, y, z)); }

		public void AddTorque(float x, float y, float z, ForceMode mode) { AddTorque(new Vector3(x, y, z), mode); }

		public void AddRelativeTorque(Vector3 torque) { AddTorque(transform.TransformDirection(torque), ForceMode.Force); }

		public void AddRelativeTorque(Vector3 torque, ForceMode mode) { AddTorque(transform.TransformDirection(torque), mode); }

		/// <summary>The force at the centre of mass, and the torque it makes about it.</summary>
		public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForceAtPosition(force, position, ForceMode.Force); }

		public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
		{
			AddForce(force, mode);
			AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
		}

		/// <summary>A push away from the explosion (lowered by upwardsModifier), falling off linearly to nothing at the radius.</summary>
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) { AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0f, ForceMode.Force); }

		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier) { AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, ForceMode.Force); }

		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
		{
			var center = worldCenterOfMass;
			float distance = (center - explosionPosition).magnitude;
			if (explosionRadius > 0f && distance > explosionRadius)
				return;
			var from = explosionPosition - Vector3.up * upwardsModifier;
			var direction = center - from;
			direction = direction.sqrMagnitude > 0f ? direction.normalized : Vector3.up;
			float scale = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
			AddForce(direction * (explosionForce * scale), mode);
		}

		public Vector3 GetPointVelocity(Vector3 worldPoint) { return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass); }
	}
}
