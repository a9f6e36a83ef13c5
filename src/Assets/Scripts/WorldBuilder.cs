using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

// Builds the road of the game scene: sections from the rules, laid end to end from the builder's
// position, picked and generated from one seed (rngSeed) so the same seed gives the same road. Sections
// come in ahead of the target (the player's vehicle) and go once it has left them behind. A replay sets
// the seed and the hashes of the rules it was recorded with through GetRNGSeed.
public class WorldBuilder : MonoBehaviour
{
	[Serializable]
	public class SectionRule
	{
		public GameObject prefab;
		public int weight = 1;
	}

	// Which sections the road is made of, and how often each comes.
	public class Rules : ScriptableObject
	{
		public GameObject firstSection;
		public SectionRule[] sections = new SectionRule[0];

		/// <summary>
		/// Computed once for each loaded asset; edits made after the first read don't change it.
		/// </summary>
		string _hash;
		public string hash
		{
			get
			{
				if (_hash == null)
				{
					// The text hashed looks like "Start;Straight:3;Curve:1": the first section,
					// then each rule's prefab and weight.
					var text = new StringBuilder(firstSection != null ? firstSection.name : "");
					foreach (var rule in sections)
						text.Append(';').Append(rule.prefab != null ? rule.prefab.name : "").Append(':').Append(rule.weight);
					_hash = Hash(text.ToString());
				}
				return _hash;
			}
		}
	}

	[Serializable]
	public class ThemeProps
	{
		public string theme;
		public string[] props = new string[0];
	}

	// The theme objects each theme dresses the sections with (prefabs under PROPS_PATH), by theme index.
	public class PropRules : ScriptableObject
	{
		public ThemeProps[] themes = new ThemeProps[0];

		string _hash;
		public string hash
		{
			get
			{
				if (_hash == null)
				{
					var text = new StringBuilder();
					foreach (var theme in themes)
						text.Append(theme.theme).Append('=').Append(string.Join(",", theme.props)).Append(';');
					_hash = Hash(text.ToString());
				}
				return _hash;
			}
		}
	}

	const string PROPS_PATH = "/World/Props/";

	public static WorldBuilder instance;

	public static int rngSeed = -1;
	public static string rulesHash;
	public static string propRulesHash;

	// Set by whoever decides the seed of the next level (a replay); called as the level loads.
	public static Action GetRNGSeed;

	static Rules rules;
	static PropRules propRules;
	/// <summary>
	/// Keyed by theme index. ThemeTearDown clears the whole cache; UnloadSectionMeshes drops one
	/// entry.
	/// </summary>
	static readonly Dictionary<int, GameObject[]> themeProps = new Dictionary<int, GameObject[]>();

	// What the road follows; GameManager sets it to the player's vehicle.
	public Transform target;
	public float distanceAhead = 300f;
	public float distanceBehind = 60f;

	readonly List<WorldSection> sections = new List<WorldSection>();
	System.Random sectionRng;
	Vector3 nextStart;
	int sectionCount;

	public static Rules GetRules()
	{
		if (rules == null)
			rules = Resources.Load<Rules>(Global.ResourceRoot + "/World/Rules");
		return rules;
	}

	public static PropRules GetPropRules()
	{
		if (propRules == null)
			propRules = Resources.Load<PropRules>(Global.ResourceRoot + "/World/PropRules");
		return propRules;
	}

	public static GameObject[] GetThemeProps(int themeIndex)
	{
		GameObject[] props;
		// Assets unloaded since (or an engine reset) leave destroyed prefabs behind: load them again.
		if (!themeProps.TryGetValue(themeIndex, out props) || Array.Exists(props, prop => prop == null))
		{
			var list = new List<GameObject>();
			var rulesForProps = GetPropRules();
			// An index out of range caches an empty array, so sections get no props.
			if (themeIndex >= 0 && themeIndex < rulesForProps.themes.Length)
			{
				foreach (var name in rulesForProps.themes[themeIndex].props)
				{
					var prefab = Resources.Load<GameObject>(Global.ResourceRoot + PROPS_PATH + name);
					if (prefab != null)
						list.Add(prefab);
				}
			}
			props = list.ToArray();
			themeProps[themeIndex] = props;
		}
		return props;
	}

	// 32 hex characters: the length a replay header keeps for a rules hash.
	static string Hash(string text)
	{
		using (var md5 = MD5.Create())
		{
			var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
			var hex = new StringBuilder();
			// MD5 gives 16 bytes, which become 32 lowercase hex characters.
			foreach (var b in bytes)
				hex.Append(b.ToString("x2"));
			return hex.ToString();
		}
	}

	// Tears down the theme objects of the road that stands and forgets the loaded theme props.
	public static void ThemeTearDown()
	{
		if (instance != null)
			instance.ClearSections();
		themeProps.Clear();
	}

	// Lets go of the prop prefabs of a theme, to be loaded again when next needed.
	public static void UnloadSectionMeshes(int themeIndex)
	{
		if (themeProps.Remove(themeIndex))
		{
			// Prefabs can't go by UnloadAsset (it takes no GameObject): no longer held, they go with the unused assets.
			Resources.UnloadUnusedAssets();
		}
	}

	void Awake()
	{
		instance = this;
	}

	void Start()
	{
		OnLevelLoadedSpawn();
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	// The road of a newly loaded level: the seed (a replay's, or a new one), then the first sections.
	public void OnLevelLoadedSpawn()
	{
		// GetRNGSeed is expected to set rngSeed and the hashes. With no handler, -1 asks for a new
		// seed.
		if (GetRNGSeed != null)
			GetRNGSeed();
		else
			rngSeed = -1;

		// Any negative value means no seed. Range excludes int.MaxValue, so the new seed is never
		// negative.
		if (rngSeed < 0)
			rngSeed = UnityEngine.Random.Range(0, int.MaxValue);

		// A hash that was already set (by a replay or by the level before) and differs only warns;
		// the current rules are used either way.
		if ((rulesHash != null && rulesHash != GetRules().hash) || (propRulesHash != null && propRulesHash != GetPropRules().hash))
			Debug.LogWarning("WorldBuilder: the level was made with other rules; building it with these");
		rulesHash = GetRules().hash;
		propRulesHash = GetPropRules().hash;

		ClearSections();
		// One generator both picks the sections and seeds them, so the same seed and the same
		// order of calls give the same road.
		sectionRng = new System.Random(rngSeed);
		nextStart = transform.position;
		sectionCount = 0;
		Fill(nextStart.z);
	}

	void Update()
	{
		if (sectionRng == null || target == null)
			return;

		float z = target.position.z;
		Fill(z);

		// At least one section always remains. With the target at z 500 and distanceBehind 60,
		// sections ending before z 440 go.
		while (sections.Count > 1 && sections[0].endPoint.position.z < z - distanceBehind)
		{
			var old = sections[0];
			sections.RemoveAt(0);
			old.TearDown();
			Destroy(old.gameObject);
		}
	}

	void Fill(float z)
	{
		// Each section must end further along z than it starts, or this loop never ends.
		while (nextStart.z < z + distanceAhead)
			AddSection();
	}

	void AddSection()
	{
		var sectionRules = GetRules();
		GameObject prefab = sectionCount == 0 && sectionRules.firstSection != null ? sectionRules.firstSection : PickSection(sectionRules);
		// The seed is drawn after the pick; swapping these draws changes every road built from a
		// given seed, including replayed ones.
		int seed = sectionRng.Next();

		var go = Instantiate(prefab, transform);
		go.name = prefab.name + "_" + sectionCount;
		var section = go.GetComponent<WorldSection>();
		// Shifts the section so its startPoint lands on the end of the previous one.
		go.transform.position += nextStart - section.startPoint.position;
		section.Generate(seed);

		nextStart = section.endPoint.position;
		sections.Add(section);
		sectionCount++;
	}

	GameObject PickSection(Rules sectionRules)
	{
		// Negative weights count as 0. For weights 3 and 1 the roll is 0..3: 0–2 picks the first
		// rule, 3 the second. If every weight is 0, the last rule is taken.
		int total = 0;
		foreach (var rule in sectionRules.sections)
			total += Mathf.Max(0, rule.weight);
		int roll = sectionRng.Next(total);
		foreach (var rule in sectionRules.sections)
		{
			roll -= Mathf.Max(0, rule.weight);
			if (roll < 0)
				return rule.prefab;
		}
		return sectionRules.sections[sectionRules.sections.Length - 1].prefab;
	}

	void ClearSections()
	{
		foreach (var section in sections)
		{
			if (section == null)
				continue;
			section.TearDown();
			Destroy(section.gameObject);
		}
		sections.Clear();
	}

	public void ForEachActiveSection(Action<WorldSection> action)
	{
		// Iterates over a copy, so the action may add or remove sections.
		foreach (var section in sections.ToArray())
			action(section);
	}

	// The section the given distance along the road lies in (the nearest end one if it is off the road).
	public WorldSection GetSectionAtWorldZ(float z)
	{
		if (sections.Count == 0)
			return null;
		// Returns the first section whose end lies beyond z, so a z before the road gives the
		// first section.
		foreach (var section in sections)
			if (z < section.endPoint.position.z)
				return section;
		return sections[sections.Count - 1];
	}
}
