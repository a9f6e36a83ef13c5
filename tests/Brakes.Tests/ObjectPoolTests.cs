/*
 * Checks that a pool built from one prefab hands out inactive instances parented under itself,
 * creates a new one when every instance is taken, and reuses released ones. It then drives the
 * crow hazard through simulated physics steps: only a collider tagged Player fires the trigger,
 * and only once. The crows fly forward and must end up inactive but still parented to the spawner.
 */
using UnityEngine;
using Xunit;

namespace Brakes.Tests
{
	// ObjectPool and the crow hazard that draws on it (CrowTrigger → CrowSpawner → Crow → pool).
	public class ObjectPoolTests : EngineTest
	{
		/// <summary>
		/// Clones the prefab at a Resources path, so the test works on a scene instance and not on
		/// the asset.
		/// </summary>
		static GameObject Spawn(string path)
		{
			return Object.Instantiate(Resources.Load<GameObject>(path));
		}

		[Fact]
		public void PoolHandsOutInstancesAndTakesThemBack()
		{
			var pool = new GameObject("Pool").AddComponent<ObjectPool>();
			var prefab = Resources.Load<GameObject>("Brakes/Hazards/Crow");
			// Init with one prefab creates one instance up front, as the child count of 1 shows;
			// GetObjectIndex looks up prefabs by name and gives -1 for an unknown one.
			pool.Init(new[] { prefab }, true);
			Assert.Equal(0, pool.GetObjectIndex("Crow"));
			Assert.Equal(-1, pool.GetObjectIndex("Nothing"));
			Assert.Equal(1, pool.transform.childCount);

			var first = pool.GetObject(0);
			Assert.False(first.activeSelf);
			Assert.NotNull(first.GetComponent<Crow>());
			// The first instance is still out, so a second request has to create another one,
			// which brings the children to 2.
			var second = pool.GetObject(0);
			Assert.NotSame(first, second);
			Assert.Equal(2, pool.transform.childCount);

			first.SetActive(true);
			// Releasing deactivates the instance but keeps it as a child, so the next GetObject(0)
			// returns that same instance and the pool does not grow.
			pool.ReleaseObject(first);
			Assert.False(first.activeSelf);
			Assert.Same(first, pool.GetObject(0));
			Assert.Equal(2, pool.transform.childCount);
		}

		[Fact]
		public void CrowsFromATriggerFlyOffAndReturnToThePool()
		{
			// Fixed seed so anything drawing on UnityEngine.Random gets the same values on every
			// run.
			UnityEngine.Random.InitState(7);
			var spawner = Spawn("Brakes/Hazards/CrowSpawner");
			var trigger = Spawn("Brakes/Hazards/CrowTrigger");
			trigger.transform.position = new Vector3(0f, 0f, 100f);
			Engine.Step(0.02f);

			var player = new GameObject("Car") { tag = "Player" };
			var other = new GameObject("Traffic").AddComponent<BoxCollider>();
			// A collider whose object is not tagged Player must not start the hazard.
			trigger.SendMessage("OnTriggerEnter", other);
			Assert.Equal(0, spawner.transform.childCount);

			trigger.SendMessage("OnTriggerEnter", player.AddComponent<BoxCollider>());
			Assert.False(trigger.transform.Find("Mesh").gameObject.activeSelf);
			var crows = spawner.GetComponentsInChildren<Crow>();
			Assert.Equal(2, crows.Length);
			// The trigger sits at z = 100, and the crows appear 2 units to either side of it at
			// height 1: (-2, 1, 100) and (2, 1, 100).
			Assert.Equal(new Vector3(-2f, 1f, 100f), crows[0].transform.position);
			Assert.Equal(new Vector3(2f, 1f, 100f), crows[1].transform.position);

			// A second touch spawns nothing more.
			trigger.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
			Assert.Equal(2, spawner.GetComponentsInChildren<Crow>().Length);

			// 50 steps of 0.02 s make one simulated second of flight.
			for (int i = 0; i < 50; i++)
				Engine.Step(0.02f);
			foreach (var crow in crows)
			{
				Assert.True(crow.gameObject.activeSelf);
				Assert.True(crow.transform.position.z > 100.5f, "flies ahead");
				Assert.True(crow.transform.position.y >= 1f, "and not down");
			}

			// After 5 more simulated seconds both crows are back in the pool.
			// GetComponentsInChildren skips inactive objects by default, so it finds none, while
			// childCount still counts both.
			for (int i = 0; i < 250; i++)
				Engine.Step(0.02f);
			foreach (var crow in crows)
				Assert.False(crow.gameObject.activeSelf);
			Assert.Empty(spawner.GetComponentsInChildren<Crow>());
			Assert.Equal(2, spawner.transform.childCount);
			NoExceptionsLogged();
		}
	}
}
