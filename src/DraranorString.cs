// String helpers of the game: ordinal (culture-free) comparisons, so that ids, file names and keys
// compare the same on every phone whatever its language.
public static class DraranorString
{
	public static bool EndsWith(string text, string suffix)
	{
		if (text == null || suffix == null)
			return false;
		return text.EndsWith(suffix, System.StringComparison.Ordinal);
	}

	public static bool StartsWith(string text, string prefix)
	{
		if (text == null || prefix == null)
			return false;
		return text.StartsWith(prefix, System.StringComparison.Ordinal);
	}

	// True when both strings hold the same characters (two nulls are equal).
	public static bool Compare(string a, string b)
	{
		return string.Equals(a, b, System.StringComparison.Ordinal);
	}
}
