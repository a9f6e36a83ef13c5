/*
 * Coordinates replay recording, playback and ghost challenges through one lazily created component
 * on Global's game object. ChallengeThisReplayNext, ViewThisReplayNext and DisableRecordingNextRun
 * queue the next run's mode in three flags, and StartRun turns them into a state, then resets them
 * so the following run records by default. Game systems reach this class through hooks registered
 * in CallbackSetup. Their "get" handlers return values from the ghost while challenging and from
 * current while playing; their "set" handlers append values to current while recording or
 * challenging. Update advances the active replays each frame and raises one-time translated
 * messages through onDisplayFeedbackText.
 */
using System;
using UnityEngine;

public class BrakesReplayManager : MonoBehaviour {
	/// <summary>
	/// Replay being recorded in Recording and Challenging, or read back in Playing; the handlers
	/// below also read it when a replay is queued.
	/// </summary>
	private BrakesReplay current;
	/// <summary>
	/// Replay raced against in Challenging; every value read from it is copied into current, so the
	/// new recording matches the ghost's run.
	/// </summary>
	private BrakesReplay ghost;
	/// <summary>
	/// Static world builder info saved by DisableRecordingNextRun; GetWorldBuilderSeed uses it for
	/// a revived run and then clears it.
	/// </summary>
	private static WorldBuilderRecordingInfo reviveWorldBuilderInfo = null;
	// The pick-ups the level has rolled since it was loaded: a run's recording starts with them.
	private System.Collections.Generic.List<int> levelPickups = new System.Collections.Generic.List<int>();

	private bool bShouldUpdate = false;
	private enum State { Idle, Recording, Playing, Challenging };
	State state;

	/// <summary>
	/// While true, SpawnFx records nothing.
	/// </summary>
	public bool revived;

	private static BrakesReplayManager _instance = null;

	private bool _bChallengeNext = false;
	private bool _bReplayNext = false;
	/// <summary>
	/// Defaults to true, so a run with nothing queued records.
	/// </summary>
	private bool _bRecordNext = true;

	/// <summary>
	/// Adds the component and registers every callback; a second call would add another component
	/// and register the handlers again.
	/// </summary>
	public static void Create()
	{
		_instance = Global.instance.gameObject.AddComponent<BrakesReplayManager>();
		_instance.CallbackSetup();
	}

	/// <summary>
	/// Creates the component on first access, so static callers need no setup step.
	/// </summary>
	public static BrakesReplayManager instance
	{
		get
		{
			if (_instance == null)
			{
				Create ();
			}
			return _instance;
		}	
	}

	public static BrakesReplay currentReplay
	{
		get { return instance.current; }
	}

	public static BrakesReplay ghostReplay
	{
		get { return instance.ghost; }
	}

	/// <summary>
	/// Subscribed to GameManager.onGameStarted. Playback starts current; recording and challenging
	/// also activate the vehicle recorder, and challenging starts the ghost with 0.5 passed to
	/// Start.
	/// </summary>
	public static void NotifyOnGameStart()
	{
		if (PlayingReplay())
		{
			instance.current.Start(0);
		}

		if (RecordingReplay() || ChallengingReplay())
		{
			instance.current.Start(0);
			instance.current.ActivateVehicleRecorder();
		}

		if (ChallengingReplay())
		{
			instance.ghost.Start(0.5f);
			instance.current.Start(0);
		}
	}

	/// <summary>
	/// Stops the recorders before stopping the replays, then returns to Idle in every case, so the
	/// next run needs StartRun to pick a mode.
	/// </summary>
	public static void NotifyOnGameEnd()
	{
		if (RecordingReplay() || ChallengingReplay())
		{
			instance.current.DeactivateRagdollRecorder();
			instance.current.DeactivateVehicleRecorder();
		}

		if (RecordingReplay() || PlayingReplay() || ChallengingReplay())
		{
			instance.PlayerStop();
		}

		if (ChallengingReplay())
		{
			instance.GhostStop();
		}

		instance.state = State.Idle;
	}

	void Update()
	{
		if (ChallengingReplay()) 
		{
			UpdateChallengeFeedbackText();
		}

		if (PlayingReplay())
		{
			UpdateReplayFeedbackText();
		}

		// Idle advances nothing. Challenging advances the ghost before current in the same frame.
		switch (state)
		{
		case State.Challenging:
			ghost.Update ();
			current.Update ();
			break;

		case State.Recording:
		case State.Playing:
			current.Update ();
			break;
		}
	}

	public static bool PlayingReplay()
	{
		return instance.state == State.Playing;
	}

	public static bool ChallengingReplay()
	{
		return instance.state == State.Challenging;
	}

	public static bool RecordingReplay()
	{
		return instance.state == State.Recording;
	}

	public static bool SystemIdle()
	{
		return instance.state == State.Idle;
	}

	/// <summary>
	/// Private setters, so only this class changes the queued mode; the value lives on the single
	/// instance.
	/// </summary>
	public static bool bChallengeNext
	{
		private set => instance._bChallengeNext = value;
		get => instance._bChallengeNext;
	}

	public static bool bReplayNext
	{
		private set => instance._bReplayNext = value;
		get => instance._bReplayNext;
	}

	public static bool bRecordNext
	{
		private set => instance._bRecordNext = value;
		get => instance._bRecordNext;
	}

	/// <summary>
	/// Priority is challenge, then replay, then record, else Idle. For example, after
	/// ViewThisReplayNext only bReplayNext is set: state becomes Playing, the ghost is dropped, and
	/// the HUD goes to the Crashed screen with the common UI hidden.
	/// </summary>
	public static void StartRun()
	{
		if (bChallengeNext)
			SetupChallengeMode();
		else if (bReplayNext)
		{
			SetupPlayMode();

			instance.ghost = null;
			HUDManager.instance.GoToScreen(HUDManager.Screen.Crashed);
			CommonScreen.instance.HideUI();
		}
		else if (bRecordNext)
		{
			SetupRecordMode();
			instance.ghost = null;
		}
		else
			instance.state = State.Idle;

		instance.ClearFeedbackText ();

		// Consumes the request: a later run records again unless something queues another mode.
		bChallengeNext = false;
		bReplayNext = false;
		bRecordNext = true;
	}

	/// <summary>
	/// Starts a recording and seeds it with the pick-ups the level has rolled so far.
	/// </summary>
	public static void SetupRecordMode()
	{
		instance.state = State.Recording;

		// When reviving, the existing recording is kept so the run continues in it instead of
		// starting over.
		if (!GameManager.reviving)
			instance.current = new BrakesReplay();
		instance.current.SetupPlayerVehicle(true, false);
		// levelPickups holds pickup-type ints; the recording stores internal indices, hence the
		// conversion.
		foreach (int id in instance.levelPickups)
			instance.current.AddPickup(BrakesReplay.InternalPickupIndexFromPickupTypeAsInt(id));
	}

	public static void SetupPlayMode()
	{
		instance.state = State.Playing;
		instance.current.SetupPlayerVehicle(false, false);
	}

	/// <summary>
	/// With no current replay this becomes a plain recording with no ghost. Otherwise
	/// SetupRecordMode sets Recording, so Challenging must be assigned after it.
	/// </summary>
	public static void SetupChallengeMode()
	{
		if (instance.current == null)
		{
			SetupRecordMode();
			instance.ghost = null;
			return;
		}

		SetupRecordMode();
		instance.ghost.SetupGhostVehicle();
		instance.state = State.Challenging;
	}

	/// <summary>
	/// Slot 0 is the start message, 1 the ghost-beaten message, 2 the ghost-wins message. Each slot
	/// is shown at most once per run.
	/// </summary>
	bool[] HaveShownFeedback = new bool[3];
	void ClearFeedbackText()
	{
		instance.HaveShownFeedback[0] = false;
		instance.HaveShownFeedback[1] = false;
		instance.HaveShownFeedback[2] = false;
	}

	/// <summary>
	/// Checks run in order and each may overwrite feedback, so in one frame only the last chosen
	/// message is shown. Example: once travelledDistance exceeds ghost.distance, slots 1 and 2 are
	/// both set, so the ghost-wins message can no longer appear.
	/// </summary>
	void UpdateChallengeFeedbackText()
	{
		string feedback = null;

		if (GameManager.gameStarted && !HaveShownFeedback[0])
		{
			if (ghost.UsingDefaultName())
				feedback = Translation.Get("ghosts.yourghost.start");
			else
				feedback = Translation.Format("ghosts.player.start", ghost.name);

			HaveShownFeedback[0] = true;
		}

		if (GameData.travelledDistance > ghost.distance && !HaveShownFeedback[1])
		{
			if (ghost.UsingDefaultName())
				feedback = Translation.Get("ghosts.yourghost.defeated");
			else
				feedback = Translation.Format("ghosts.player.defeated", ghost.name);

			HaveShownFeedback[1] = true;
			HaveShownFeedback[2] = true;
		}

		// The ghost counts as the winner only once the driver's stars exist, while the game is not
		// over and the player is still short of the ghost's distance.
		if (GameManager.instance.playerVehicle.myDriver.starsCreated && !GameManager.gameOver && GameData.travelledDistance < ghost.distance && !HaveShownFeedback[2])
		{
			if (ghost.UsingDefaultName())
				feedback = Translation.Get("ghosts.yourghost.wins");
			else
				feedback = Translation.Format("ghosts.player.wins", ghost.name);

			HaveShownFeedback[1] = true;
			HaveShownFeedback[2] = true;
		}

		if (!string.IsNullOrEmpty(feedback) && onDisplayFeedbackText != null)
			onDisplayFeedbackText(feedback);
	}

	/// <summary>
	/// Recording and challenging both write into current.
	/// </summary>
	bool CurrentIsRecorder()
	{
		return RecordingReplay() || ChallengingReplay();
	}

	void UpdateReplayFeedbackText()
	{
		string feedback = null;

		if (GameManager.gameStarted && !HaveShownFeedback[0])
		{
			feedback = Translation.Get("ghosts.replay");
			HaveShownFeedback[0] = true;
		}

		if (!string.IsNullOrEmpty(feedback) && onDisplayFeedbackText != null)
			onDisplayFeedbackText(feedback);
	}

	/// <summary>
	/// Only the ghost is replaced and rewound; current is left as it is, so SetupChallengeMode runs
	/// a real challenge only if an earlier replay exists.
	/// </summary>
	public static void ChallengeThisReplayNext(BrakesReplay replay)
	{
		instance.ghost = replay;
		replay.Reset ();

		bChallengeNext = true;
		bReplayNext = false;
		bRecordNext = true;
	}

	/// <summary>
	/// The chosen replay becomes current itself, so playback and the get handlers read from it.
	/// </summary>
	public static void ViewThisReplayNext(BrakesReplay replay)
	{
		instance.current = replay;
		replay.Reset ();

		bChallengeNext = false;
		bReplayNext = true;
		bRecordNext = true;
	}

	/// <summary>
	/// Requires a non-null current. Its world builder info is kept for a revive, and with all three
	/// flags false StartRun goes to Idle.
	/// </summary>
	public static void DisableRecordingNextRun()
	{
		reviveWorldBuilderInfo = instance.current.worldBuilderInfo;
		instance.current = null;
		instance.ghost = null;

		bChallengeNext = false;
		bReplayNext = false;
		bRecordNext = false;
	}

	public static Action<string> onDisplayFeedbackText;

	/// <summary>
	/// PickupManager and WorldBuilder hooks are assigned with =, replacing any earlier handler,
	/// while the other hooks are added with +=.
	/// </summary>
	void CallbackSetup()
	{
		Vehicle.onVehicleCrashNotifyGhostRecording += this.RecordPlayerCrash;
		Driver.onStopRecordingGhost				   += this.PlayerStop;
		Driver.onGhostRested                       += this.NotifyOnRested;
		TrafficSpawner.onGetSeed                   += HandleGetTrafficSeed;
        TrafficSpawner.onSetSeed                   += AddTrafficSeedToCurrent;
        CrashEffectPickup.onHandleGetSeedForCrashEffectPickup += HandleGetSeedForCrashEffectPickup;
        CrashEffectPickup.onHandleGetReplayCrashEffect += HandleGetReplayCrashEffect;
        CrashEffectPickup.onHandleSetReplayCrashEffect += AddCrashEffectPickupToCurrent;
        SpecialPrize.onGetEligibility              += HandleGetSpecialPrizeEligibility;
        SpecialPrize.onSetEligibility              += AddSpecialPrizeEligibility;

        GameManager.onGameStarted					+= NotifyOnGameStart;
		PickupManager.onHandlePercentilesAfter		= instance.AddPickupToCurrent;
		PickupManager.onHandlePercentilesBefore		= instance.HandleGetPickup;

		WorldBuilder.GetRNGSeed						= GetWorldBuilderSeed;
	}

	/// <summary>
	/// On a crash while recording, switches on ragdoll recording and records a frame at once.
	/// </summary>
	public void RecordPlayerCrash()
	{
		if (!CurrentIsRecorder())
			return;

		current.ActivateRagdollRecorder();
		current.RecordFrame();
	}

	public void PlayerStop()
	{
		if (current != null)
			current.Stop();
	}

	public void GhostStop()
	{
		ghost.Stop();
	}

	void NotifyOnRested()
	{
		if (!CurrentIsRecorder())
			return;

		// A negative value means not yet rested, so only the first rest is stored, measured from
		// the replay's start time.
		if (current.torsoRestedTimestamp < 0)
			current.torsoRestedTimestamp = Time.time - current.timestampAtStart;
	}

	/*
     * Handling values
     */
	int HandleGetPickup()
	{
		// Also checks the queued flags, so it works before StartRun has run. The ghost's next
		// pick-up is returned and, when valid, recorded into current. Playback returns current's
		// next pick-up; otherwise -1.
		if (ChallengingReplay() || bChallengeNext)
		{
			int pickup = BrakesReplay.PickupTypeAsIntFromInternalPickupIndex(ghost.GetNextPickup());
			if (pickup >= 0)
                AddPickupToCurrent(pickup);
			return pickup;
		}
		else if (PlayingReplay() || bReplayNext)
		{
			return BrakesReplay.PickupTypeAsIntFromInternalPickupIndex(current.GetNextPickup());
		}
		return -1;
	}

	void AddPickupToCurrent(int id)
	{
		// Every rolled pick-up is kept, even when not recording, so a recording started later in
		// the level can be seeded with them.
		levelPickups.Add(id);
		if (!CurrentIsRecorder())
			return;

		current.AddPickup(BrakesReplay.InternalPickupIndexFromPickupTypeAsInt(id));
	}
    /// <summary>
    /// Idle: a fresh random value from 0 to range-1 (for range 5, 0 to 4). Recording picks and
    /// stores a random value on current. Challenging copies the ghost's value. Playing reuses the
    /// stored value.
    /// </summary>
    public void HandleGetSeedForCrashEffectPickup(ref int seed, int range)
    {
        if (!RecordingReplay() && !ChallengingReplay() && !PlayingReplay())
        {
            seed = UnityEngine.Random.Range(0, range);
            return;
        }
        if (RecordingReplay())
        {
            current.CrashEffectPickupStartIter = UnityEngine.Random.Range(0, range);
        }
        else if (ChallengingReplay())
        {
            current.CrashEffectPickupStartIter = ghost.CrashEffectPickupStartIter;
        }
        seed = current.CrashEffectPickupStartIter;
    }

    /// <summary>
    /// Same pattern as HandleGetPickup: the ghost's value is copied into current, playback reads
    /// current, and -1 otherwise.
    /// </summary>
    public int HandleGetReplayCrashEffect()
    {
        if (ChallengingReplay() || bChallengeNext)
        {
            int pickup = ghost.GetNextCrashEffectPickup();
            if (pickup >= 0)
                AddCrashEffectPickupToCurrent(pickup);
            return pickup;
        }
        else if (PlayingReplay() || bReplayNext)
        {
            return current.GetNextCrashEffectPickup();
        }
        return -1;
    }

    void AddCrashEffectPickupToCurrent(int id)
    {
        if (!CurrentIsRecorder())
            return;

        current.AddCrashEffectPickup(id);
    }
    /// <summary>
    /// Eligibility is an int where 1 means eligible; a negative value means no entry, and only
    /// non-negative values are copied into current as a bool.
    /// </summary>
    public int HandleGetSpecialPrizeEligibility()
    {

        if (ChallengingReplay() || bChallengeNext)
        {
            int eligibility = ghost.GetNextSpecialPrizeEligibility();
            if (eligibility >= 0)
                AddSpecialPrizeEligibility(eligibility == 1 ? true : false);
            return eligibility;
        }
        else if (PlayingReplay() || bReplayNext)
        {
            return current.GetNextSpecialPrizeEligibility();
        }
        return -1;
    }
    void AddSpecialPrizeEligibility(bool eligible)
    {
        if (!CurrentIsRecorder())
            return;

        current.AddSpecialPrizeEligibility(eligible);
    }
    /// <summary>
    /// A negative seed from the ghost is returned but not recorded.
    /// </summary>
    int HandleGetTrafficSeed()
    {
        if (ChallengingReplay() || bChallengeNext)
        {
            int seed = ghost.GetNextTrafficSeed();
            if (seed >= 0)
                AddTrafficSeedToCurrent(seed);
            return seed;
        }
        else if (PlayingReplay() || bReplayNext)
        {
            return current.GetNextTrafficSeed();
        }
        return -1;
    }

    void AddTrafficSeedToCurrent(int seed)
    {
        if (!CurrentIsRecorder())
            return;

        current.AddTrafficSeed(seed);
    }

    /// <summary>
    /// Reads only the queued flags, so it is meant for use before StartRun. A valid ghost theme is
    /// also stored on current; if current is missing, SetupRecordMode creates it, which also sets
    /// state to Recording.
    /// </summary>
    public static int GetThemeForGhost()
    {
        if (bChallengeNext)
        {
            int theme = instance.ghost.themeID;
            if (theme >= 0)
            {
                if (instance.current == null)
                    SetupRecordMode();
                instance.current.themeID = theme;
            }
            return theme;
        }
        else if (bReplayNext)
        {
            return instance.current.themeID;
        }
        return -1;
    }

    public void AddClaimedPickupToCurrent(PickupManager.PickupType type, float duration)
	{
		if (!CurrentIsRecorder())
			return;

		current.AddClaimedPickup(BrakesReplay.InternalPickupIndexFromPickupType(type), duration);
	}

	public static void SpawnFx(FXManager.FXType fx, Vector3 position, Quaternion rotation)
	{
		// Effects are recorded in any state except Playing, and not at all once revived.
		if (PlayingReplay() || instance.revived)
			return;

		instance.current.AddFxItem((int)fx, position, rotation);
	}

	public static void SpawnFx(FXManager.FXType fx, Vector3 position, Quaternion rotation, Vector3 velocity)
	{
		if (PlayingReplay() || instance.revived)
			return;
		
		instance.current.AddFxItem((int)fx, position, rotation, velocity);
	}

	/// <summary>
	/// Installed as WorldBuilder.GetRNGSeed. It picks the seed source from the ghost, a queued
	/// replay or the saved revive info.
	/// </summary>
	public static void GetWorldBuilderSeed()
	{
		int seed = -1;
		string rulesHash = null;
		string propRulesHash = null;

		WorldBuilderRecordingInfo info = null;

		if (BrakesReplayManager.bChallengeNext)
			info = instance.ghost.worldBuilderInfo;
		else if (BrakesReplayManager.bReplayNext)
			info = instance.current.worldBuilderInfo;
		else if (GameManager.reviving)
			info = reviveWorldBuilderInfo;

		// A new level is being built, so the revive info and the list of rolled pick-ups start
		// over in every case.
		reviveWorldBuilderInfo = null;
		instance.levelPickups.Clear();

		if (info != null)
        {
			seed = info.seed;
			rulesHash = info.rulesHash;
			propRulesHash = info.propRulesHash;
        }

        // With no info, -1 and null hashes are written.
        WorldBuilder.rngSeed = seed;
        WorldBuilder.rulesHash = rulesHash;
        WorldBuilder.propRulesHash = propRulesHash;
    }
}
