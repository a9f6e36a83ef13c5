/*
 * Records a ragdoll's pose each frame, plays it back by blending between stored frames, and saves
 * or loads the recording in a compact binary form. RecordFrame copies the root rigidbody's
 * position and velocity, plus each limb's rotation and angular velocity, into a RagdollFrame.
 * Interpolate drives the same rigidbodies from two such frames and makes the limbs kinematic.
 * FinishedPlayback can then hand the limbs back to physics with the stored final linear
 * velocities. SetTargets must run before any of these, because they all read target and
 * targetLimbs. Write and ReadV1 must keep the same field order, built from the packers in
 * ReplayFunctions.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class RagdollRecordingStream : BaseRecordingStream {

    /// <summary>
    /// One recorded sample: limbs follows the order of targetLimbs at recording time, and the root
    /// values come from target.
    /// </summary>
    public class RagdollFrame : Frame {
        public struct Bone {
            public Quaternion rotation;
            public Vector3 angularVelocity;
        }

        public Bone[] limbs;
        public Vector3 rootBonePosition;
        public Vector3 rootBoneVelocity;
    }

    /// <summary>
    /// Chooses how Interpolate moves the root position; root velocity and limb rotations are
    /// blended the same way whatever this is set to.
    /// </summary>
    public ReplayFunctions.InterpolateMode interpolateMode = ReplayFunctions.InterpolateMode.Parabolic;

    /// <summary>
    /// Linear velocity of each limb, replaced on every RecordFrame so it holds the last recorded
    /// sample; Write saves it and FinishedPlayback reapplies it.
    /// </summary>
    Vector3[] ragdollFinalVelocities;

    Rigidbody target;
    Rigidbody[] targetLimbs;

    private const ushort SAVE_FILE_VERSION = 1;

    public RagdollRecordingStream() {
    }

    public RagdollRecordingStream( int framesToAllocate ) {
        // Only presizes the list's capacity; the list itself starts empty.
        this.frames = new List<Frame>( framesToAllocate );
    }

    public void SetTargets( Rigidbody target, Rigidbody[] targetLimbs ) {
        this.target = target;
        this.targetLimbs = targetLimbs;
    }

    public override void RecordFrame() {
        base.RecordFrame();

        RagdollFrame f = new RagdollFrame();

        // One Bone per target limb, so every recorded frame has targetLimbs.Length entries;
        // Interpolate and Write rely on that count staying the same.
        f.limbs = new RagdollFrame.Bone[targetLimbs.Length];

        for (int i = 0; i < targetLimbs.Length; ++i) {
            f.limbs[i].rotation = targetLimbs[i].rotation;
            f.limbs[i].angularVelocity = targetLimbs[i].angularVelocity;
        }

        f.rootBonePosition = target.position;
        f.rootBoneVelocity = target.velocity;

        this.frames.Add( f );

        // Overwritten on each call rather than kept per frame, so once recording stops it holds
        // the limb velocities of the final frame only.
        ragdollFinalVelocities = Array.ConvertAll( targetLimbs, ( Rigidbody limb ) => { return limb.velocity; } );
    }

    public override void Interpolate( Frame fr1_, Frame fr2_, float interpolation, float frametime ) {
        // as yields null for frames of any other type, so both frames must be RagdollFrame
        // instances.
        var fr1 = fr1_ as RagdollFrame;
        var fr2 = fr2_ as RagdollFrame;

        if( interpolateMode == ReplayFunctions.InterpolateMode.Parabolic )
            target.transform.position = ReplayFunctions.ParabolicInterpolate( fr1.rootBonePosition, fr1.rootBoneVelocity, fr2.rootBonePosition, fr2.rootBoneVelocity, interpolation, frametime );
        else if( interpolateMode == ReplayFunctions.InterpolateMode.Spline )
            target.transform.position = ReplayFunctions.Interpolate( fr1.rootBonePosition, fr1.rootBoneVelocity, fr2.rootBonePosition, fr2.rootBoneVelocity, interpolation, frametime );
        else if( interpolateMode == ReplayFunctions.InterpolateMode.Lerp )
            target.transform.position = Vector3.Lerp( fr1.rootBonePosition, fr2.rootBonePosition, interpolation );

        target.velocity = Vector3.Lerp( fr1.rootBoneVelocity, fr2.rootBoneVelocity, interpolation );

        for( int i = 0; i < targetLimbs.Length; ++i ) {
            RagdollFrame.Bone bn1 = fr1.limbs[i];
            RagdollFrame.Bone bn2 = fr2.limbs[i];

            Rigidbody targetLimb = targetLimbs[i];

            // Each limb's rotation is blended between the two frames; zeroing angular velocity and
            // setting the kinematic flag stop the physics engine from turning the limb away from
            // that pose until ReturnPhysics clears the flag.
            targetLimb.transform.rotation = ReplayFunctions.Interpolate( bn1.rotation, bn1.angularVelocity, bn2.rotation, bn2.angularVelocity, interpolation, frametime );
            targetLimb.angularVelocity = Vector3.zero;
            targetLimb.isKinematic = true;
        }
    }

    public override void FinishedPlayback() {
        base.FinishedPlayback();

        // bReturnPhysics comes from the base class; when it is false the limbs stay kinematic
        // after playback.
        if( bReturnPhysics ) {
            ReturnPhysics();

            for( int i = 0; i < targetLimbs.Length; ++i ) {
                // Set after ReturnPhysics has made the limbs non-kinematic, so each limb carries
                // on with the linear velocity it had at the last recorded frame; the array needs
                // at least targetLimbs.Length entries.
                targetLimbs[i].velocity = ragdollFinalVelocities[i];
            }
        }
    }

    public override void ReturnPhysics() {
        for( int i = 0; i < targetLimbs.Length; ++i ) {
            targetLimbs[i].isKinematic = false;
        }

        // Collects colliders on target and its descendants; GetComponentsInChildren without
        // arguments skips inactive GameObjects.
        Collider[] colliders = target.GetComponentsInChildren<Collider>();
        for( int i = 0; i < colliders.Length; ++i) {
            colliders[i].enabled = true;
        }
    }

    public override void Read( BinaryReader bin ) {
        // Leading version number; for an unknown version nothing more is read and frames is left
        // as it was.
        ushort fileId = bin.ReadUInt16();

        if( fileId == SAVE_FILE_VERSION ) {
            ReadV1( bin );
        }
    }

    void ReadV1( BinaryReader bin ) {
        int sampleCount;
        float[] timestamps;
        
        // Timestamps come first and are read by the base class; a zero count ends the record,
        // matching the early return in Write.
        ReadTimeStamps( bin, out sampleCount, out timestamps );
        if ( sampleCount == 0 )
            return;

        
        // Shared bounds used to unpack every limb's angular velocity and also the final limb
        // velocities.
        Vector3 minAngVel = ReplayFunctions.ReadVector3( bin );
        Vector3 maxAngVel = ReplayFunctions.ReadVector3( bin );
        int numLimbs = bin.ReadUInt16();

        var rootIDBPos = ReplayFunctions.DecodePositions( bin, timestamps );
        var rootIDBVel = ReplayFunctions.DecodeVelocities( bin, sampleCount );

        frames = new List<Frame>( sampleCount );
        for( int timestampIndex = 0; timestampIndex < sampleCount; ++timestampIndex ) {
            RagdollFrame f = new RagdollFrame();
            
            // Each frame gets the stored limb count, which may differ from the current
            // targetLimbs; Interpolate indexes these arrays by targetLimbs.Length.
            f.limbs = new RagdollFrame.Bone[numLimbs];

            for( int limbIndex = 0; limbIndex < numLimbs; ++limbIndex ) {
                // Each limb takes 9 bytes, and the limbs of one frame are stored together, in the
                // order Write emits them.
                ReplayFunctions.DecodeRotAndAngVel(
                    bin,
                    out f.limbs[limbIndex].rotation,
                    out f.limbs[limbIndex].angularVelocity,
                    minAngVel,
                    maxAngVel
                );
            } //foreach limb
            
            f.rootBonePosition = rootIDBPos[timestampIndex];
            f.rootBoneVelocity = rootIDBVel[timestampIndex];

            frames.Add( f );
        }

        ragdollFinalVelocities = new Vector3[numLimbs];
        for( int limbIndex = 0; limbIndex < numLimbs; ++limbIndex ) {
            // Unpacked with the angular velocity bounds, which Write widened to include these
            // values.
            ragdollFinalVelocities[limbIndex] = ReplayFunctions.ReadVector3( bin, minAngVel, maxAngVel );
        } //foreach final limb velocity
    }

    public override void Write( BinaryWriter bin ) {
        bin.Write( SAVE_FILE_VERSION );
        
        int sampleCount;
        float[] timeStamps;

        // Writes the timestamps and returns their count and values; EncodePositions below needs
        // the same timestamps that ReadV1 will decode.
        base.WriteTimeStamps( bin, out sampleCount, out timeStamps );
        if ( sampleCount == 0 )
            return;
        
        // Starting both bounds at zero keeps zero inside the range; for example, angular
        // velocities from 2 to 5 on an axis give bounds 0 and 5.
        Vector3 minAngVel = Vector3.zero;
        Vector3 maxAngVel = Vector3.zero;
        {
            for ( int frameIndex = 0; frameIndex < frames.Count; ++frameIndex ) //aggregate min/max angular velocities
            {
                var frame = frames[frameIndex] as RagdollFrame;
                for ( int limbIndex = 0; limbIndex < frame.limbs.Length; ++limbIndex ) {
                    ReplayFunctions.MinMax( ref minAngVel, ref maxAngVel, frame.limbs[limbIndex].angularVelocity );
                }
            }
            // The final limb velocities are folded in so that they also remap into 0..1 and are
            // not clamped when written.
            for ( int limbIndex = 0; limbIndex < ragdollFinalVelocities.Length; ++limbIndex ) {
                ReplayFunctions.MinMax( ref minAngVel, ref maxAngVel, ragdollFinalVelocities[limbIndex] );
            }
        }
        ReplayFunctions.WriteVector3( minAngVel, bin );
        ReplayFunctions.WriteVector3( maxAngVel, bin );
        // Limb count taken from the current targets; each frame's limbs array must be this long or
        // ReadV1 falls out of step.
        bin.Write( (ushort)targetLimbs.Length );
        
        // Root positions and velocities are packed as whole arrays, ahead of the per-frame limb
        // data.
        Vector3[] rootBonePositions = frames.ConvertAll(
            fr => (fr as RagdollFrame).rootBonePosition
        ).ToArray();
        ReplayFunctions.EncodePositions( bin, timeStamps, rootBonePositions );
        
        Vector3[] rootBoneVelocities = frames.ConvertAll(
            fr => (fr as RagdollFrame).rootBoneVelocity
        ).ToArray();
        ReplayFunctions.EncodeVelocities( bin, rootBoneVelocities );
        
        for( int frameIndex = 0; frameIndex < frames.Count; ++frameIndex ) {
            RagdollFrame fr = frames[frameIndex] as RagdollFrame;

            for ( int limbIndex = 0; limbIndex < fr.limbs.Length; ++limbIndex ) {
                ReplayFunctions.EncodeRotAndAngVel( bin, fr.limbs[limbIndex].rotation, fr.limbs[limbIndex].angularVelocity, minAngVel, maxAngVel );
            }
        }
        
        for ( int limbIndex = 0; limbIndex < ragdollFinalVelocities.Length; ++limbIndex ) {
            ReplayFunctions.WriteVector3( ragdollFinalVelocities[limbIndex], minAngVel, maxAngVel, bin );
        }
    }
}
