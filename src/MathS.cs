// Small maths helpers.
public static class MathS
{
	// Is v in the range (a, b]: past a, up to and including b.
	public static bool Within(float v, float a, float b)
	{
		return v > a && v <= b;
	}
}
