/*
 * Paints one shared color onto listed UI graphics and shadow effects, also in edit mode; Update
 * syncs the color every frame.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

[ExecuteInEditMode]
public class UIColorGroup : MonoBehaviour {
	[System.Serializable]
	public class ColorGroup {
		public Color color = Color.white;
		private Color lastColor = Color.white;
		public List<Graphic> elements = new List<Graphic>();
		public List<Shadow> shadows = new List<Shadow>();

		public void SyncColor(bool force = false) {
			// Writes only when color changed since the last sync, while the Add methods force a
			// write so a new entry gets the color at once. Null entries are skipped.
			if (!force && lastColor == color) { return; }

			for (int i = 0; i < elements.Count; i++) {
				if (elements[i] == null) { continue; }
				elements[i].color = color;
			}

			for (int i = 0; i < shadows.Count; i++) {
				if (shadows[i] == null) { continue; }
				shadows[i].effectColor = color;
			}

			lastColor = color;
		}

		public void SetColor(Color color) {
			this.color = color;
			SyncColor();
		}

		public void AddElement(Graphic element) {
			elements.Add(element);
			SyncColor(true);
		}

		public void AddShadow(Shadow shadow) {
			shadows.Add(shadow);
			SyncColor(true);
		}
	}

	[SerializeField]
	private ColorGroup colorGroup;

	private void Awake() {
		// Serialization can leave the group null; creating one keeps Update from throwing.
		if (colorGroup == null) { colorGroup = new ColorGroup(); }
	}

	private void Update() {
		colorGroup.SyncColor();
	}
}
