/*
 * Subclasses set state, add their recorders and the fx and pick-up systems, and write and read the
 * header, data and footer. Replay time is Time.time minus timestampAtStart, so a delay given to
 * Start makes it negative at first, and playback waits until it reaches zero. Each recorded frame
 * appends one time here and passes that same time to every started recorder. Playback passes the
 * replay time to every recorder and spawns the effects that are due. Claimed pick-ups are applied
 * only when a subclass calls UpdateClaimedPickups.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

// A recording of a run: the replay time of each frame, the recording streams that follow its
// bodies, the effects spawned and the pick-ups met and claimed. Started, it records a frame on each
// Update, or plays its streams and effects back on a replay clock that runs from Start.
public abstract class BaseReplay {

    /// <summary>
    /// Set during loading: a subclass may store a specific value, and LoadDataFromMemory stores
    /// Unknown for any other failure.
    /// </summary>
    public enum Error {
        None,
        Unknown,
        RulesHashError,
        NewerVersion,
        OlderVersion,
        WrongVersion,
    }

    public enum State {
        IDLE,
        RECORDING,
        PLAYBACK,
    }

    struct FxItem {
        public float time;
        public int type;
        public Vector3 position;
        public Quaternion rotation;
    }

    protected State state;
    protected Error lastError;
    /// <summary>
    /// Number of replay frames. ReadTimeStamps needs it set first, because the stamps are stored
    /// without their count.
    /// </summary>
    protected int frameCount;
    protected Action onAfterPlayFrame;
    protected Action onAfterRecordFrame;

    public float timestampAtStart;
    public bool WasDownloaded { get; set; }

    List<float> timeStamps = new List<float>();
    List<BaseRecordingStream> recorders = new List<BaseRecordingStream>();
    /// <summary>
    /// True between Start and Stop or Reset. Update, RecordFrame and AddFxItem do nothing without
    /// it.
    /// </summary>
    bool running;

    Action<int, Vector3, Quaternion> fxSpawner;
    List<FxItem> fxItems = new List<FxItem>();
    int fxCurrent;

    Action<int, float> pickupApplier;
    List<int> pickups = new List<int>();
    /// <summary>
    /// Three parallel lists with one entry per claimed pick-up, in claim order.
    /// </summary>
    List<float> claimedPickupTimes = new List<float>();
    List<int> claimedPickups = new List<int>();
    List<float> claimedPickupDurations = new List<float>();
    /// <summary>
    /// Index of the next entry GetNextPickup hands out. Reset and Start leave it unchanged.
    /// </summary>
    int pickupCurrent;
    int claimedPickupCurrent;

    protected abstract void SaveHeader( Stream output );
    protected abstract void SaveFooter( Stream output );
    protected abstract void SaveData( Stream output );
    protected abstract bool LoadHeader( BinaryReader bin, out ushort versionMajor, out ushort versionMinor );
    protected abstract bool LoadFooter( BinaryReader bin, ushort versionMajor, ushort versionMinor );
    protected abstract bool LoadData( BinaryReader bin, ushort versionMajor, ushort versionMinor );

    // Back to the start of the replay, keeping what was recorded or loaded. The pick-ups already handed
    // to the level stay handed out: the level takes them as it is built, from its load on, before a run's start.
    public virtual void Reset() {
        state = State.IDLE;
        lastError = Error.None;
        running = false;
        fxCurrent = 0;
        claimedPickupCurrent = 0;
    }

    /// <summary>
    /// The state must be set before Start. In RECORDING, Start drops earlier frame times. In
    /// PLAYBACK, it rewinds effects, claimed pick-ups and every recorder. In IDLE, only the clock
    /// and running change.
    /// </summary>
    public void Start( float delay ) {
        timestampAtStart = Time.time + delay;
        running = true;

        if ( state == State.RECORDING ) {
            frameCount = 0;
            timeStamps.Clear();
        } else if ( state == State.PLAYBACK ) {
            fxCurrent = 0;
            claimedPickupCurrent = 0;
            foreach ( var recorder in recorders )
                recorder.StartPlayback( timeStamps );
        }
    }

    public void Update() {
        if ( !running )
            return;

        if ( state == State.RECORDING ) {
            RecordFrame();
        } else if ( state == State.PLAYBACK ) {
            PlayFrame();
        }
    }

    /// <summary>
    /// Recorders are ended only in RECORDING. Running stops in any state, and the recorded data
    /// stays.
    /// </summary>
    public void Stop() {
        if ( state == State.RECORDING ) {
            foreach ( var recorder in recorders )
                recorder.EndRecording();
        }
        running = false;
    }

    public void RecordFrame() {
        if ( !running || state != State.RECORDING )
            return;

        // Every started recorder gets this same time, so its stamps line up with the replay's. A
        // recorder that is not started gets no frame.
        float time = Time.time - timestampAtStart;
        timeStamps.Add( time );
        frameCount++;

        foreach ( var recorder in recorders ) {
            if ( recorder.isRecording )
                recorder.RecordFrame( time );
        }

        if ( onAfterRecordFrame != null )
            onAfterRecordFrame();
    }

    void PlayFrame() {
        float time = Time.time - timestampAtStart;
        if ( time < 0 )
            return;

        foreach ( var recorder in recorders )
            recorder.PlayFrame( time );

        // Spawns every effect that is due by now, in recorded order, so several can fire in one
        // slow frame. The spawner is the one given to AddFxRecordingSystem.
        for ( ; fxCurrent < fxItems.Count && fxItems[fxCurrent].time <= time; ++fxCurrent ) {
            FxItem fx = fxItems[fxCurrent];
            fxSpawner( fx.type, fx.position, fx.rotation );
        }

        if ( onAfterPlayFrame != null )
            onAfterPlayFrame();
    }

    // A replay keeps one recorder of each kind: setting it up again replaces the one before.
    protected void AddRecorder( BaseRecordingStream recorder ) {
        // Kinds are compared by exact runtime type, so GenericRecordingStream instances with
        // different type arguments are kept side by side.
        recorders.RemoveAll( r => r.GetType() == recorder.GetType() );
        recorders.Add( recorder );
    }

    //-----------------------------------------------------------------
    // FX
    //-----------------------------------------------------------------

    protected void AddFxRecordingSystem( Action<int, Vector3, Quaternion> spawnFx ) {
        // This clears the recorded effects, so on playback it must come before ReadFxSystem.
        // Otherwise the loaded effects are lost, and PlayFrame has no spawner.
        fxSpawner = spawnFx;
        fxItems.Clear();
        fxCurrent = 0;
    }

    public void AddFxItem( int type, Vector3 position, Quaternion rotation ) {
        // Only while running in RECORDING. The time stored is replay time.
        if ( !running || state != State.RECORDING )
            return;

        FxItem fx = new FxItem();
        fx.time = Time.time - timestampAtStart;
        fx.type = type;
        fx.position = position;
        fx.rotation = rotation;
        fxItems.Add( fx );
    }

    // Played back, an effect is spawned where it was; its velocity is not kept.
    public void AddFxItem( int type, Vector3 position, Quaternion rotation, Vector3 velocity ) {
        AddFxItem( type, position, rotation );
    }

    protected void WriteFxSystem( BinaryWriter bin ) {
        // Layout: the times with their count, the types as 16-bit values, then each position and
        // rotation. ReadFxSystem reads in the same order and takes the count from the times.
        BaseRecordingStream.WriteTimeStamps( bin, fxItems.ConvertAll( fx => fx.time ).ToArray() );
        ReplayFunctions.WriteInt16List( fxItems.ConvertAll( fx => fx.type ), bin );
        foreach ( FxItem fx in fxItems ) {
            ReplayFunctions.WriteVector3( fx.position, bin );
            ReplayFunctions.WriteQuaternion( fx.rotation, bin, false );
        }
    }

    protected void ReadFxSystem( BinaryReader bin ) {
        float[] times = BaseRecordingStream.ReadTimeStamps( bin );
        List<int> types = new List<int>();
        ReplayFunctions.ReadInt16List( types, bin );

        fxItems = new List<FxItem>( times.Length );
        for ( int i = 0; i < times.Length; ++i ) {
            FxItem fx = new FxItem();
            fx.time = times[i];
            fx.type = types[i];
            fx.position = ReplayFunctions.ReadVector3( bin );
            fx.rotation = ReplayFunctions.ReadQuaternion( bin, false );
            fxItems.Add( fx );
        }
    }

    //-----------------------------------------------------------------
    // Pickups: the pick-ups the world was given, in order, and those claimed, with their times
    //-----------------------------------------------------------------

    protected void AddPickupRecordingSystem( Action<int, float> applyPickup ) {
        // Clears the lists and both indices. Like AddFxRecordingSystem, it must come before
        // ReadPickupSystem, which replaces the lists but not the applier.
        pickupApplier = applyPickup;
        pickups.Clear();
        claimedPickupTimes.Clear();
        claimedPickups.Clear();
        claimedPickupDurations.Clear();
        pickupCurrent = 0;
        claimedPickupCurrent = 0;
    }

    /// <summary>
    /// Hands out the stored pick-ups in the order AddPickup stored them, then -1 once all are out.
    /// For example, stored 3 and 1 give 3, 1, -1, -1.
    /// </summary>
    public int GetNextPickup() {
        if ( pickupCurrent < pickups.Count )
            return pickups[pickupCurrent++];
        return -1;
    }

    public void AddPickup( int pickup ) {
        pickups.Add( pickup );
    }

    public void AddClaimedPickup( int pickup, float duration ) {
        // Works in any state, and the claim time is replay time.
        claimedPickupTimes.Add( Time.time - timestampAtStart );
        claimedPickups.Add( pickup );
        claimedPickupDurations.Add( duration );
    }

    // Applies the pick-ups claimed up to the replay's time.
    protected void UpdateClaimedPickups() {
        float time = Time.time - timestampAtStart;
        // Applies each claim once, in order, for every claim whose time has come. For example,
        // claims at 2 s and 5 s with a replay time of 6 s both apply in one call.
        for ( ; claimedPickupCurrent < claimedPickups.Count && claimedPickupTimes[claimedPickupCurrent] <= time; ++claimedPickupCurrent ) {
            pickupApplier( claimedPickups[claimedPickupCurrent], claimedPickupDurations[claimedPickupCurrent] );
        }
    }

    protected void WritePickupSystem( BinaryWriter bin ) {
        // Order: pick-ups, claim times with their count, claimed ids, then durations.
        // ReadPickupSystem reads in the same order.
        ReplayFunctions.WriteInt16List( pickups, bin );
        BaseRecordingStream.WriteTimeStamps( bin, claimedPickupTimes.ToArray() );
        ReplayFunctions.WriteInt16List( claimedPickups, bin );
        ReplayFunctions.WriteFloatList( claimedPickupDurations, bin );
    }

    protected void ReadPickupSystem( BinaryReader bin ) {
        pickups = new List<int>();
        ReplayFunctions.ReadInt16List( pickups, bin );
        claimedPickupTimes = new List<float>( BaseRecordingStream.ReadTimeStamps( bin ) );
        claimedPickups = new List<int>();
        ReplayFunctions.ReadInt16List( claimedPickups, bin );
        claimedPickupDurations = new List<float>();
        ReplayFunctions.ReadFloatList( claimedPickupDurations, bin );
    }

    //-----------------------------------------------------------------
    // File IO: header, data, footer; the frame count is the subclass's to write
    //-----------------------------------------------------------------

    protected void WriteTimeStamps( BinaryWriter bin ) {
        // Only the encoded times are written here, and nothing at all when there are no frames.
        if ( frameCount > 0 )
            ReplayFunctions.EncodeTimestamps( bin, timeStamps.ToArray() );
    }

    protected void ReadTimeStamps( BinaryReader bin ) {
        // frameCount must already hold the count the subclass read from the file.
        timeStamps = new List<float>( frameCount > 0 ? ReplayFunctions.DecodeTimestamps( bin, frameCount ) : new float[0] );
    }

    public byte[] SaveDataToMemory() {
        MemoryStream output = new MemoryStream();
        // Header, data, then footer, which is the order LoadDataFromMemory reads.
        SaveHeader( output );
        SaveData( output );
        SaveFooter( output );
        return output.ToArray();
    }

    // headerOnly: the data holds the header alone (as fetched to show a replay's details).
    public bool LoadDataFromMemory( byte[] data, bool headerOnly ) {
        lastError = Error.None;
        bool loaded;
        try {
            BinaryReader bin = new BinaryReader( new MemoryStream( data ) );
            ushort versionMajor, versionMinor;
            // The data is read only after a good header, and the footer only after good data.
            // headerOnly stops after the header. The header's version is passed to both later
            // reads.
            loaded = LoadHeader( bin, out versionMajor, out versionMinor ) &&
                ( headerOnly || ( LoadData( bin, versionMajor, versionMinor ) && LoadFooter( bin, versionMajor, versionMinor ) ) );
        } catch ( IOException ) {
            loaded = false;
        }

        // A subclass may set a specific error during loading, so Unknown is stored only for
        // failures that set none.
        if ( !loaded && lastError == Error.None )
            lastError = Error.Unknown;
        return loaded;
    }

    public Error GetError() {
        return lastError;
    }
}
