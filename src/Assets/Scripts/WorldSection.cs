using System;
using System.Collections.Generic;
using UnityEngine;

// One piece of road. WorldBuilder lays sections end to end (each starts where the last one ends),
// generates each from a seed, and tears it down once the vehicle has left it behind. Generating
// dresses the section's prop spots with the current theme's props and runs the callbacks of its
// children (pick-up spawns, traffic); tearing down undoes what generating made.
public class WorldSection : MonoBehaviour
{
	public Transform startPoint;
	public Transform endPoint;
	// Where theme objects stand; each gets one of the theme's props, picked by the seed.
	public Transform[] propSpots = new Transform[0];

	// Asked of every section as it is generated, to add markers inside its span.
	public static event Action<WorldSection> AddScoreMarker;

	[NonSerialized]
	public int seed;
	[NonSerialized]
	public bool generated;

	readonly List<Action<System.Random>> generateCallbacks = new List<Action<System.Random>>();
	readonly List<Action> tearDownCallbacks = new List<Action>();
	readonly List<GameObject> props = new List<GameObject>();

	public Transform GetEndPoint() { return endPoint; }

	/// <summary>
	/// Measured along z only; the road is laid out along z.
	/// </summary>
	public float length { get { return endPoint.position.z - startPoint.position.z; } }

	// Runs once, on the next Generate.
	public void OnGenerate(Action<System.Random> callback)
	{
		generateCallbacks.Add(callback);
	}

	// Runs once, on the next TearDown.
	public void OnTearDown(Action callback)
	{
		tearDownCallbacks.Add(callback);
	}

	public void Generate(int seed)
	{
		// Generating again first undoes what the last Generate made.
		if (generated)
			TearDown();

		this.seed = seed;
		generated = true;
		// One generator serves both props and callbacks, in that order: one draw for every prop
		// spot, then the callbacks in the order they registered. Reordering changes what a given
		// seed produces.
		var rng = new System.Random(seed);

		GameObject[] themeProps = WorldBuilder.GetThemeProps(ThemeInfo.currentIndex);
		for (int i = 0; i < propSpots.Length; i++)
		{
			if (themeProps.Length == 0)
				break;
			GameObject prefab = themeProps[rng.Next(themeProps.Length)];
			if (prefab == null)
				continue;
			var prop = Instantiate(prefab, propSpots[i].position, propSpots[i].rotation, propSpots[i]);
			props.Add(prop);
		}

		// Callbacks are copied and cleared before any runs, so one registered during this call
		// waits for the next Generate. A callback wanting to run again must register again.
		var callbacks = generateCallbacks.ToArray();
		generateCallbacks.Clear();
		foreach (var callback in callbacks)
			callback(rng);

		if (AddScoreMarker != null)
			AddScoreMarker(this);
	}

	public void TearDown()
	{
		// Same rule as Generate: each callback runs once, and any registered while these run wait
		// for the next TearDown.
		var callbacks = tearDownCallbacks.ToArray();
		tearDownCallbacks.Clear();
		foreach (var callback in callbacks)
			callback();

		foreach (var prop in props)
		{
			if (prop != null)
				Destroy(prop);
		}
		props.Clear();
		generated = false;
	}
}
