using UnityEngine;

// A crash effect: what a costume's special ability or a crash-effect pick-up sets off on a crash.
// The names of Effect are the names of the pick-up's and the costume screen's preview objects.
public class CrashEffect : ScriptableObject
{
	public enum Effect
	{
		None,
		HamsterBall,
		Gravity,
		Rocket,
		Bomb
	}
}
