using System.Collections.Generic;

// Extension methods shared by the game's scripts.
public static class DraranorExtensions
{
	// The first item of a sequence, or the default value when it is empty.
	public static T First<T>(this IEnumerable<T> items)
	{
		foreach (var item in items)
			return item;
		return default(T);
	}
}
