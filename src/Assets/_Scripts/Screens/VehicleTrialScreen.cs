/*
 * Offers the player a free trial of a random vehicle they lack. SetupTrialOffer picks the
 * candidate into a static field before the screen opens, and OnEnable shows its name and model.
 * Accepting or declining, by button or gamepad back, records the choice in GameData, fires the
 * close callback and calls GameManager's Restart.
 */
using UnityEngine;
using UnityEngine.UI;

public class VehicleTrialScreen : MonoBehaviour
{
    public static System.Action onTrialOpened;
    public static System.Action onTrialClosed;

	static int trialVehicle = -1;

	// Setup
	Button accept;
	Button decline;
    Text header;
    Text footer;

	void Awake()
	{
        accept = transform.Find("Accept").GetComponent<Button>();
		accept.onClick.AddListener(() =>
		{
            TrialResponse(true);
			AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		});

        decline = transform.Find("Decline").GetComponent<Button>();
		decline.onClick.AddListener(() =>
        {
            TrialResponse(false);
			AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
		});

        header = transform.Find("Header").GetComponentInChildren<Text>();
        footer = transform.Find("Footer").GetComponentInChildren<Text>();

        GameManager.instance.playerVehicle.gameObject.SetActive(false);
	}

	void OnEnable()
	{
        header.text = Translation.Get("trialscreen.trialthiscar");
		// Relies on SetupTrialOffer having chosen a vehicle; a trialVehicle of -1 would index out
		// of range.
		VehicleInfo vInfo = VehicleInfoSet.instance.data[trialVehicle];
        footer.text = vInfo.label.ToUpper();
        GameManager.instance.CreatUIVehicle(trialVehicle, false);

		if (onTrialOpened != null) { onTrialOpened(); }

        Gamepad.SetFirstButtonForNavigation(accept);
    }

    void Update()
    {
        if (Gamepad.GetButtonDown(Gamepad.Button.BACK))
        {
            TrialResponse(false);
            AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.UI_Select);
        }
    }

    public static bool SetupTrialOffer()
	{
        trialVehicle = -1;
        VehicleInfo[] data = VehicleInfoSet.instance.data;
        int count = data.Length;
        var amounts = new System.Collections.Generic.List<int>(count);

        for (int i = 0; i < count; i++)
        {
            // Candidates are vehicles the player lacks that are neither special nor missing from
            // the store.
            if (GameData.GetVehicleAvailable(i))             { continue; }

            VehicleInfo vehicle = data[i];
            if (vehicle.special || !vehicle.available_store)
            {
                continue;
            }

            amounts.Add(i);
        }

        // An offer is made only when candidates exceed a fifth of all vehicles, using integer
        // division. Example: with 23 vehicles, 23 / 5 is 4, so at least 5 candidates are needed.
        if (amounts.Count > count / 5)
        {
            trialVehicle = amounts[Random.Range(0, amounts.Count)];
        }

        return (trialVehicle >= 0);
	}

	void TrialResponse(bool accept)
	{
        // A response is ignored once trialVehicle has been reset, so repeated presses act only
        // once.
        if (trialVehicle < 0) { return; }

        if (accept)
		{
            // Manaully start level grabbed from StartScreen
            StartScreen.quickRestart = false;
			GameData.ActivateTrial(trialVehicle);
        }
		else
		{
            GameData.RejectTrial();
        }

        GameData.Save(false);

        GetComponent<Animator>().SetTrigger("OnExit");
        if (onTrialClosed != null) { onTrialClosed(); }

        GameManager.instance.Restart(false, true, false);

		Analytics.FreeTrial(trialVehicle, accept, false);
        trialVehicle = -1;
    }
}
