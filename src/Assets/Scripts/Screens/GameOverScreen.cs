using System;
using UnityEngine;

// The end-of-run screen (HUDManager's "GameOverScreen" child). Showing it tells whoever listens that
// the run is over: props fall silent, the costume trail stops, the score animates.
public class GameOverScreen : MonoBehaviour
{
	public static event Action onDisplayed;

	void OnEnable()
	{
		if (onDisplayed != null)
		{
			onDisplayed();
		}
	}
}
