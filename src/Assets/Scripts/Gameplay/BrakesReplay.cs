using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class BrakesReplay : BaseReplay
{
	public Vehicle ghostVehicle;
	public Vehicle target;

	//Header params
	public string name = DefaultGhostName;
	public const string DefaultGhostName = "Ghost";
	public float distance;
	public int vehicleID;
	public int driverID;
	public int costumeID;
	public int themeID = -1;
	public WorldBuilderRecordingInfo worldBuilderInfo = new WorldBuilderRecordingInfo();

	//Data params
	public bool bBigHead;
	public float crashTimestamp;
	public float torsoRestedTimestamp = -1;
	public List<int> trafficSeeds = new List<int>(20);
	public List<int> crashEffectReplayPickups = new List<int>(5);
	public int CrashEffectPickupStartIter;
	public List<bool> specialPrizeEligibilities = new List<bool>(0);

	//Recording Streams
	private RigidBodyRecordingStream vehicleRecorder;
	private RagdollRecordingStream ragdollRecorder;
	private GenericRecordingStream<float, Vehicle> steeringRecorder;

	//------------------------------------------------------------------------
	// To Add Fields, check: 
	//		BrakesReplay.SaveData, 
	//		BrakesReplay.LoadData
	//------------------------------------------------------------------------

	const uint MAGIC_NONCE = 0xF017FAFF;
	const ushort VERSION_MAJOR = 2;
	const ushort VERSION_MINOR = 1;

	int trafficSeedCurrent = 0;
	int crashEffectReplayPickupsCurrent = 0;
	int specialPrizeEligibilitiesCurrent = 0;
	bool bTorsoRested = false;

	public BrakesReplay()
	{
		Reset();

		onAfterPlayFrame += () =>
		{
			if (!bGhost)
			{
				// Update claimed pickups passively. This is used to notify 
				// the UI that a replay has been completed. It is not 
				// currently necessary if progress is saved synchonously 
				// in BrakesReplayManager.SaveReplay(). However, it also 
				// does not hurt to keep it here, and choosing not to 
				// trigger a save pickups ensures we wait until a full 
				// session is completed before committing to save data.
				UpdateClaimedPickups();

				float replayTime = Time.time - timestampAtStart;
				// The torso-rested event fires at most once per replay. The default of -1, and
				// also 0, mean it never fires.
				if (!bTorsoRested && torsoRestedTimestamp > 0 && replayTime > torsoRestedTimestamp)
				{
					bTorsoRested = true;
					if (Driver.onDriverRested != null)
						Driver.onDriverRested();
				}
			}
		};

		onAfterRecordFrame += () =>
		{
			if (!bGhost)
			{
				// note - this value may represent going backwards through a level, 
				// it accurately captures the overall distance traveled by the player as 
				// a vehicle. Use GameData.distRemaining to track trips through a level. 
				distance = GameData.travelledDistance;
			}
		};
	}

	public override void Reset()
	{
		base.Reset();
		trafficSeedCurrent = 0;
		crashEffectReplayPickupsCurrent = 0;
		specialPrizeEligibilitiesCurrent = 0;
		ghostVehicle = null;
		bTorsoRested = false;
	}

	public bool bGhost { get { return ghostVehicle != null; } }

	//-----------------------------------------------------------------
	//File IO
	//-----------------------------------------------------------------

	public static int GetHeaderLength()
	{
		return 96;
	}

	protected override void SaveHeader(Stream output)
	{
		BinaryWriter bout = new BinaryWriter(output);

		bout.Write(MAGIC_NONCE);
		bout.Write(VERSION_MAJOR);
		bout.Write(VERSION_MINOR);
		// Seconds since the Unix epoch in UTC, truncated to 32 bits. A run at 1,700,000,000 s is
		// stored as that uint.
		uint dateTime = (uint)System.DateTime.UtcNow.Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds;
		bout.Write(dateTime);

		// The fields written before worldBuilderInfo take 24 bytes: 4+2+2+4 for nonce, versions
		// and time, 4 for distance, then four 2-byte IDs.
		bout.Write(distance);
		bout.Write((System.UInt16)vehicleID);
		bout.Write((System.UInt16)driverID);
		bout.Write((System.UInt16)costumeID);
		bout.Write((System.Int16)themeID);
		worldBuilderInfo.Write(bout);
	}

	protected override void SaveFooter(Stream output)
	{
		BinaryWriter bout = new BinaryWriter(output);
		bout.Write(MAGIC_NONCE);
	}

	protected override void SaveData(Stream output)
	{
		BinaryWriter bout = new BinaryWriter(output);

		bout.Write(bBigHead);
		bout.Write(crashTimestamp);
		// Written as UInt16 and read back as Int16, so frameCount round-trips only up to 32767.
		// The steering reader loops frameCount times, so it must match the number of steering
		// frames written.
		bout.Write((System.UInt16)frameCount);
		bout.Write(torsoRestedTimestamp);
		bout.Write((System.UInt16)CrashEffectPickupStartIter);

		ReplayFunctions.WriteInt32List(trafficSeeds, bout);
		ReplayFunctions.WriteInt16List(crashEffectReplayPickups, bout);
		ReplayFunctions.WriteBoolList(specialPrizeEligibilities, bout);

		WriteTimeStamps(bout);

		vehicleRecorder.Write(bout);
		steeringRecorder.Write(bout);
		ragdollRecorder.Write(bout);

		WriteFxSystem(bout);
		WritePickupSystem(bout);
	}

	protected override bool LoadHeader(BinaryReader bin, out ushort versionMajor, out ushort versionMinor)
	{
		// Nonce and version are checked before anything else is read, so a foreign or truncated
		// file fails here. This path and the ID range check below return false without setting
		// lastError.
		uint nonceRead = bin.ReadUInt32();
		if (nonceRead != MAGIC_NONCE)
		{
			versionMajor = 0;
			versionMinor = 0;
			return false;
		}

		versionMajor = bin.ReadUInt16();
		versionMinor = bin.ReadUInt16();
		// The major version must match exactly. An older minor version loads with defaults for the
		// fields it lacks, and a newer minor version is rejected.
		if (versionMajor != VERSION_MAJOR)
		{
			lastError = Error.WrongVersion;
			return false;
		}
		if (versionMinor > VERSION_MINOR)
		{
			lastError = Error.NewerVersion;
			return false;
		}

		// Read only to keep the stream aligned with SaveHeader; the value is not kept.
		uint dateTime = bin.ReadUInt32();
		distance = bin.ReadSingle();
		// IDs are written unsigned and read back signed, so they round-trip only within 0..32767.
		// Larger values come back negative and fail the range check below.
		vehicleID = (System.Int32)bin.ReadInt16();
		driverID = (System.Int32)bin.ReadInt16();
		costumeID = (System.Int32)bin.ReadInt16();
		themeID = bin.ReadInt16();
		worldBuilderInfo.Read(bin);

		// GetVehicleName, GetCostumeName, GetThemeName and SetupGhostVehicle index these tables
		// without checks, so a header is accepted only if every ID is valid here. A themeID of -1
		// is allowed and means a random theme.
		if (!IsIndexInRange(VehicleInfoSet.instance.data, vehicleID) ||
			!IsIndexInRange(CostumeInfoSet.instance.data, costumeID) ||
			(themeID != -1 && !IsIndexInRange(ThemeInfoSet.instance.data, themeID)))
		{
			return false;
		}

		if (!worldBuilderInfo.VerifyRulesCanLoad())
		{
			lastError = Error.RulesHashError;
			return false;
		}

		return true;
	}

	private static bool IsIndexInRange(System.Collections.ICollection set, int index)
	{
		return set != null && index >= 0 && index < set.Count;
	}

	protected override bool LoadFooter(BinaryReader bin, ushort versionMajor, ushort versionMinor)
	{
		return (bin.ReadUInt32() == MAGIC_NONCE);
	}

	protected override bool LoadData(BinaryReader bin, ushort versionMajor, ushort versionMinor)
	{
		//Fixed length part
		bBigHead = bin.ReadBoolean();
		crashTimestamp = bin.ReadSingle();
		frameCount = bin.ReadInt16();
		torsoRestedTimestamp = bin.ReadSingle();
		CrashEffectPickupStartIter = (System.Int32)bin.ReadInt16();

		//Variable length part
		ReplayFunctions.ReadInt32List(trafficSeeds, bin);
		ReplayFunctions.ReadInt16List(crashEffectReplayPickups, bin);

		// Files with minor version 0 have no special prize list. The list then keeps whatever it
		// already held.
		if (versionMinor >= 1)
		{
			ReplayFunctions.ReadBoolList(specialPrizeEligibilities, bin);
		}

		ReadTimeStamps(bin);

		//Fixed length recorders
		CreateVehicleRecorder();
		CreateRagdollRecorder();
		CreateSteeringRecorder();

		vehicleRecorder.Read(bin);
		steeringRecorder.Read(bin);
		ragdollRecorder.Read(bin);

		//Variable length recorders
		CreateFxRecorder();
		ReadFxSystem(bin);
		CreatePickupRecorder();
		ReadPickupSystem(bin);

		return true;
	}

	//-----------------------------------------------------------------
	//Setup
	//-----------------------------------------------------------------

	public int GetNextTrafficSeed()
	{
		// Playback cursor. It returns -1 once the recorded seeds are exhausted, and Reset rewinds
		// it without clearing the list.
		if (trafficSeeds.Count > trafficSeedCurrent)
		{
			return trafficSeeds[trafficSeedCurrent++];
		}
		return -1;
	}

	public void AddTrafficSeed(int i)
	{
		trafficSeeds.Add(i);
		// The cursor also advances while recording, so it stays equal to Count. A GetNext call
		// during recording then returns -1.
		trafficSeedCurrent++;
	}

	public int GetNextCrashEffectPickup()
	{
		if (crashEffectReplayPickups.Count > crashEffectReplayPickupsCurrent)
		{
			return crashEffectReplayPickups[crashEffectReplayPickupsCurrent++];
		}
		return -1;
	}

	public void AddCrashEffectPickup(int i)
	{
		crashEffectReplayPickups.Add(i);
		crashEffectReplayPickupsCurrent++;
	}

	public int GetNextSpecialPrizeEligibility()
	{
		if (specialPrizeEligibilities.Count > specialPrizeEligibilitiesCurrent)
		{
			// Returns 1 or 0 for a recorded flag and -1 when none is left, so callers can tell
			// "not eligible" from "no data".
			return specialPrizeEligibilities[specialPrizeEligibilitiesCurrent++]? 1 : 0;
		}
		return -1; 
	}

	public void AddSpecialPrizeEligibility(bool i)
	{
		specialPrizeEligibilities.Add(i);
		specialPrizeEligibilitiesCurrent++;
	}


	public void SetupPlayerVehicle(bool isRecording, bool isPlaying = false)
	{
		// Reset runs first and nulls ghostVehicle, so bGhost is false for the player's own replay.
		Reset();
		var vehicle = GameManager.instance.playerVehicle;

		//Initialize settings
		vehicle.rBody.isKinematic = !isRecording;

		//Create recorders
		if (isRecording)
		{
			frameCount = 0;
			crashTimestamp = 0.0f;
			vehicleID = GameData.GetVehicle();
			driverID = GameData.GetDriver();
			costumeID = GameData.GetCostume(driverID);

			// worldBuilderInfo is recorded for the run on which BrakesReplay.Record was called, 
			// that means it gets recorded _after_ Play has already been called, as such, it 
			// causes issues replaying ghosts based on the original session, the seed will already 
			// be overridden for a new session, and so a primary condition of 
			// WorldBuilder.OnLevelLoadedSpawn is never triggered. Resolution is to rerun Play() 
			// and Record() with the same rng seed.
			if (!isPlaying)
			{
				worldBuilderInfo.seed = WorldBuilder.rngSeed;
				worldBuilderInfo.rulesHash = WorldBuilder.GetRules().hash;
				worldBuilderInfo.propRulesHash = WorldBuilder.GetPropRules().hash;
			}

			themeID = ThemeInfo.currentIndex;

			bBigHead = vehicle.myDriver.bBigHead;
			crashEffectReplayPickups.Clear();
			crashEffectReplayPickupsCurrent = 0;

			state = State.RECORDING;

			// Initial capacity only, not a limit on recording length.
			const int DEFAULT_NUM_FRAMES = 6000; // ~2 minutes @ 50fps

			CreateVehicleRecorder(DEFAULT_NUM_FRAMES);
			CreateRagdollRecorder(1200);// ~20 seconds @ 60fps
			CreateSteeringRecorder(DEFAULT_NUM_FRAMES);
			CreateFxRecorder();
			CreatePickupRecorder();
		}
		else
		{
			if (bBigHead)
			{
				vehicle.myDriver.BigHeadMode(false);
			}
			state = State.PLAYBACK;
		}

		//Ghost flags
		vehicle.bGhost = !isRecording;
		vehicle.myDriver.isGhost = !isRecording;

		SetRecorderTargets(vehicle);
	}

	//When in replay, overwrite the vehicle's control with ghost recordings
	public void SetupGhostVehicle()
	{
		//Create instance of correct vehicle
		GameObject vehiclePrefab = VehicleInfoSet.instance.data[vehicleID].LoadGhostPrefab();
		GameObject ghostObj = GameManager.instance.CreateGhost(vehiclePrefab);

		ghostVehicle = ghostObj.GetComponent<Vehicle>();
		
		//Setup driver
		ghostVehicle.SetDriverIndex(driverID);
        if (ghostVehicle.isBike)
        {
            VehicleInfo bikeData = VehicleInfoSet.instance.data[vehicleID];
            ghostVehicle.vehicleInfo = bikeData;
        }

		//Update positions
		ghostVehicle.transform.position = GameManager.instance.startPos;
		ghostVehicle.MoveVehicle(GameManager.instance.startPos, Quaternion.identity);
		ghostVehicle.rBody.isKinematic = true;

		//Disable collision for bulk of vehicle and son
		GameObject vehicleCollision = ghostVehicle.transform.Find("Body/Collision").gameObject;
		vehicleCollision.SetActive(false);

		//Enable collision for wheels
		WheelCollider[] wheelColliders = ghostVehicle.GetComponentsInChildren<WheelCollider>();
		Collider[] playerColliders = GameManager.instance.playerVehicle.GetComponentsInChildren<Collider>();
		for (int j = 0, wheelColliderCount = wheelColliders.Length; j < wheelColliderCount; j++)
		{
			wheelColliders[j].enabled = true;

			for (int i = 0, count = playerColliders.Length; i < count; i++)
			{
				Physics.IgnoreCollision(wheelColliders[j], playerColliders[i]);
			}
		}

		//Disable player FXs
		GameObject shieldFx = ghostVehicle.transform.Find("Body/FX/ShieldFX").gameObject;
		shieldFx.SetActive(false);

		//Setup driver
		ghostVehicle.bGhost = true;
		ghostVehicle.myDriver.isGhost = true;
		ghostVehicle.myDriver.LoadCostume();

		// Can't use Driver.SetBiggerHead() as restoring head scale is a special case for Ghosts (Issue #172)
		if (bBigHead)
		{
			ghostVehicle.myDriver.BigHeadMode(false);
		}

		//Disable hit collisions on driver
		Collider[] driverColliders = ghostVehicle.myDriver.pelvis.GetComponentsInChildren<Collider>();
		for (int j = 0, driverColliderCount = driverColliders.Length; j < driverColliderCount; j++)
			driverColliders[j].enabled = false;

		state = State.PLAYBACK;

		SetRecorderTargets(ghostVehicle);
	}

	public string GetVehicleName()
	{
		return VehicleInfoSet.instance.data[vehicleID].label;
	}

	public string GetThemeName()
	{
		return themeID == -1 ? "Random" : Translation.Get(((BrakesThemeInfo)ThemeInfoSet.instance.data[themeID]).themeUIname);
	}

	public string GetCostumeName()
	{
		return CostumeInfoSet.instance.data[costumeID].label;
	}

	public bool UsingDefaultName()
	{
		return name.CompareTo(DefaultGhostName) == 0;
	}

	public void ChallengeNext()
	{
		BrakesReplayManager.ChallengeThisReplayNext(this);
	}

	public void ViewNext()
	{
		BrakesReplayManager.ViewThisReplayNext(this);
	}

	//-----------------------------------------------------------------
	//Recording
	//-----------------------------------------------------------------
	public void ActivateRagdollRecorder()
	{
		ragdollRecorder.StartRecording();
	}

	public void DeactivateRagdollRecorder()
	{
		ragdollRecorder.EndRecording();
	}

	public void ActivateVehicleRecorder()
	{
		vehicleRecorder.StartRecording();
		steeringRecorder.StartRecording();
	}

	public void DeactivateVehicleRecorder()
	{
		vehicleRecorder.EndRecording();
		steeringRecorder.EndRecording();
	}

	//------------------------------------------------------
	//Steering 
	//------------------------------------------------------
	void CreateSteeringRecorder(int numFrames = 0)
	{
		steeringRecorder = new GenericRecordingStream<float, Vehicle>(numFrames,
			// lerpDelegate
			(float d1, float d2, float interpolation, float time) =>
				steeringRecorder.target.inputvalue = Mathf.Lerp(d1, d2, interpolation),
			// getDataDelegate
			() => steeringRecorder.target.inputvalue,
			// readDelegate
			(BinaryReader bin) =>
			{
				// Stored steering frames carry no count of their own. The frame count from the
				// data block decides how many values are consumed.
				for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
				{
					var frame = new GenericRecordingStream<float, Vehicle>.GenericRecordingFrame();
					frame.data = ReplayFunctions.ReadFixedPoint(bin);

					steeringRecorder.frames.Add(frame);
				}
			},
			// writeDelegate
			(BinaryWriter bin) =>
			{
				for (int frameIndex = 0; frameIndex < steeringRecorder.frames.Count; frameIndex++)
				{
					var frame = steeringRecorder.frames[frameIndex] as GenericRecordingStream<float, Vehicle>.GenericRecordingFrame;
					ReplayFunctions.WriteFixedPoint(frame.data, bin);
				}
			});

		AddRecorder(steeringRecorder);
	}


	//------------------------------------------------------
	//Ragdoll
	//------------------------------------------------------
	void CreateRagdollRecorder(int numFrames = 0)
	{
		if (numFrames == 0)
		{
			ragdollRecorder = new RagdollRecordingStream();
		}
		else
		{
			ragdollRecorder = new RagdollRecordingStream(numFrames);
		}

		ragdollRecorder.OnStartedPlayback = () =>
		{
			//Crash vehicle to trigger rag doll position
			target.Crash(Vector3.zero, Quaternion.identity, true, false);
		};

		AddRecorder(ragdollRecorder);
	}

	//------------------------------------------------------
	//Vehicle
	//------------------------------------------------------
	void CreateVehicleRecorder(int numFrames = 0)
	{
		if (numFrames == 0)
		{
			vehicleRecorder = new RigidBodyRecordingStream();
		}
		else
		{
			vehicleRecorder = new RigidBodyRecordingStream(numFrames);
		}

		vehicleRecorder.OnFinishedPlayback = () =>
		{
			//When finished, re-enable collisions with player
			if (bGhost)
			{
				// After playback the ghost body collides with the world again, but it still
				// ignores every collider on the player vehicle.
				GameObject vehicleCollision = ghostVehicle.transform.Find("Body/Collision").gameObject;
				vehicleCollision.SetActive(true);

				Collider[] vehicleColliders = vehicleCollision.GetComponentsInChildren<Collider>();
				Collider[] playerColliders = GameManager.instance.playerVehicle.GetComponentsInChildren<Collider>();

				for (int j = 0, vehColliderCount = vehicleColliders.Length; j < vehColliderCount; j++)
				{
					vehicleColliders[j].enabled = true;

					for (int i = 0, playerColCount = playerColliders.Length; i < playerColCount; i++)
					{
						Physics.IgnoreCollision(vehicleColliders[j], playerColliders[i]);
					}
				}
			}
			else
			{
				// The player's own replay ends the game once vehicle playback finishes.
				target.myDriver.EndGame();
			}
		};
		AddRecorder(vehicleRecorder);
	}

	void SetRecorderTargets(Vehicle target)
	{
		this.target = target;
		vehicleRecorder.SetTargets(target.rBody);
		ragdollRecorder.SetTargets(target.myDriver.pelvis, target.myDriver.limbs);
		steeringRecorder.SetTargets(target);
	}

	//------------------------------------------------------
	//FX
	//------------------------------------------------------
	void CreateFxRecorder()
	{
		AddFxRecordingSystem((type, position, rotation) =>
		{
			FXManager.instance.CreateFX((FXManager.FXType)type, position, rotation);
		});
	}

	//------------------------------------------------------
	//Pickups
	//------------------------------------------------------
	// To ensure that pickup types can be uniquely identified with a single byte, we track 
	// a separate set. Effectively, this is used in place of PickupManager.PickupType, when 
	// wanting a maximum indexer which does not expose unintended pickup types (LifePickup, EnergyPickup, RepairPickup)
	// The actual backing construct for this table could be inlined, but is written this 
	// way instead to ensure consistency with the overloaded methods as provided, which relate 
	// to column/row_id.
	// This table can also be used to identify the application sequence for multiple pickups which
	// may occur during the same playback frame.
	static PickupManager.PickupType[] pickupTable = {
		PickupManager.PickupType.CoinPickup, 
		PickupManager.PickupType.CrashEffectPickup, 
		PickupManager.PickupType.ArmorPickup,  
		PickupManager.PickupType.ShieldPickup, 
		PickupManager.PickupType.LMGPickup, 
		PickupManager.PickupType.LauncherPickup, 
		PickupManager.PickupType.HourglassPickup 
	};
	public static int InternalPickupIndexFromPickupType(PickupManager.PickupType type)
	{ 
		// Returns -1 for types not in the table, such as life, energy or repair pickups.
		return System.Array.FindIndex(pickupTable, t => t == type);
	}

	public static int InternalPickupIndexFromPickupTypeAsInt(int type)
	{
		if (type == -1)
			return -1;
		return InternalPickupIndexFromPickupType((PickupManager.PickupType)type);
	}

	public static PickupManager.PickupType PickupTypeFromInternalPickupIndex(int id)
	{ 
		// Throws for indices outside the table. Callers with stored data must range-check first,
		// as the pickup recorder does.
		return pickupTable[id];
	}

    public static int PickupTypeAsIntFromInternalPickupIndex(int id)
    {
        if (id == -1)
            return -1;
        return (int)PickupTypeFromInternalPickupIndex(id);
    }

    void CreatePickupRecorder()
	{
		AddPickupRecordingSystem((pickupIndex, duration) =>
		{
			// Skips stored indices that have no table entry.
			if (pickupIndex < 0 || pickupIndex >= pickupTable.Length)
				return;
			PickupManager.ApplyPickup(PickupTypeFromInternalPickupIndex(pickupIndex), duration);
		});
	}
}
