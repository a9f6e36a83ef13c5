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

	public Sprite icon;
	// The translation key of the message shown when the effect is picked up.
	public string pickupMessage;

	// The data of an effect (Resources: CrashEffects/Data/<effect>).
	public static CrashEffect GetEffectData(Effect effect)
	{
		return Resources.Load<CrashEffect>(Global.ResourceRoot + "/CrashEffects/Data/" + effect);
	}
}
