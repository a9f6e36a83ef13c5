using System;
using UnityEngine;

// The end-of-run screen (HUDManager's "GameOverScreen" child). Showing it tells whoever listens that
// the run is over: props fall silent, the costume trail stops, the score animates. What the screen does
// with the run (its stats, its buttons) is in GameOverScreen.Flow.cs, its banner slots in GameOverScreen.Banners.cs.
public partial class GameOverScreen : MonoBehaviour
{
	public static event Action onDisplayed;

	partial void BindButtons();
	partial void ShowRunResult();

	void Awake()
	{
		BindButtons();
		BindBanners();
	}

	void OnEnable()
	{
		ShowRunResult();
		FillBanners();
		if (onDisplayed != null)
		{
			onDisplayed();
		}
	}
}
