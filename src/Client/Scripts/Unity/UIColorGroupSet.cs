/*
 * Syncs several color groups every frame, also in edit mode. SetColors maps colors[i] to group i,
 * so colors needs at least as many entries as there are groups.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UIColorGroupSet : MonoBehaviour {
	[SerializeField]
	private UIColorGroup.ColorGroup[] colorGroups = new UIColorGroup.ColorGroup[0];

	private void Update() {
		for (int i = 0; i < colorGroups.Length; i++) {
			if (colorGroups[i] == null) { continue; }
			colorGroups[i].SyncColor();
		}
	}

	public void SetColor(Color color, int index) {
		colorGroups[index].SetColor(color);
	}

	public void SetColors(Color[] colors) {
		for (int i = 0; i < colorGroups.Length; i++) {
			SetColor(colors[i], i);
		}
	}
}
