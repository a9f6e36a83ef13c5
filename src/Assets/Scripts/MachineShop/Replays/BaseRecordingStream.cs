/*
 * BaseReplay drives each stream. While recording, it passes the replay time of each frame to
 * RecordFrame(time) on every started stream, which stores the time and lets the subclass add a
 * frame. On playback, StartPlayback rewinds the stream, and PlayFrame takes the replay time on
 * each Update, finds the two frames around it and hands them to the subclass's Interpolate.
 * Subclasses write and read their frames with the count-prefixed time-stamp helpers at the end.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

// One recorded track of a replay (a rigid body, a ragdoll, a value): its frames and the replay time
// of each. The replay records it while it is started and plays it back by interpolating the frames
// either side of the replay's time.
public abstract class BaseRecordingStream {

    public class Frame {
    }

    public List<Frame> frames = new List<Frame>();

    public bool bReturnPhysics = true;

    public Action OnStartedPlayback;
    public Action OnFinishedPlayback;

    List<float> timeStamps = new List<float>();
    float recordTime;

    internal bool isRecording;
    bool playbackStarted;
    bool playbackFinished;
    int playbackFrame;

    public void StartRecording() {
        isRecording = true;
    }

    public void EndRecording() {
        isRecording = false;
    }

    /// <summary>
    /// Overrides call this first and then add their frame, which keeps timeStamps[i] the time of
    /// frames[i].
    /// </summary>
    public virtual void RecordFrame() {
        timeStamps.Add( recordTime );
    }

    public abstract void Interpolate( Frame fr1, Frame fr2, float interpolation, float frametime );

    public virtual void FinishedPlayback() {
        if ( OnFinishedPlayback != null )
            OnFinishedPlayback();
    }

    public virtual void ReturnPhysics() {
    }

    public abstract void Read( BinaryReader bin );

    public abstract void Write( BinaryWriter bin );

    internal void RecordFrame( float time ) {
        recordTime = time;
        RecordFrame();
    }

    // A stream that keeps no times of its own (GenericRecordingStream) has a frame for each of the replay's.
    internal void StartPlayback( List<float> replayTimeStamps ) {
        if ( timeStamps.Count == 0 )
            timeStamps.AddRange( replayTimeStamps );
        playbackStarted = false;
        playbackFinished = false;
        playbackFrame = 0;
    }

    internal void PlayFrame( float time ) {
        int count = Mathf.Min( frames.Count, timeStamps.Count );
        // Only the shorter of the two lists counts, and nothing plays before the first recorded
        // time.
        if ( playbackFinished || count == 0 || time < timeStamps[0] )
            return;

        if ( !playbackStarted ) {
            playbackStarted = true;
            if ( OnStartedPlayback != null )
                OnStartedPlayback();
        }

        int last = count - 1;
        // At or past the last time, the final frame is applied once at fraction 1 and the stream
        // marks itself finished, so later calls return early. With a single frame, both ends are
        // that frame and frametime is 0.
        if ( time >= timeStamps[last] ) {
            Interpolate( frames[Mathf.Max( last - 1, 0 )], frames[last], 1f, timeStamps[last] - timeStamps[Mathf.Max( last - 1, 0 )] );
            playbackFinished = true;
            FinishedPlayback();
            return;
        }

        // playbackFrame only moves forward. Afterwards timeStamps[playbackFrame] <= time <
        // timeStamps[playbackFrame + 1], so frametime is positive. For example, times 0, 0.1 and
        // 0.2 at time 0.15 give frame 1, frametime 0.1 and fraction 0.5.
        while ( timeStamps[playbackFrame + 1] <= time )
            ++playbackFrame;

        float frametime = timeStamps[playbackFrame + 1] - timeStamps[playbackFrame];
        Interpolate( frames[playbackFrame], frames[playbackFrame + 1], ( time - timeStamps[playbackFrame] ) / frametime, frametime );
    }

    protected void WriteTimeStamps( BinaryWriter bin, out int sampleCount, out float[] stamps ) {
        stamps = timeStamps.ToArray();
        sampleCount = stamps.Length;
        WriteTimeStamps( bin, stamps );
    }

    protected void ReadTimeStamps( BinaryReader bin, out int sampleCount, out float[] stamps ) {
        stamps = ReadTimeStamps( bin );
        sampleCount = stamps.Length;
        timeStamps = new List<float>( stamps );
    }

    internal static void WriteTimeStamps( BinaryWriter bin, float[] stamps ) {
        // The count is stored as a 16-bit unsigned value, and ReadTimeStamps turns a count of 0
        // into an empty array.
        bin.Write( (ushort)stamps.Length );
        if ( stamps.Length > 0 )
            ReplayFunctions.EncodeTimestamps( bin, stamps );
    }

    internal static float[] ReadTimeStamps( BinaryReader bin ) {
        int count = bin.ReadUInt16();
        return count > 0 ? ReplayFunctions.DecodeTimestamps( bin, count ) : new float[0];
    }
}
