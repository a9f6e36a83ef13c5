/*
 * Shows two static debug lines in the first two child Text labels. Lines are cleared in Update and
 * drawn in LateUpdate, so with clearing on, a line shows only if it is written again each frame
 * after this Update runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugCanvas : MonoBehaviour
{
	public static Color color1 = Color.white;
	public static Color color2 = Color.white;
	public static string line1;
	public static string line2;
	public bool clear1OnUpdate = true;
	public bool clear2OnUpdate = true;
	Text[] labels;

	void Awake()
	{
		labels = GetComponentsInChildren<Text>();
	}
	
	void Update()
	{
		if (clear1OnUpdate) line1 = string.Empty;
		if (clear2OnUpdate) line2 = string.Empty;
	}

	void LateUpdate()
	{
		labels[0].color = color1;
		labels[0].text = line1;
		labels[1].color = color2;
		labels[1].text = line2;
	}

}
