// Stand-in for Unity's Physics, RaycastHit and QueryTriggerInteraction, written from the project's
// callers: no world is simulated, so every ray and line misses; an overlap answers the colliders whose
// bounds come within reach; gravity and the ignored pairs are kept as set.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

	public struct RaycastHit
	{
		Rigidbody m_Rigidbody;
		Transform m_Transform;

		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		/// <summary>
		/// Unity's RaycastHit has only getters for collider, rigidbody and transform; this stub
		/// lets callers set all three to build hits by hand.
		/// </summary>
		public Collider collider { get; set; }

		public Rigidbody rigidbody
		{
			get { return m_Rigidbody != null ? m_Rigidbody : (collider != null ? collider.attachedRigidbody : null); }
			set { m_Rigidbody = value; }
		}

		public Transform transform
		{
			get
			{
				if (m_Transform != null)
					return m_Transform;
				var body = rigidbody;
				return body != null ? body.transform : (collider != null ? collider.transform : null);
			}
			set { m_Transform = value; }
		}
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = ~4;
		public const int IgnoreRaycastLayer = 4;
		public const int AllLayers = -1;

		static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
		static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();

		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		public static bool queriesHitTriggers { get; set; } = true;

		// ---- Rays and lines: nothing to hit -----------------------------------------------------------

		public static bool Raycast(Vector3 origin, Vector3 direction) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Miss(out hitInfo); }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Miss(out hitInfo); }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Miss(out hitInfo); }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return Miss(out hitInfo); }

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) { return new RaycastHit[0]; }

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) { return new RaycastHit[0]; }

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return new RaycastHit[0]; }

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return new RaycastHit[0]; }

		public static bool Linecast(Vector3 start, Vector3 end) { return false; }

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return false; }

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return false; }

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) { return Miss(out hitInfo); }

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { return Miss(out hitInfo); }

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return Miss(out hitInfo); }

		public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }

		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }

		/// <summary>The enabled colliders of active objects on the mask whose bounds come within the radius.</summary>
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
			var found = new List<Collider>();
			foreach (var collider in Object.FindObjectsOfType<Collider>())
			{
				if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0 || (collider.isTrigger && !triggers))
					continue;
				// Testing the closest point on the collider's bounds rather than its shape can
				// report a collider that Unity would not, such as a sphere collider whose box
				// corner lies within the radius while the sphere itself does not.
				if ((collider.ClosestPointOnBounds(position) - position).sqrMagnitude <= radius * radius)
					found.Add(collider);
			}
			return found.ToArray();
		}

		static bool Miss(out RaycastHit hitInfo)
		{
			hitInfo = new RaycastHit();
			return false;
		}

		// ---- Ignored pairs ---------------------------------------------------------------------------

		static (int, int) Pair(int a, int b) { return a < b ? (a, b) : (b, a); }

		public static void IgnoreCollision(Collider collider1, Collider collider2) { IgnoreCollision(collider1, collider2, true); }

		public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
		{
			if (collider1 == null || collider2 == null)
				return;
			var key = Pair(collider1.GetInstanceID(), collider2.GetInstanceID());
			if (ignore)
				ignoredPairs.Add(key);
			else
				ignoredPairs.Remove(key);
		}

		public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
		{
			return collider1 != null && collider2 != null && ignoredPairs.Contains(Pair(collider1.GetInstanceID(), collider2.GetInstanceID()));
		}

		public static void IgnoreLayerCollision(int layer1, int layer2) { IgnoreLayerCollision(layer1, layer2, true); }

		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
		{
			// Any layer numbers are kept here; Unity accepts only layers 0 to 31 and reports an
			// error for others.
			if (ignore)
				ignoredLayers.Add(Pair(layer1, layer2));
			else
				ignoredLayers.Remove(Pair(layer1, layer2));
		}

		public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return ignoredLayers.Contains(Pair(layer1, layer2)); }
	}
}
