using UnityEngine;

// A theme of the world: its look and sound. The current theme is an index into ThemeInfoSet;
// the player's preference is kept so the next game scene (and a continued game) loads it.
public class ThemeInfo : ScriptableObject
{
	const string PREFERENCE_KEY = "ThemePreference";

	static int _currentIndex = -1;

	public static int currentIndex
	{
		get
		{
			if (_currentIndex < 0)
				_currentIndex = ValidIndex(PlayerPrefs.GetInt(PREFERENCE_KEY, 0));
			return _currentIndex;
		}
	}

	public static ThemeInfo current
	{
		get { return ThemeInfoSet.instance.data[currentIndex]; }
	}

	public static void SetTheme(int index)
	{
		_currentIndex = ValidIndex(index);
	}

	public static void SetThemePreference(int index)
	{
		PlayerPrefs.SetInt(PREFERENCE_KEY, ValidIndex(index));
		PlayerPrefs.Save();
	}

	static int ValidIndex(int index)
	{
		return index >= 0 && index < ThemeInfoSet.instance.data.Length ? index : 0;
	}
}
