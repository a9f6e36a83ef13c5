using System;
using System.Collections.Generic;
using UnityEngine;

// Traffic of a road section: when the section is generated, cars are placed on the free nodes of its
// lanes from a seed (a replay's, through onGetSeed, or the section's own, reported through onSetSeed)
// and drive along their lane, node to node, at each node's target speed, until the end trigger takes them.
public class TrafficSpawner : MonoBehaviour
{
	class Car
	{
		public GameObject gameObject;
		public TrafficNodePath lane;
		public int nextNode;
	}

	public static event Func<int> onGetSeed;
	public static event Action<int> onSetSeed;

	public TrafficNodePath[] lanes = new TrafficNodePath[0];
	public GameObject[] vehiclePrefabs = new GameObject[0];
	public TrafficEndTrigger endTrigger;
	[Range(0f, 1f)]
	public float spawnChance = 0.5f;

	readonly List<Car> cars = new List<Car>();
	WorldSection section;

	void Awake()
	{
		if (endTrigger != null)
			endTrigger.mySpawner = this;
	}

	void OnEnable()
	{
		// Once a section is set, Spawn is already queued, so enabling again does not queue it
		// twice. Clear sets section back to null.
		if (section != null)
			return;
		section = GetComponentInParent<WorldSection>();
		section.OnGenerate(Spawn);
	}

	void Spawn(System.Random rng)
	{
		// Teardown callbacks run only once, so Clear has to be registered again on every spawn.
		section.OnTearDown(Clear);

		// Traffic uses a separate generator, so how many draws it makes never shifts the section's
		// own generator.
		int seed = onGetSeed != null ? onGetSeed() : -1;
		if (seed < 0)
		{
			seed = rng.Next();
			if (onSetSeed != null)
				onSetSeed(seed);
		}

		var trafficRng = new System.Random(seed);
		foreach (var lane in lanes)
		{
			lane.RefreshPath();
			lane.ClearNodeStates();
			for (int i = 0; i < lane.path.Length; i++)
			{
				PathNode node = lane.path[i];
				// NextDouble is drawn only once the other checks pass, so nodes that are occupied
				// or excluded from spawning consume no draws.
				if (node.disableSpawn || node.occupied || vehiclePrefabs.Length == 0 || trafficRng.NextDouble() >= spawnChance)
					continue;
				GameObject prefab = vehiclePrefabs[trafficRng.Next(vehiclePrefabs.Length)];
				var car = Instantiate(prefab, node.transform.position, node.transform.rotation, transform);
				node.occupied = true;
				// The car starts at node i and heads for node i + 1. A car starting on the last
				// node never moves.
				cars.Add(new Car { gameObject = car, lane = lane, nextNode = i + 1 });
			}
		}
	}

	void FixedUpdate()
	{
		foreach (var car in cars)
		{
			if (car.gameObject == null || car.nextNode >= car.lane.path.Length)
				continue;
			PathNode node = car.lane.path[car.nextNode];
			Transform xForm = car.gameObject.transform;
			// MoveTowards never overshoots, so the car lands exactly on the node. At
			// targetVelocity 10 and fixedDeltaTime 0.02 it moves 0.2 per step.
			xForm.position = Vector3.MoveTowards(xForm.position, node.transform.position, node.targetVelocity * Time.fixedDeltaTime);
			if (xForm.position == node.transform.position)
				car.nextNode++;
		}
	}

	// A car reached the end of the lanes: it leaves the road.
	public void EndTriggerReached(GameObject other)
	{
		// The collider that reached the trigger may belong to a child of the car.
		Car car = cars.Find(c => c.gameObject != null && other.transform.IsChildOf(c.gameObject.transform));
		if (car == null)
			return;
		cars.Remove(car);
		Destroy(car.gameObject);
	}

	void Clear()
	{
		foreach (var car in cars)
			if (car.gameObject != null)
				Destroy(car.gameObject);
		cars.Clear();
		section = null;
	}
}
