/*
 * On Awake, shows or hides target, or this object when it is unset, according to
 * themeEnableStates.result.
 */
using UnityEngine;

public class ThemeEnableObject : ThemeSelectObject {
	public ThemeSelectBool themeEnableStates;
	public GameObject target;

	void Awake() {
		if (target == null) {
			target = gameObject;
		}
		target.SetActive(themeEnableStates.result);
	}
}
