using UnityEngine;

// The themes of this edition, in the order ThemeSelectObject and the saves index them.
public class ThemeInfoSet : ScriptableObject
{
	public ThemeInfo[] data;

	static ThemeInfoSet _instance;

	public static ThemeInfoSet instance
	{
		get
		{
			if (_instance == null)
				_instance = Resources.Load<ThemeInfoSet>(Global.ResourceRoot + "/ThemeSet");
			return _instance;
		}
	}
}
