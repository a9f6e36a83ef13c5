using System;
using System.IO;
using System.Collections.Generic;

// Records one value of a target (a steering input, say) through delegates: how to read the value,
// how to apply two frames' values at a point between them, and how to write and read the frames.
public class GenericRecordingStream<TData, TTarget> : BaseRecordingStream {

    public class GenericRecordingFrame : Frame {
        public TData data;
    }

    public TTarget target;

    Action<TData, TData, float, float> lerpDelegate;
    Func<TData> getDataDelegate;
    Action<BinaryReader> readDelegate;
    Action<BinaryWriter> writeDelegate;

    public GenericRecordingStream( int framesToAllocate, Action<TData, TData, float, float> lerpDelegate, Func<TData> getDataDelegate, Action<BinaryReader> readDelegate, Action<BinaryWriter> writeDelegate ) {
        this.frames = new List<Frame>( framesToAllocate );
        this.lerpDelegate = lerpDelegate;
        this.getDataDelegate = getDataDelegate;
        this.readDelegate = readDelegate;
        this.writeDelegate = writeDelegate;
    }

    public void SetTargets( TTarget target ) {
        this.target = target;
    }

    public override void RecordFrame() {
        base.RecordFrame();

        GenericRecordingFrame f = new GenericRecordingFrame();
        f.data = getDataDelegate();
        this.frames.Add( f );
    }

    public override void Interpolate( Frame fr1, Frame fr2, float interpolation, float frametime ) {
        lerpDelegate( ( fr1 as GenericRecordingFrame ).data, ( fr2 as GenericRecordingFrame ).data, interpolation, frametime );
    }

    public override void Read( BinaryReader bin ) {
        readDelegate( bin );
    }

    public override void Write( BinaryWriter bin ) {
        writeDelegate( bin );
    }
}
