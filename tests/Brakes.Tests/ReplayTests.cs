/*
 * Round-trips and plays back a replay through BaseReplay, then runs the shared-replay flow in the
 * game scene. TestReplay copies BrakesReplay's stream setup and binary layout. Record drives a
 * rigid body, a steering wheel, a ragdoll, an effect and pick-ups frame by frame; the first three
 * tests save that to bytes, then load it, play it or cut it short. The later tests start the game
 * and record a run while Drive moves the car and LookAtRoad and collected note the pick-ups. They
 * share the run through GameServer, open its link, and check the ghost challenge, the watched
 * replay and the refused headers against the recorded path and road.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// Replays through BaseReplay, with its streams set up as BrakesReplay sets them up: a rigid body,
	// a steering value through a GenericRecordingStream, a ragdoll from the crash on, effects and pick-ups.
	public class ReplayTests : EngineTest
	{
		/// <summary>
		/// The steering target. The stream's capture reads input, and its playback writes the
		/// interpolated value back into it.
		/// </summary>
		public class Wheel { public float input; }

		/// <summary>
		/// Owns the three recording streams plus the effect and pick-up systems. It writes header,
		/// data and footer in one fixed layout, and its Load methods read them back in the same
		/// order.
		/// </summary>
		class TestReplay : BaseReplay
		{
			/// <summary>
			/// Written both first and last; a load that doesn't find it at either end fails.
			/// </summary>
			const uint NONCE = 0xF017FAFF;
			/// <summary>
			/// The highest minor version LoadHeader accepts; raising versionMinor writes a header
			/// this class itself refuses.
			/// </summary>
			const ushort VERSION_MINOR = 1;
			public ushort versionMinor = VERSION_MINOR;
			public float distance;
			public RigidBodyRecordingStream body;
			public RagdollRecordingStream ragdoll;
			public GenericRecordingStream<float, Wheel> steering;
			/// <summary>
			/// Event log filled by the stream and system callbacks in the order they fire:
			/// "finished", "crash", "fx &lt;type&gt;" and "pickup &lt;id&gt; &lt;duration&gt;".
			/// </summary>
			public readonly List<string> played = new List<string>();
			public Vector3 fxPosition;
			public Quaternion fxRotation;

			public TestReplay()
			{
				Reset();
				// UpdateClaimedPickups runs after each played frame, so claimed pick-ups reach the
				// pick-up callback given in CreateRecorders.
				onAfterPlayFrame += UpdateClaimedPickups;
			}

			public int frames { get { return frameCount; } }

			/// <summary>
			/// Recording gets a fresh set of streams sized for 600 frames and a zeroed frame count.
			/// Playback creates no streams, so a load must come first or the SetTargets calls meet
			/// null fields; the loaded streams are then bound to the new car, ragdoll and wheel.
			/// </summary>
			public void Setup(bool isRecording, Rigidbody car, Rigidbody pelvis, Rigidbody[] limbs, Wheel wheel)
			{
				Reset();
				if (isRecording)
				{
					frameCount = 0;
					state = State.RECORDING;
					CreateRecorders(600);
				}
				else
					state = State.PLAYBACK;
				body.SetTargets(car);
				ragdoll.SetTargets(pelvis, limbs);
				steering.SetTargets(wheel);
			}

			void CreateRecorders(int numFrames)
			{
				// numFrames 0, as LoadData passes, gives a body stream without a preset size.
				body = numFrames == 0 ? new RigidBodyRecordingStream() : new RigidBodyRecordingStream(numFrames);
				// The playback test expects "finished" to come after the crash and the pick-up.
				body.OnFinishedPlayback = () => played.Add("finished");
				AddRecorder(body);
				ragdoll = new RagdollRecordingStream();
				ragdoll.OnStartedPlayback = () => played.Add("crash");
				AddRecorder(ragdoll);
				// The lambdas read the steering field when they run, not when built, so they can
				// name the stream this statement assigns. Play lerps between two frames into the
				// wheel; capture reads the wheel.
				steering = new GenericRecordingStream<float, Wheel>(numFrames,
					(float d1, float d2, float interpolation, float time) => steering.target.input = Mathf.Lerp(d1, d2, interpolation),
					() => steering.target.input,
					(BinaryReader bin) =>
					{
						// The reader takes exactly frameCount values and the writer stores no
						// count. LoadData must therefore set frameCount before this runs, and the
						// stream must hold one value per frame when written.
						for (int i = 0; i < frameCount; i++)
							steering.frames.Add(new GenericRecordingStream<float, Wheel>.GenericRecordingFrame { data = ReplayFunctions.ReadFixedPoint(bin) });
					},
					(BinaryWriter bin) =>
					{
						foreach (GenericRecordingStream<float, Wheel>.GenericRecordingFrame frame in steering.frames)
							ReplayFunctions.WriteFixedPoint(frame.data, bin);
					});
				AddRecorder(steering);
				// Effect playback logs the type and keeps the last position and rotation for the
				// test to compare.
				AddFxRecordingSystem((type, position, rotation) =>
				{
					played.Add("fx " + type);
					fxPosition = position;
					fxRotation = rotation;
				});
				AddPickupRecordingSystem((pickup, duration) => played.Add("pickup " + pickup + " " + duration));
			}

			/// <summary>
			/// The header is 12 bytes: 4 of nonce, 2 of major version (2 here), 2 of minor and 4 of
			/// distance. The first test loads just these 12 bytes.
			/// </summary>
			protected override void SaveHeader(Stream output)
			{
				var bout = new BinaryWriter(output);
				bout.Write(NONCE);
				bout.Write((ushort)2);
				bout.Write(versionMinor);
				bout.Write(distance);
			}

			protected override void SaveData(Stream output)
			{
				var bout = new BinaryWriter(output);
				// Stored as a ushort, so up to 65535 frames. The stream order that follows
				// (timestamps, body, steering, ragdoll, effects, pick-ups) must match LoadData's.
				bout.Write((ushort)frameCount);
				WriteTimeStamps(bout);
				body.Write(bout);
				steering.Write(bout);
				ragdoll.Write(bout);
				WriteFxSystem(bout);
				WritePickupSystem(bout);
			}

			protected override void SaveFooter(Stream output)
			{
				new BinaryWriter(output).Write(NONCE);
			}

			protected override bool LoadHeader(BinaryReader bin, out ushort versionMajor, out ushort versionMinor)
			{
				// Zeroed first so every return path has the out values assigned. A wrong nonce
				// returns false without setting lastError. The major version is handed back but
				// not checked here.
				versionMajor = versionMinor = 0;
				if (bin.ReadUInt32() != NONCE)
					return false;
				versionMajor = bin.ReadUInt16();
				versionMinor = bin.ReadUInt16();
				if (versionMinor > VERSION_MINOR)
				{
					lastError = Error.NewerVersion;
					return false;
				}
				// Read only once the version is accepted, so a refused header leaves distance
				// unchanged.
				distance = bin.ReadSingle();
				return true;
			}

			protected override bool LoadData(BinaryReader bin, ushort versionMajor, ushort versionMinor)
			{
				// Read before CreateRecorders and the stream reads, because the steering reader
				// loops over frameCount.
				frameCount = bin.ReadUInt16();
				ReadTimeStamps(bin);
				// Fresh streams for each load, replacing any left from recording or an earlier
				// load.
				CreateRecorders(0);
				body.Read(bin);
				steering.Read(bin);
				ragdoll.Read(bin);
				ReadFxSystem(bin);
				ReadPickupSystem(bin);
				return true;
			}

			protected override bool LoadFooter(BinaryReader bin, ushort versionMajor, ushort versionMinor)
			{
				return bin.ReadUInt32() == NONCE;
			}
		}

		/// <summary>
		/// Record's step count. With the extra crash frame, the recording holds Frames + 1 = 91
		/// frames.
		/// </summary>
		const int Frames = 90;
		Rigidbody car, pelvis;
		Rigidbody[] limbs;
		Wheel wheel = new Wheel();

		void MakeCar()
		{
			car = new GameObject("Car").AddComponent<Rigidbody>();
			pelvis = new GameObject("Pelvis").AddComponent<Rigidbody>();
			limbs = new[] { new GameObject("Arm").AddComponent<Rigidbody>(), new GameObject("Leg").AddComponent<Rigidbody>() };
		}

		/// <summary>
		/// Expected path, rotation and steering as functions of run time; playback is checked
		/// against the same functions. SteerAt clamps to [-1, 1], so the wheel holds at ±1 around
		/// the sine's peaks.
		/// </summary>
		static Vector3 PathAt(float t) { return new Vector3(20f * t, 2f + Mathf.Sin(3f * t), t * t); }

		static Quaternion TurnAt(float t) { return Quaternion.Euler(0f, 90f * t, 10f * t); }

		static float SteerAt(float t) { return Mathf.Clamp(1.5f * Mathf.Sin(4f * t), -1f, 1f); }

		// A run of Frames frames: the car follows the path, the driver is thrown at frame 40, an effect at 30, a pick-up claimed at 60.
		TestReplay Record()
		{
			MakeCar();
			var replay = new TestReplay();
			replay.Setup(true, car, pelvis, limbs, wheel);
			replay.AddPickup(2);
			replay.AddPickup(0);
			// Start(0f) sets timestampAtStart, which t below is measured from. Body and steering
			// record from here; the ragdoll records only from the crash.
			replay.Start(0f);
			replay.body.StartRecording();
			replay.steering.StartRecording();
			for (int i = 0; i < Frames; i++)
			{
				// Time advances before the state is set, so step i is sampled at t = (i + 1)/60.
				Engine.Step(1f / 60f);
				float t = Time.time - replay.timestampAtStart;
				car.position = PathAt(t);
				car.rotation = TurnAt(t);
				car.velocity = new Vector3(20f, 3f * Mathf.Cos(3f * t), 2f * t);
				car.angularVelocity = new Vector3(0f, 1.5f, 0.2f);
				wheel.input = SteerAt(t);
				pelvis.position = PathAt(t) + Vector3.up;
				foreach (var limb in limbs)
				{
					limb.rotation = Quaternion.Euler(20f * t, -30f * t, 5f);
					limb.angularVelocity = new Vector3(1f, -2f, t);
					limb.velocity = new Vector3(4f, t, -1f);
				}
				if (i == 30)
					replay.AddFxItem(3, car.position, Quaternion.identity);
				if (i == 40)
				{
					// the crash, as BrakesReplayManager.RecordPlayerCrash records it
					replay.ragdoll.StartRecording();
					// This extra frame is why there are 91 body frames (90 Updates + 1). It is
					// also why there are 51 ragdoll frames: this one plus the Updates for i = 40
					// to 89.
					replay.RecordFrame();
				}
				if (i == 60)
					replay.AddClaimedPickup(4, 5f);
				replay.Update();
			}
			replay.ragdoll.EndRecording();
			replay.body.EndRecording();
			replay.steering.EndRecording();
			replay.Stop();
			// Set after Stop; SaveHeader reads the field when the bytes are written, so it still
			// lands in the header.
			replay.distance = 123.5f;
			return replay;
		}

		[Fact]
		public void ARecordedReplaySavedToBytesLoadsBackWithTheSameHeaderAndFrames()
		{
			var recorded = Record();
			byte[] bytes = recorded.SaveDataToMemory();

			var loaded = new TestReplay();
			Assert.True(loaded.LoadDataFromMemory(bytes, false));
			Assert.Equal(BaseReplay.Error.None, loaded.GetError());
			Assert.Equal(123.5f, loaded.distance);
			Assert.Equal(Frames + 1, recorded.frames);
			Assert.Equal(recorded.frames, loaded.frames);
			Assert.Equal(recorded.body.frames.Count, loaded.body.frames.Count);
			for (int i = 0; i < recorded.body.frames.Count; i++)
			{
				var a = (RigidBodyRecordingStream.RigidBodyFrame)recorded.body.frames[i];
				var b = (RigidBodyRecordingStream.RigidBodyFrame)loaded.body.frames[i];
				Assert.True(Vector3.Distance(a.position, b.position) < 1e-3f, i + ": " + a.position + " " + b.position);
				Assert.True(Quaternion.Angle(a.rotation, b.rotation) < 0.1f);
				Assert.True(Vector3.Distance(a.velocity, b.velocity) < 1e-3f);
				float steer = ((GenericRecordingStream<float, Wheel>.GenericRecordingFrame)loaded.steering.frames[i]).data;
				// Steering goes through ReplayFunctions' fixed point, and a loaded value may
				// differ from the recorded one by up to 1/32768.
				Assert.InRange(steer, ((GenericRecordingStream<float, Wheel>.GenericRecordingFrame)recorded.steering.frames[i]).data - 1f / 32768, ((GenericRecordingStream<float, Wheel>.GenericRecordingFrame)recorded.steering.frames[i]).data + 1f / 32768);
			}
			// Frames - 40 + 1 = 51 ragdoll frames, from the crash frame to the last Update.
			Assert.Equal(Frames - 40 + 1, loaded.ragdoll.frames.Count);
			var limb = ((RagdollRecordingStream.RagdollFrame)loaded.ragdoll.frames[10]).limbs[1];
			var recordedLimb = ((RagdollRecordingStream.RagdollFrame)recorded.ragdoll.frames[10]).limbs[1];
			Assert.True(Quaternion.Angle(recordedLimb.rotation, limb.rotation) < 0.2f);
			Assert.True(Vector3.Distance(recordedLimb.angularVelocity, limb.angularVelocity) < 3e-3f);
			// Pick-ups come back in the order they were added (2, then 0), then -1 once none are
			// left.
			Assert.Equal(2, loaded.GetNextPickup());
			Assert.Equal(0, loaded.GetNextPickup());
			Assert.Equal(-1, loaded.GetNextPickup());

			// the header alone, as a shared replay's details are fetched
			var header = new TestReplay();
			// The first 12 bytes are exactly SaveHeader's output. Passing true, the load succeeds
			// from them alone and gives the distance.
			Assert.True(header.LoadDataFromMemory(new ArraySegment<byte>(bytes, 0, 12).ToArray(), true));
			Assert.Equal(123.5f, header.distance);
		}

		[Fact]
		public void PlayedBackTheTargetFollowsTheRecordedPathAndItsEvents()
		{
			byte[] bytes = Record().SaveDataToMemory();
			var replay = new TestReplay();
			Assert.True(replay.LoadDataFromMemory(bytes, false));
			MakeCar();
			// Kinematic while played back; the last asserts show the end of playback turning it
			// off.
			car.isKinematic = true;
			replay.Setup(false, car, pelvis, limbs, wheel);
			replay.Start(0f);
			for (int i = 0; i < Frames; i++)
			{
				Engine.Step(1f / 60f);
				replay.Update();
				float t = Time.time - replay.timestampAtStart;
				// Played frames are interpolated between recorded samples, so the car must stay
				// within 1 cm of the path at any t.
				Assert.True(Vector3.Distance(PathAt(t), car.position) < 1e-2f, i + ": " + car.position + " at " + t);
				Assert.True(Quaternion.Angle(TurnAt(t), car.rotation) < 0.5f);
				Assert.InRange(wheel.input, SteerAt(t) - 0.02f, SteerAt(t) + 0.02f);
				// Frames 40 and 60 are skipped, since the event may fire on either side of that
				// frame.
				if (i != 40)
					Assert.Equal(i > 40, replay.played.Contains("crash"));
				if (i != 60)
					Assert.Equal(i > 60, replay.played.Contains("pickup 4 5"));
			}
			// Two steps past the last recorded time let the body stream finish and log "finished".
			Engine.Steps(2);
			replay.Update();

			Assert.Equal(new[] { "fx 3", "crash", "pickup 4 5", "finished" }, replay.played);
			Assert.True(Vector3.Distance(PathAt(31f / 60f), replay.fxPosition) < 1e-3f);
			Assert.True(Quaternion.Angle(Quaternion.identity, replay.fxRotation) < 0.1f);
			// given back to physics with its last velocity
			Assert.False(car.isKinematic);
			// The last frame was recorded at t = 90/60 = 1.5, so the velocity is (20, 3 cos 4.5, 2
			// · 1.5 = 3). The limbs' (4, t, -1) likewise gives (4, 1.5, -1).
			Assert.True(Vector3.Distance(new Vector3(20f, 3f * Mathf.Cos(4.5f), 3f), car.velocity) < 1e-2f);
			Assert.False(limbs[0].isKinematic);
			Assert.True(Vector3.Distance(new Vector3(4f, 1.5f, -1f), limbs[0].velocity) < 1e-2f);
		}

		[Fact]
		public void AReplayOfANewerVersionOrCutShortIsRefusedWithItsError()
		{
			var recorded = Record();
			// A minor of 2 is above VERSION_MINOR, so the load refuses with NewerVersion.
			recorded.versionMinor = 2;
			var newer = new TestReplay();
			Assert.False(newer.LoadDataFromMemory(recorded.SaveDataToMemory(), false));
			Assert.Equal(BaseReplay.Error.NewerVersion, newer.GetError());

			recorded.versionMinor = 1;
			byte[] bytes = recorded.SaveDataToMemory();
			var cut = new TestReplay();
			// Dropping the last 20 bytes cuts through the 4-byte footer into the data; the load
			// fails with Unknown rather than a version error.
			Assert.False(cut.LoadDataFromMemory(new ArraySegment<byte>(bytes, 0, bytes.Length - 20).ToArray(), false));
			Assert.Equal(BaseReplay.Error.Unknown, cut.GetError());
		}

		// ---- From the start: a run recorded, shared through the server stand-in, opened by its link and raced ----

		static void StepUntil(Func<bool> done, int frames = 3000)
		{
			// Each check sleeps 1 ms, so waits on the server and on downloads also pass real time.
			// The condition must hold within the frame limit (3000 by default) or the test fails.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(1); return done(); }, frames));
		}

		public override void Dispose()
		{
			// Stops the server and clears the variable, so a later test in the same process
			// doesn't reach this test's folder.
			GameServer.Stop();
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			base.Dispose();
		}

		// The server stand-in serving this test's folder of shared replays, the game pointed at it.
		string ServeReplays()
		{
			string served = Path.Combine(dataFolder, "server");
			Directory.CreateDirectory(Path.Combine(served, "replays"));
			// Fetch and submit share the path replays/{0}.replay. A shared replay is therefore
			// written into the returned folder and fetched from there by its id; the game finds
			// the server through the environment variable.
			File.WriteAllText(Path.Combine(served, "config.json"), "{\"replayFetchUri\": \"replays/{0}.replay\", \"replaySubmitUri\": \"replays/{0}.replay\"}");
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, GameServer.Start(served));
			return Path.Combine(served, "replays");
		}

		static void StartGameScene()
		{
			SceneManager.LoadScene(0);
			// Waits until the game manager, the player vehicle and the world builder all exist.
			StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && WorldBuilder.instance != null);
			Engine.Step();
		}

		static string TextAt(string path)
		{
			return GameObject.Find(path).GetComponent<Text>().text;
		}

		// What the road showed, pick-up by pick-up (where it lay: its kind), and the pick-ups the recorded run collected.
		readonly SortedDictionary<float, PickupManager.PickupType> road = new SortedDictionary<float, PickupManager.PickupType>();
		/// <summary>
		/// Run time, position and kind of each pick-up the recorded car touched.
		/// </summary>
		readonly List<(float time, Vector3 at, PickupManager.PickupType type)> collected = new List<(float, Vector3, PickupManager.PickupType)>();

		void LookAtRoad()
		{
			// Called after each step, so the pick-ups of sections built as the car moves on are
			// added to the road.
			foreach (var pickup in UnityEngine.Object.FindObjectsOfType<Pickup>())
				road[pickup.transform.position.z] = pickup.type;
		}

		// The player's car driven down the road by the test, as the engine would move it: (run time, position) of each frame.
		// With a collider, the pick-ups it reaches are touched by it.
		List<KeyValuePair<float, Vector3>> Drive(Rigidbody body, float metres, float timestampAtStart, Collider collector = null)
		{
			var path = new List<KeyValuePair<float, Vector3>>();
			// Each 0.1 s step moves the body 2.5 m forward and 0.1 m sideways, matching the 25 m/s
			// set, so 200 m takes 80 steps. The 1.25 m window is half a step, so a pick-up is
			// touched on at most one step; it is logged in collected before the trigger message.
			for (float done = 0f; done < metres; done += 2.5f)
			{
				body.velocity = Vector3.forward * 25f;
				body.position += new Vector3(0.1f, 0f, 2.5f);
				Engine.Step(0.1f);
				path.Add(new KeyValuePair<float, Vector3>(Time.time - timestampAtStart, body.position));
				LookAtRoad();
				foreach (var pickup in UnityEngine.Object.FindObjectsOfType<Pickup>())
					if (collector != null && Mathf.Abs(pickup.transform.position.z - body.position.z) < 1.25f)
					{
						collected.Add((path[path.Count - 1].Key, pickup.transform.position, pickup.type));
						pickup.SendMessage("OnTriggerEnter", collector);
					}
			}
			return path;
		}

		static Vector3 On(List<KeyValuePair<float, Vector3>> path, float t)
		{
			// Finds the last sample at or before t and lerps towards the next one. t must lie in
			// [first time, last time) or the index falls outside the list, which is why callers
			// check that range first.
			int k = path.FindLastIndex(p => p.Key <= t);
			return Vector3.Lerp(path[k].Value, path[k + 1].Value, (t - path[k].Key) / (path[k + 1].Key - path[k].Key));
		}

		/// <summary>
		/// Set by RecordAndShare for the later steps: the served replays folder, the shared id, the
		/// driven path, and the run time at which the driver came to rest.
		/// </summary>
		string replays, link;
		List<KeyValuePair<float, Vector3>> path;
		float restedAt;
		const string details = "HUD/ChallengeScreen/Root/Dialog/";

		// From the start: a run recorded, 200 m collecting the pick-ups on its way, then head first into the road; the
		// driver is thrown and comes to rest. Shared from the game-over screen: put on the server, its link handed to
		// the phone's share sheet.
		BrakesReplay RecordAndShare()
		{
			UnityEngine.Random.InitState(1); // the road's first pick-up is a power-up
			replays = ServeReplays();
			StartGameScene();
			GameData.SetPresentCollected(); // no present due: the run ends on the game-over screen
			Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
			StepUntil(() => GameManager.gameStarted);
			// Recording starts with the run; its timestampAtStart is the zero for the path's
			// times.
			Assert.True(BrakesReplayManager.RecordingReplay());
			var recording = BrakesReplayManager.currentReplay;

			var vehicle = GameManager.instance.playerVehicle;
			path = Drive(vehicle.rBody, 200f, recording.timestampAtStart, vehicle.transform.Find("Body/Collision/COL_Body").GetComponent<Collider>());
			// The road collider of the section under the car goes to the crash trigger, as the
			// engine's contact would.
			var ground = WorldBuilder.instance.GetSectionAtWorldZ(vehicle.rBody.position.z).transform.Find("Road").gameObject;
			vehicle.GetComponentInChildren<CrashTrigger>().SendMessage("OnTriggerEnter", ground.GetComponent<Collider>());
			var pelvis = vehicle.myDriver.pelvis;
			// Ten 0.1 s steps throw the pelvis 20 m on; once it is at rest, the game must end
			// within 200 frames.
			for (int i = 1; i <= 10; i++)
			{
				pelvis.velocity = new Vector3(0f, 2f, 20f);
				pelvis.position += new Vector3(0f, 0f, 2f);
				Engine.Step(0.1f);
			}
			pelvis.velocity = Vector3.zero;
			StepUntil(() => GameManager.gameOver, 200);
			restedAt = Time.time - recording.timestampAtStart;
			// The recording's rest time must agree with the run time at game over to one decimal
			// place.
			Assert.Equal(restedAt, recording.torsoRestedTimestamp, 1);
			Assert.True(BrakesReplayManager.SystemIdle());
			Assert.Equal(GameData.travelledDistance, recording.distance, 1);
			Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
			StepUntil(() => HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.GameOver);
			Assert.True(PointerInput.Click("HUD/GameOverScreen/ShareButton"));
			string shared = null;
			// Sharing leaves a log line with the send action. The link in it carries the id, made
			// of word characters, that names the served file.
			StepUntil(() => (shared = Engine.log.LastOrDefault(line => line.Contains("action.SEND"))) != null);
			link = Regex.Match(shared, @"brakes://replay/(\w+)").Groups[1].Value;
			return recording;
		}

		// The link fetches the header and the screen shows the run's details.
		void OpenLink(BrakesReplay recording)
		{
			DeepLinks.ExecuteDeeplink("replay", link, null);
			StepUntil(() => GameObject.Find("HUD/ChallengeScreen/Root") != null);
			Assert.Equal(VehicleInfoSet.instance.GetData(recording.vehicleID).label, TextAt(details + "Equipped/Vehicle/Text"));
			Assert.Equal(CostumeInfoSet.instance.GetCostume(recording.costumeID).label, TextAt(details + "Equipped/Costume/Text"));
			// The {0:00} format gives at least two digits, so 7 would read "07m".
			Assert.Equal(string.Format("{0:00}m", recording.distance), TextAt(details + "Info/Distance/Text"));
			Assert.Equal(recording.GetThemeName(), TextAt(details + "Info/Theme/Text"));
			Assert.NotNull(GameObject.Find(details + "Equipped/Vehicle/Image").GetComponent<Image>().sprite);
		}

		[Fact]
		public void ARunSharedFromTheGameOverScreenIsFetchedByItsLinkOnAnotherPhoneAndRacedAsAGhost()
		{
			var recording = RecordAndShare();
			// Copied before the road dictionary is cleared and filled again by the second run.
			var recordedRoad = new SortedDictionary<float, PickupManager.PickupType>(road);
			// Another phone, fresh: the link opens the run there.
			Engine.Reset();
			Engine.dataPath = Path.Combine(dataFolder, "phone2");
			GameData.androidSavePath = null;
			ForgetHandlersOfDestroyedObjects();
			StartGameScene();
			OpenLink(recording);

			// Challenge: the whole replay is fetched and the run starts again against its ghost.
			Assert.True(PointerInput.Click(details + "Options/Challenge"));
			StepUntil(() => GameManager.gameStarted && BrakesReplayManager.ChallengingReplay());
			var ghost = BrakesReplayManager.ghostReplay;
			Assert.True(ghost.WasDownloaded);
			// kept on the phone under its id
			Assert.Equal(File.ReadAllBytes(Path.Combine(replays, link + ".replay")), File.ReadAllBytes(Path.Combine(Engine.dataPath, "DownloadCache", "replays", "files", link)));
			Assert.Equal(recording.distance, ghost.distance);
			Assert.True(ghost.ghostVehicle.bGhost);
			Assert.NotSame(GameManager.instance.playerVehicle, ghost.ghostVehicle);
			Engine.Step(0.1f);
			Assert.Equal("Race against your ghost", TextAt("HUD/CommonScreen/Feedback/Text"));

			// The player goes slower: the ghost follows the recorded path and stays ahead. The pick-ups it reaches,
			// those the recorded run collected, it leaves on the road for the player.
			var player = GameManager.instance.playerVehicle;
			var ghostBody = ghost.ghostVehicle.rBody;
			var powerup = collected.Find(c => c.type != PickupManager.PickupType.CoinPickup);
			road.Clear();
			int followed = 0, passed = 0;
			// Fifty steps at 12 m/s (1.2 m per 0.1 s) against the recorded 25 m/s, so the ghost
			// pulls ahead.
			for (int i = 0; i < 50; i++)
			{
				player.rBody.velocity = Vector3.forward * 12f;
				player.rBody.position += Vector3.forward * 1.2f;
				Engine.Step(0.1f);
				LookAtRoad();
				float t = Time.time - ghost.timestampAtStart;
				foreach (var pickup in UnityEngine.Object.FindObjectsOfType<Pickup>())
					if (Mathf.Abs(pickup.transform.position.z - ghostBody.position.z) < 1.25f)
					{
						// A contact from the ghost's wheel collider must leave the pick-up active;
						// the ghost collects nothing.
						pickup.SendMessage("OnTriggerEnter", ghost.ghostVehicle.GetComponentInChildren<WheelCollider>());
						Assert.True(pickup.gameObject.activeSelf);
						passed++;
					}
				// Outside the recorded time range On can't be used, and such steps aren't counted.
				if (t < path[0].Key || t >= path[path.Count - 1].Key)
					continue;
				Assert.True(Vector3.Distance(On(path, t), ghostBody.position) < 0.05f, t + ": " + On(path, t) + " " + ghostBody.position);
				followed++;
			}
			Assert.True(followed > 30);
			// At least one pick-up was passed, and the ghost is past the time the recorded run
			// took the power-up. Yet the player has no ability from it.
			Assert.True(passed > 0 && Time.time - ghost.timestampAtStart > powerup.time);
			Assert.False(player.abilityManager.IsAbilityActive(PickupManager.VehicleAbilityByPickupType(powerup.type)));
			Assert.True(ghostBody.position.z > player.rBody.position.z + 20f);
			Assert.EndsWith("m behind", TextAt("HUD/CommonScreen/ChallengeDistance"));

			// Past the ghost's distance: ahead, and the ghost beaten. The road was the recorded one, pick-up for pick-up.
			Drive(player.rBody, ghost.distance + 20f, 0f);
			Assert.EndsWith("m ahead", TextAt("HUD/CommonScreen/ChallengeDistance"));
			Assert.Equal("You beat your ghost!", TextAt("HUD/CommonScreen/Feedback/Text"));
			// Only the part of the new road up to the last recorded pick-up is compared, since the
			// player drove further.
			Assert.Equal(recordedRoad, road.Where(p => p.Key <= recordedRoad.Keys.Last()));
			NoExceptionsLogged();
		}

		[Fact]
		public void ALinkedReplayIsWatchedWithItsPickupsToItsEndAndLeavesTheTotals()
		{
			var recording = RecordAndShare();
			var recordedRoad = new SortedDictionary<float, PickupManager.PickupType>(road);
			var powerup = collected.Find(c => c.type != PickupManager.PickupType.CoinPickup);
			var coin = collected.Find(c => c.type == PickupManager.PickupType.CoinPickup);
			var ability = PickupManager.VehicleAbilityByPickupType(powerup.type);
			Assert.NotEqual(Vehicle.Ability.None, ability);
			// Taken before watching, to show the replay adds nothing to the totals.
			float total = GameData.GetTravelledDistanceTotal();
			OpenLink(recording);

			// Watch: the whole replay is fetched and the run is played again on the crash screen, the player's car a puppet.
			Assert.True(PointerInput.Click(details + "Options/View"));
			StepUntil(() => GameManager.gameStarted && BrakesReplayManager.PlayingReplay());
			var watched = BrakesReplayManager.currentReplay;
			Assert.True(watched.WasDownloaded);
			Assert.Equal(HUDManager.Screen.Crashed, HUDManager.instance.GetCurrentScreen());
			var vehicle = GameManager.instance.playerVehicle;
			// The player's car is the replay's puppet: ghost-flagged and kinematic.
			Assert.True(vehicle.bGhost && vehicle.rBody.isKinematic);

			// The car follows the recorded path over the recorded road; what the run collected is collected at its time:
			// the power-up's ability starts, the coin bursts where it lay. Then the crash, and the driver rests.
			road.Clear();
			int burst = 0;
			while (!GameManager.gameOver)
			{
				Engine.Step(0.1f);
				LookAtRoad();
				float t = Time.time - watched.timestampAtStart;
				// Skipped within 0.05 s of the recorded time and from 1 s after it. In between,
				// the ability must be active exactly when t is past that time.
				if (Mathf.Abs(t - powerup.time) > 0.05f && t < powerup.time + 1f)
					Assert.Equal(t > powerup.time, vehicle.abilityManager.IsAbilityActive(ability));
				if (t > coin.time + 0.05f && t < coin.time + 1f)
				{
					// The coin's burst is an active TimedDisableOnEnable at the coin's exact
					// recorded position.
					Assert.Contains(UnityEngine.Object.FindObjectsOfType<TimedDisableOnEnable>(), fx => fx.gameObject.activeSelf && fx.transform.position == coin.at);
					burst++;
				}
				if (t >= path[0].Key && t < path[path.Count - 1].Key)
					Assert.True(Vector3.Distance(On(path, t), vehicle.rBody.position) < 0.05f, t + ": " + On(path, t) + " " + vehicle.rBody.position);
				// the recording over, its end stops the driver: at rest as the recorded one came to rest
				if (Mathf.Abs(t - restedAt) > 0.15f)
					Assert.Equal(t > restedAt, vehicle.myDriver.starsCreated);
			}
			Assert.True(burst > 0);
			Assert.Equal(recordedRoad, road);
			Assert.True(vehicle.crashed);
			Assert.True(BrakesReplayManager.SystemIdle());
			// Within 100 steps of 0.1 s the crash screen gives way, and it must give way to the
			// game-over screen.
			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() != HUDManager.Screen.Crashed, 100, 0.1f));
			Assert.Equal(HUDManager.Screen.GameOver, HUDManager.instance.GetCurrentScreen());
			// Not the player's run: the totals stay as they were.
			Assert.Equal(total, GameData.GetTravelledDistanceTotal());
			NoExceptionsLogged();
		}

		// A shared replay's header as BrakesReplay writes it (version 2.minor), with the world rules it was made with.
		static byte[] ReplayHeader(ushort versionMinor, string rulesHash)
		{
			var data = new MemoryStream();
			var bout = new BinaryWriter(data);
			bout.Write(0xF017FAFF);
			bout.Write((ushort)2);
			bout.Write(versionMinor);
			bout.Write(0u);
			bout.Write(150f);
			bout.Write((ushort)0);
			bout.Write((ushort)0);
			bout.Write((ushort)0);
			bout.Write((short)0);
			new WorldBuilderRecordingInfo { seed = 7, rulesHash = rulesHash, propRulesHash = WorldBuilder.GetPropRules().hash }.Write(bout);
			return data.ToArray();
		}

		[Fact]
		public void ALinkedReplayOfOtherRulesOrANewerVersionIsRefusedWithItsMessage()
		{
			string replays = ServeReplays();
			StartGameScene();
			// A rules hash other than the current one, at the accepted minor 1.
			File.WriteAllBytes(Path.Combine(replays, "other.replay"), ReplayHeader(1, "0123456789abcdef0123456789abcdef"));
			// The current rules hash, at minor 2.
			File.WriteAllBytes(Path.Combine(replays, "newer.replay"), ReplayHeader(2, WorldBuilder.GetRules().hash));

			DeepLinks.ExecuteDeeplink("replay", "other", null);
			StepUntil(() => GameObject.Find("HUD/DynamicDialog") != null);
			Assert.Equal(Translation.Get("onlinereplays.RulesHashError"), TextAt("HUD/DynamicDialog/Dialog/Content/Text"));
			Assert.Null(GameObject.Find("HUD/ChallengeScreen/Root"));
			// Button1 must close the dialog before the second link opens.
			Assert.True(PointerInput.Click("HUD/DynamicDialog/Dialog/Options/Button1"));
			Assert.Null(GameObject.Find("HUD/DynamicDialog"));

			DeepLinks.ExecuteDeeplink("replay", "newer", null);
			StepUntil(() => GameObject.Find("HUD/DynamicDialog") != null);
			Assert.Equal(Translation.Get("onlinereplays.NewerVersion"), TextAt("HUD/DynamicDialog/Dialog/Content/Text"));
			Assert.Null(GameObject.Find("HUD/ChallengeScreen/Root"));
			NoExceptionsLogged();
		}
	}
}
