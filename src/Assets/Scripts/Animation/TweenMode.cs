// How a tween goes on when it reaches its end.
public enum TweenMode
{
	Once,
	Loop,
	/// <summary>
	/// Alternates direction at each end instead of starting over.
	/// </summary>
	PingPong,
}
