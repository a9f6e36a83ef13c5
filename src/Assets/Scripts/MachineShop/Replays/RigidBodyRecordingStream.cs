/*
 * Records one Rigidbody: each frame stores its position, rotation, velocity and angular velocity.
 * On playback, it moves the body with MovePosition and MoveRotation, passing both frames'
 * velocities, the fraction and the frame's length to ReplayFunctions. When the stream ends, it can
 * return the body to physics with the last recorded velocities. The file form is a version number
 * followed by the stamps and four encoded arrays.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;

public class RigidBodyRecordingStream : BaseRecordingStream {

    public class RigidBodyFrame : Frame {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    Rigidbody target;

    /// <summary>
    /// Write puts this first. Read decodes only this version and reads nothing further for any
    /// other value, so the frames stay as they were.
    /// </summary>
    private const ushort SAVE_FILE_VERSION = 1;

    public RigidBodyRecordingStream() {
    }

    /// <summary>
    /// Reserves room for the expected number of frames.
    /// </summary>
    public RigidBodyRecordingStream( int framesToAllocate ) {
        this.frames = new List<Frame>( framesToAllocate );
    }

    public void SetTargets( Rigidbody target ) {
        this.target = target;
    }

    /// <summary>
    /// SetTargets must have been called. Calling base.RecordFrame first keeps the stamp and frame
    /// lists in step.
    /// </summary>
    public override void RecordFrame() {
        base.RecordFrame();

        RigidBodyFrame f = new RigidBodyFrame();
        f.position = target.position;
        f.rotation = target.rotation;
        f.velocity = target.velocity;
        f.angularVelocity = target.angularVelocity;

        this.frames.Add( f );
    }

    public override void Interpolate( Frame fr1_, Frame fr2_, float interpolation, float frametime ) {
        var fr1 = fr1_ as RigidBodyFrame;
        var fr2 = fr2_ as RigidBodyFrame;

        target.MovePosition( ReplayFunctions.ParabolicInterpolate( fr1.position, fr1.velocity, fr2.position, fr2.velocity, interpolation, frametime ) );
        target.MoveRotation( ReplayFunctions.Interpolate( fr1.rotation, fr1.angularVelocity, fr2.rotation, fr2.angularVelocity, interpolation, frametime ) );
    }

    /// <summary>
    /// The finish callback runs before physics is returned.
    /// </summary>
    public override void FinishedPlayback() {
        base.FinishedPlayback();

        if ( bReturnPhysics )
            ReturnPhysics();
    }

    public override void ReturnPhysics() {
        // Takes the last frame's velocities, so the body carries on with the motion recorded at
        // the end, no longer kinematic.
        RigidBodyFrame last = frames[frames.Count - 1] as RigidBodyFrame;

        target.isKinematic = false;
        target.velocity = last.velocity;
        target.angularVelocity = last.angularVelocity;
    }

    public override void Read( BinaryReader bin ) {
        ushort fileId = bin.ReadUInt16();

        if ( fileId == SAVE_FILE_VERSION ) {
            ReadV1( bin );
        }
    }

    void ReadV1( BinaryReader bin ) {
        int sampleCount;
        float[] timestamps;

        ReadTimeStamps( bin, out sampleCount, out timestamps );
        // With no samples nothing more is stored, so the frames stay as they were, though the
        // stamps are now empty.
        if ( sampleCount == 0 )
            return;

        var positions = ReplayFunctions.DecodePositions( bin, timestamps );
        var rotations = ReplayFunctions.DecodeRotations( bin, timestamps );
        var velocities = ReplayFunctions.DecodeVelocities( bin, sampleCount );
        var angularVelocities = ReplayFunctions.DecodeVelocities( bin, sampleCount );

        frames = new List<Frame>( sampleCount );
        for ( int i = 0; i < sampleCount; ++i ) {
            RigidBodyFrame f = new RigidBodyFrame();
            f.position = positions[i];
            f.rotation = rotations[i];
            f.velocity = velocities[i];
            f.angularVelocity = angularVelocities[i];
            frames.Add( f );
        }
    }

    public override void Write( BinaryWriter bin ) {
        bin.Write( SAVE_FILE_VERSION );

        int sampleCount;
        float[] timeStamps;

        WriteTimeStamps( bin, out sampleCount, out timeStamps );
        if ( sampleCount == 0 )
            return;

        // Same order as ReadV1: positions and rotations encoded against the times, then velocities
        // and angular velocities.
        ReplayFunctions.EncodePositions( bin, timeStamps, frames.ConvertAll( fr => (fr as RigidBodyFrame).position ).ToArray() );
        ReplayFunctions.EncodeRotations( bin, timeStamps, frames.ConvertAll( fr => (fr as RigidBodyFrame).rotation ).ToArray() );
        ReplayFunctions.EncodeVelocities( bin, frames.ConvertAll( fr => (fr as RigidBodyFrame).velocity ).ToArray() );
        ReplayFunctions.EncodeVelocities( bin, frames.ConvertAll( fr => (fr as RigidBodyFrame).angularVelocity ).ToArray() );
    }
}
