using UnityEngine;

// The start screen of the HUD ("StartScreen"). Other screens tell it through these statics
// how the next start should go.
public class StartScreen : MonoBehaviour
{
	// Start the next run straight away instead of waiting on the start screen.
	public static bool quickStart;

	// Restart the run at once (after a replay challenge or a declined trial).
	public static bool quickRestart;

	// Open a pack's page when the start screen comes back, and which one.
	public static bool bShowPackOnOpen;
	public static string showThisPackOnOpen;
}
