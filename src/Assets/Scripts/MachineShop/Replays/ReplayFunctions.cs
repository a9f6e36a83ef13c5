/*
 * Static helpers that turn replay data into compact binary and back, and blend between recorded
 * samples. Values are quantised in several ways: floats go into 16-bit fixed point and vectors are
 * normalised against a min/max range. Quaternions are reduced to x, y and z with a non-negative w.
 * Whole arrays of positions, velocities and timestamps are stored as 16-bit offsets from a
 * baseline plus a small float header. Each Write or Encode method has a Read or Decode partner,
 * which must be called with the same flags, bounds and sample counts and in the same order, since
 * nothing in the stream marks where a value begins.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;

public class ReplayFunctions {
    /// <summary>
    /// Selects how a root position is blended between two frames.
    /// </summary>
    public enum InterpolateMode {
        Lerp,
        Parabolic,
        Spline,
    }

    public static Vector3 ParabolicInterpolate( Vector3 position0, Vector3 velocity0, Vector3 position1, Vector3 velocity1, float t, float frametime ) {
        // Returns the straight linear blend of the two positions at t.
        return Vector3.Lerp( position0, position1, t );
    }

    public static Vector3 Interpolate( Vector3 position0, Vector3 velocity0, Vector3 position1, Vector3 velocity1, float t, float frametime ) {
        return Vector3.Lerp( position0, position1, t );
    }

    /// <summary>
    /// Quaternion.Lerp blends component-wise and normalises the result, so the output is a unit
    /// quaternion on the chord between the rotations, not a constant-speed arc.
    /// </summary>
    public static Quaternion Interpolate( Quaternion rotation0, Vector3 velocity0, Quaternion rotation1, Vector3 velocity1, float t, float frametime ) {
        return Quaternion.Lerp( rotation0, rotation1, t );
    }

    /// <summary>
    /// Plain mode writes three 4-byte floats (12 bytes). Crushed mode writes three 16-bit unsigned
    /// fixed-point values (6 bytes) that only hold 0..1, so callers remap first.
    /// </summary>
    public static void WriteVector3( Vector3 v, BinaryWriter bin, bool crushed = false ) {
        if ( !crushed ) {
            bin.Write( v.x );
            bin.Write( v.y );
            bin.Write( v.z );
        } else {
            WriteUnsignedFixedPoint( v.x, bin );
            WriteUnsignedFixedPoint( v.y, bin );
            WriteUnsignedFixedPoint( v.z, bin );
        }
    }

    /// <summary>
    /// Must be read with the same crushed flag that was used when writing.
    /// </summary>
    public static Vector3 ReadVector3( BinaryReader bin, bool crushed = false ) {
        Vector3 v;
        if ( !crushed ) {
            v.x = bin.ReadSingle();
            v.y = bin.ReadSingle();
            v.z = bin.ReadSingle();
        } else {
            v.x = ReadUnsignedFixedPoint( bin );
            v.y = ReadUnsignedFixedPoint( bin );
            v.z = ReadUnsignedFixedPoint( bin );
        }
        return v;
    }

    public static void WriteVector3( Vector3 v, Vector3 min, Vector3 max, BinaryWriter bin ) {
        for ( int i = 0; i < 3; ++i ) {
            // Normalises each axis into 0..1; for example, v = 3 with min 2 and max 6 gives 0.25,
            // stored as 16384. Values outside min..max are clamped by the fixed-point writer.
            v[i] = ( v[i] - min[i] ) / ( max[i] - min[i] );
        }
        WriteVector3( v, bin, true );
    }

    public static Vector3 ReadVector3( BinaryReader bin, Vector3 min, Vector3 max ) {
        Vector3 result = ReadVector3( bin, true );
        for ( int i = 0; i < 3; ++i ) {
            // Inverse of the normalisation: 16384 reads back as 0.25, giving 0.25 * 4 + 2 = 3.
            result[i] = result[i] * ( max[i] - min[i] ) + min[i];
        }
        return result;
    }

    public static void WriteFixedPoint( float v, BinaryWriter bin ) {
        // Scales so that -1..1 spans the signed 16-bit range; for example, 0.5 becomes 16384.
        v *= 1 << 15;
        short s = (short)Mathf.Clamp( v, short.MinValue, short.MaxValue ); // 1.0 is the top of the range, not -1
        bin.Write( s );
    }

    public static float ReadFixedPoint( BinaryReader bin ) {
        float f = bin.ReadInt16();
        // Divides by 32768, so stored values map back to the range from -1 up to just under 1.
        f *= 1.0f / ( 1 << 15 );
        return f;
    }

    public static void WriteUnsignedFixedPoint( float v, BinaryWriter bin ) {
        // Scales 0..1 by 65536; for example, 0.25 becomes 16384.
        v *= 1 << 16;
        ushort u = (ushort)Mathf.Clamp( v, 0, ushort.MaxValue ); // 1.0 is the top of the range, not 0
        bin.Write( u );
    }

    public static float ReadUnsignedFixedPoint( BinaryReader bin ) {
        float u = bin.ReadUInt16();
        // The largest stored value, 65535, reads back as 65535/65536, just below 1.
        u *= 1.0f / ( 1 << 16 );
        return u;
    }

    public static Vector3 QuaternionToFixed( Quaternion q ) {
        float qx = q.x;
        float qy = q.y;
        float qz = q.z;
        float qw = q.w;
        // q and -q describe the same rotation, so the flip makes w non-negative and lets
        // FixedToQuaternion rebuild w from x, y and z alone.
        if ( qw < 0 ) {
            qw = -qw;
            qx = -qx;
            qy = -qy;
            qz = -qz;
        }
        return new Vector3( qx, qy, qz );
    }

    public static Quaternion FixedToQuaternion( Vector3 v ) {
        float qw;
        // Assumes a unit quaternion, where w*w = 1 - x*x - y*y - z*z. A slightly negative result
        // from quantisation error becomes w = 0 instead of the square root of a negative number.
        float wsq = 1f - v.x * v.x - v.y * v.y - v.z * v.z;
        if ( wsq < 0f ) {
            qw = 0;
        } else {
            qw = Mathf.Sqrt( wsq );
        }
        return new Quaternion( v.x, v.y, v.z, qw );
    }

    /// <summary>
    /// Bytes per quaternion: 6 with compress and fixed point, 12 with compress alone, 8 with fixed
    /// point alone, and 16 with neither.
    /// </summary>
    public static void WriteQuaternion( Quaternion q, BinaryWriter bin, bool bFixedPoint = true, bool compress = true ) {

        if ( compress ) {
            Vector3 v3 = QuaternionToFixed( q );
            if ( bFixedPoint ) {
                WriteVector3( v3, -Vector3.one, Vector3.one, bin ); //x, y and z run -1..1: remapped into the unsigned fixed point's 0..1
            } else {
                WriteVector3( v3, bin );
            }
        } else if ( bFixedPoint ) {
            WriteFixedPoint( q.x, bin );
            WriteFixedPoint( q.y, bin );
            WriteFixedPoint( q.z, bin );
            WriteFixedPoint( q.w, bin );
        } else {
            bin.Write( q.x );
            bin.Write( q.y );
            bin.Write( q.z );
            bin.Write( q.w );
        }
    }

    public static Quaternion ReadQuaternion( BinaryReader bin, bool bFixedPoint = true, bool compress = true ) {
        Quaternion q;

        if ( compress ) {
            // The flags must equal those passed to WriteQuaternion, because each combination reads
            // a different number of bytes.
            Vector3 v3 = bFixedPoint ? ReadVector3( bin, -Vector3.one, Vector3.one ) : ReadVector3( bin );
            q = FixedToQuaternion( v3 );
        } else if( bFixedPoint ) {
            float x = ReadFixedPoint( bin );
            float y = ReadFixedPoint( bin );
            float z = ReadFixedPoint( bin );
            float w = ReadFixedPoint( bin );
            q = new Quaternion( x, y, z, w );
        } else {
            float x = bin.ReadSingle();
            float y = bin.ReadSingle();
            float z = bin.ReadSingle();
            float w = bin.ReadSingle();
            q = new Quaternion( x, y, z, w );
        }

        return q;
    }

    public static void WriteBoolList( System.Collections.Generic.List<bool> items, BinaryWriter bin ) {
        // The count is stored in 16 bits, as in every list writer here.
        bin.Write( (ushort)items.Count );
        foreach( bool b in items ) {
            bin.Write( b );
        }
    }

    public static void ReadBoolList( System.Collections.Generic.List<bool> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        // The list is appended to, not cleared; List throws if Capacity is set below its current
        // Count, so pass an empty or short list.
        items.Capacity = count;
        for( int ind = 0; ind < count; ++ind ) {
            items.Add( bin.ReadBoolean() );
        }
    }

    public static void WriteInt8List( System.Collections.Generic.List<int> items, BinaryWriter bin ) {
        bin.Write( (ushort)items.Count );
        foreach( int i in items ) {
            // Convert.ToSByte throws OverflowException unless the value, after the cast to short,
            // lies in -128..127.
            bin.Write( Convert.ToSByte( (short)i ) );
        }
    }

    public static void ReadInt8List( System.Collections.Generic.List<int> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        items.Capacity = count;
        for ( int ind = 0; ind < count; ++ind ) {
            items.Add( bin.ReadSByte() );
        }
    }

    public static void WriteUInt8List( System.Collections.Generic.List<int> items, BinaryWriter bin ) {
        bin.Write( (ushort)items.Count );
        foreach( int i in items ) {
            // Convert.ToByte throws OverflowException unless the value, after the cast to ushort,
            // lies in 0..255.
            bin.Write( Convert.ToByte( (ushort)i ) );
        }
    }

    public static void ReadUInt8List( System.Collections.Generic.List<int> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        items.Capacity = count;
        for ( int ind = 0; ind < count; ++ind ) {
            items.Add( Convert.ToUInt16( bin.ReadByte() ) );
        }
    }

    public static void WriteInt16List( List<int> items, BinaryWriter bin ) {
        bin.Write( (ushort)items.Count );
        foreach( int i in items ) {
            bin.Write( (short)i );
        }
    }

    public static void ReadInt16List( List<int> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        items.Capacity = count;
        for( int ind = 0; ind < count; ++ind ) {
            items.Add( bin.ReadInt16() );
        }
    }

    public static void WriteUInt16List( List<int> items, BinaryWriter bin ) {
        bin.Write( (ushort)items.Count );
        foreach( int i in items ) {
            bin.Write( (ushort)i );
        }
    }

    public static void ReadUInt16List( List<int> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        items.Capacity = count;
        for( int ind = 0; ind < count; ++ind ) {
            items.Add( bin.ReadUInt16() );
        }
    }

    public static void WriteInt32List( List<int> items, BinaryWriter bin ) {
        bin.Write( (ushort)items.Count );
        foreach( int i in items ) {
            bin.Write( i );
        }
    }

    public static void ReadInt32List( List<int> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        items.Capacity = count;
        for( int ind = 0; ind < count; ++ind ) {
            items.Add( bin.ReadInt32() );
        }
    }

    public static void WriteFloatList( List<float> items, BinaryWriter bin ) {
        // Float lists share the array format: a 16-bit count, then 4-byte floats.
        WriteFloatArray( items.ToArray(), bin );
    }

    public static void ReadFloatList( List<float> items, BinaryReader bin ) {
        items.AddRange( ReadFloatArray( bin ) );
    }

    public static void WriteFloatArray( float[] items, BinaryWriter bin ) {
        int count = items.Length;
        bin.Write( (ushort)count );
        for ( int ind = 0; ind < count; ++ind ) {
            bin.Write( items[ind] );
        }
    }

    public static float[] ReadFloatArray( BinaryReader bin ) {
        int count = bin.ReadUInt16();
        float[] items = new float[count];
        for ( int ind = 0; ind < count; ++ind ) {
            items[ind] = bin.ReadSingle();
        }
        return items;
    }

    public static void WriteFixedPointList( List<float> items, BinaryWriter bin ) {
        bin.Write( (ushort)items.Count );
        foreach( float f in items ) {
            // Each entry takes 2 bytes and keeps only the -1..1 range; larger values are clamped.
            WriteFixedPoint( f, bin );
        }
    }

    public static void ReadFixedPointList( List<float> items, BinaryReader bin ) {
        int count = bin.ReadUInt16();
        items.Capacity = count;
        for( int ind = 0; ind < count; ++ind ) {
            items.Add( ReadFixedPoint( bin ) );
        }
    }
    
    public static void EncodeRotAndAngVel( BinaryWriter bin, Quaternion rot, Vector3 angVel, Vector3 minAngVel, Vector3 maxAngVel ) { //encode rotation and angular velocity in 9 bytes
    
        float[] qv = new float[] { rot.x, rot.y, rot.z };
        // Same sign flip as QuaternionToFixed, so decoding can rebuild w as a non-negative value.
        if ( rot.w < 0 ) { //normalize quaternion
            for ( int i = 0; i < 3; ++i ) {
                qv[i] = -qv[i];
            }
        }
        
        for ( int i = 0; i < 3; ++i ) { //remap angular velocity
            // Maps each axis into 0..1 using the caller's bounds; for example, 5 with bounds 0 and
            // 10 gives 0.5.
            angVel[i] = ( angVel[i] - minAngVel[i] ) / ( maxAngVel[i] - minAngVel[i] );
        }
        
        uint[] packed = new uint[3];
        // Each of the six values gets 12 bits, two per uint, so each uint uses 24 bits. Quaternion
        // parts map -1..1 onto 1..4095 around 0x800; for example, 0.5 gives 2048 + 1023.5,
        // truncated to 3071.
        packed[0] = (uint)( 0x800 + ( qv[0] * 0x7FF ) ) << ( 12 * 0 );
        packed[0] |= (uint)( 0x800 + ( qv[1] * 0x7FF ) ) << ( 12 * 1 );
        packed[1] = (uint)( 0x800 + ( qv[2] * 0x7FF ) ) << ( 12 * 0 );
        // Angular velocity in 0..1 becomes 0..4095; for example, 0.5 gives 2047.
        packed[1] |= (uint)( angVel[0] * 0xFFF ) << ( 12 * 1 );
        packed[2] = (uint)( angVel[1] * 0xFFF ) << ( 12 * 0 );
        packed[2] |= (uint)( angVel[2] * 0xFFF ) << ( 12 * 1 );
        
        byte[] b = new byte[9];
        for ( int i = 0; i < 3; ++i ) {
            for ( int j = 0; j < 3; ++j ) {
                // Takes the low 3 bytes of each uint, least significant first, giving 9 bytes in
                // total.
                b[i * 3 + j] = (byte)( ( packed[i] >> ( j * 8 ) ) & 0xFF );
            }
        }
        bin.Write( b );
    }
    
    public static void DecodeRotAndAngVel( BinaryReader bin, out Quaternion rot, out Vector3 angVel, Vector3 minAngVel, Vector3 maxAngVel ) { //decode rotation and angular velocity from 9 bytes
        
        byte[] b = bin.ReadBytes( 9 );
        uint[] packed = new uint[3];
        for ( int i = 0; i < 3; ++i ) {
            for ( int j = 0; j < 3; ++j ) {
                // Rebuilds the three 24-bit groups in the byte order EncodeRotAndAngVel wrote
                // them.
                packed[i] |= (uint)b[i * 3 + j] << ( j * 8 );
            }
        }
        
        Vector3 qv;
        // Undoes the 0x800 offset: 3071 decodes to 1023/2047, about 0.49976, so precision is
        // roughly 1/2047.
        qv.x = ( (float)( ( packed[0] >> ( 12 * 0 ) ) & 0xFFF ) - 0x800 ) / 0x7FF;
        qv.y = ( (float)( ( packed[0] >> ( 12 * 1 ) ) & 0xFFF ) - 0x800 ) / 0x7FF;
        qv.z = ( (float)( ( packed[1] >> ( 12 * 0 ) ) & 0xFFF ) - 0x800 ) / 0x7FF;
        rot = FixedToQuaternion( qv );
        
        // Uses 4095 steps over the bounds: 2047/4095 is about 0.49988, so 5 with bounds 0 and 10
        // returns about 4.9988.
        angVel.x = (float)( ( packed[1] >> ( 12 * 1 ) ) & 0xFFF ) / 0xFFF;
        angVel.y = (float)( ( packed[2] >> ( 12 * 0 ) ) & 0xFFF ) / 0xFFF;
        angVel.z = (float)( ( packed[2] >> ( 12 * 1 ) ) & 0xFFF ) / 0xFFF;
        for ( int i = 0; i < 3; ++i ) { //remap angular velocity
            angVel[i] = angVel[i] * ( maxAngVel[i] - minAngVel[i] ) + minAngVel[i];
        }
    }
    
    public static void EncodePositions( BinaryWriter bin, float[] timestamps, Vector3[] positions ) { //encode an array of positions relative to an interpolated line
        
        int count = positions.Length;
        int maxInd = count - 1;
        float duration = maxInd > 0 ? timestamps[maxInd] - timestamps[0] : 1f; //a single sample sits at t = 0
        
        Vector3 min, max;
        min = max = Vector3.zero;
        
        // Measures how far each sample strays from the straight line between the first and last
        // positions at its normalised time; min and max start at zero, so both bounds include
        // zero.
        for( int i = 0; i < count; ++i ) {
            float t = ( timestamps[i] - timestamps[0] ) / duration;
            Vector3 lerp = Vector3.Lerp( positions[0], positions[maxInd], t );
            
            Vector3 delta = positions[i] - lerp;
            
            ReplayFunctions.MinMax( ref min, ref max, delta );
        }
        
        // Moving both ends of the line by min makes every residual non-negative, so it fits a
        // ushort. Example on one axis: positions 0, 1, 4 at times 0, 1, 2 give line values 0, 2, 4
        // and residuals 0, -1, 0, so the line runs from -1 to 3 with range 1.
        Vector3 baseline0 = positions[0] + min;
        Vector3 baseline1 = positions[maxInd] + min;
        Vector3 range = max - min;
        // Maps each axis's residual range onto 0..65535.
        Vector3 scale = new Vector3( 65535f / range.x, 65535f / range.y, 65535f / range.z );
        
        // Header of three raw Vector3s (36 bytes), followed by 6 bytes per sample.
        WriteVector3( baseline0, bin );
        WriteVector3( baseline1, bin );
        WriteVector3( range, bin );
        
        for ( int i = 0; i < count; ++i ) {
            float t = ( timestamps[i] - timestamps[0] ) / duration;
            Vector3 lerp = Vector3.Lerp( baseline0, baseline1, t );
            // In the example, residuals against the shifted line are 1, 0, 1, stored as 65535, 0,
            // 65535; the cast truncates toward zero.
            Vector3 remapped = Vector3.Scale( positions[i] - lerp, scale );
            
            for( int j = 0; j < 3; ++j ) {
                bin.Write( (ushort)remapped[j] );
            }
        }
    }
    
    public static Vector3[] DecodePositions( BinaryReader bin, float[] timestamps ) { //decode an array of encoded positions
        
        // The sample count comes from timestamps, so the caller must pass as many stamps as the
        // encoder had positions.
        int count = timestamps.Length;
        int maxInd = count - 1;
        float duration = maxInd > 0 ? timestamps[maxInd] - timestamps[0] : 1f; //a single sample sits at t = 0
        
        Vector3 baseline0 = ReadVector3( bin );
        Vector3 baseline1 = ReadVector3( bin );
        Vector3 range = ReadVector3( bin );
        Vector3 rescale = range / 65535f;
        
        Vector3[] decoded = new Vector3[count];
        
        for ( int i = 0; i < count; ++i ) {
            float t = ( timestamps[i] - timestamps[0] ) / duration;
            Vector3 lerp = Vector3.Lerp( baseline0, baseline1, t );
            
            Vector3 packed = Vector3.zero;
            for( int j = 0; j < 3; ++j ) {
                packed[j] = (float)bin.ReadUInt16();
            }
            
            // Line value plus the stored offset: in the example, the first sample gives -1 + 65535
            // * (1/65535) = 0.
            decoded[i] = lerp + Vector3.Scale( packed, rescale );
        }
        
        return decoded;
    }
    
    public static void EncodeRotations( BinaryWriter bin, float[] timestamps, Quaternion[] rotations ) {
        
        Vector3[] packed = new Vector3[rotations.Length];
        for ( int i = 0; i < rotations.Length; ++i ) {
            // Rotations reuse the position encoder on x, y and z after the sign flip; w is rebuilt
            // on decode.
            packed[i] = QuaternionToFixed( rotations[i] );
        }
        
        EncodePositions( bin, timestamps, packed );
    }
    
    public static Quaternion[] DecodeRotations( BinaryReader bin, float[] timestamps ) {
        
        Vector3[] unpacked = DecodePositions( bin, timestamps );
        Quaternion[] decoded = new Quaternion[unpacked.Length];
        for ( int i = 0; i < decoded.Length; ++i ) {
            decoded[i] = FixedToQuaternion( unpacked[i] );
        }
        
        return decoded;
    }
    
    public static void EncodeVelocities( BinaryWriter bin, Vector3[] velocities ) {
        
        // Bounds start at the extreme floats so the first velocity sets both; float.MinValue is
        // the most negative float.
        Vector3 min = Vector3.one * float.MaxValue;
        Vector3 max = Vector3.one * float.MinValue;
        foreach( Vector3 v in velocities ) {
            ReplayFunctions.MinMax( ref min, ref max, v );
        }
        
        // Header holds min and max as raw floats (24 bytes), followed by 6 bytes per velocity.
        WriteVector3( min, bin );
        WriteVector3( max, bin );
        
        Vector3 range = max - min;
        Vector3 scale = new Vector3( 65535f / range.x, 65535f / range.y, 65535f / range.z );
        
        foreach( Vector3 v in velocities ) {
            // The offset from min is scaled into 0..65535; for example, on an axis from -2 to 2, a
            // velocity of 0 gives 2 * 16383.75 = 32767.5, stored as 32767.
            Vector3 result = Vector3.Scale( v - min, scale );
            bin.Write( (ushort)result.x );
            bin.Write( (ushort)result.y );
            bin.Write( (ushort)result.z );
        }
    }
    
    /// <summary>
    /// The count is not in the stream, so the caller supplies the number of velocities that were
    /// encoded.
    /// </summary>
    public static Vector3[] DecodeVelocities( BinaryReader bin, int count ) {
        
        Vector3 min = ReadVector3( bin );
        Vector3 max = ReadVector3( bin );
        
        Vector3 range = max - min;
        Vector3 rescale = new Vector3( range.x / 65535f, range.y / 65535f, range.z / 65535f );
        
        Vector3[] velocities = new Vector3[count];
        
        for ( int i = 0; i < count; ++i ) {
            // Reverses the scaling: 32767 * 4/65535 - 2 is about -0.00003.
            velocities[i].x = bin.ReadUInt16() * rescale.x + min.x;
            velocities[i].y = bin.ReadUInt16() * rescale.y + min.y;
            velocities[i].z = bin.ReadUInt16() * rescale.z + min.z;
        }
        
        return velocities;
    }
    
    public static void EncodeTimestamps( BinaryWriter bin, float[] timestamps ) { //encode an array of timestamps relative to an equalized timestamp line
        
        // A single stamp is stored as one raw float with no header.
        if ( timestamps.Length == 1 ) { //handle degenerate case
            bin.Write( timestamps[0] );
            return;
        }
        
        int count = timestamps.Length;
        int maxInd = count - 1;
        float baseline0 = timestamps[0];
        float duration = timestamps[maxInd] - baseline0;
        
        float minDelta = 0;
        float maxDelta = 0;
        
        for ( int i = 0; i < count; ++i ) {
            // Deviation of each stamp from an evenly spaced line between the first and last
            // stamps; both end stamps deviate by zero.
            float ideal = baseline0 + ( duration * ( (float)i / (float)maxInd ) );
            float delta = timestamps[i] - ideal;
            
            minDelta = Mathf.Min( minDelta, delta );
            maxDelta = Mathf.Max( maxDelta, delta );
        }
        
        // Shifting the line by the most negative deviation makes every stored offset non-negative.
        // Example: stamps 0, 0.4, 1 have ideals 0, 0.5, 1 and deviations 0, -0.1, 0, so the line
        // starts at -0.1 with range 0.1.
        float baseline1 = baseline0 + minDelta;
        float range = maxDelta - minDelta;
        float scale = 65535f / range;
        
        //write the header
        bin.Write( baseline1 );
        bin.Write( duration );
        bin.Write( range );
        
        // In the example, the offsets are 0.1, 0, 0.1, scaled by 655350 to 65535, 0, 65535 up to
        // float rounding; the header takes 12 bytes, and each stamp takes 2.
        for ( int i = 0; i < count; ++i ) {
            float ideal = baseline1 + ( duration * ( (float)i / (float)maxInd ) ); //calculate the equalized timestamp
            float delta = ( timestamps[i] - ideal ) * scale; //calculate the unsigned int delta and scale it to within 65535
            bin.Write( (ushort)delta ); //write it!
        }
    }
    
    public static float[] DecodeTimestamps( BinaryReader bin, int count ) {
        
        // count must equal the encoder's array length: 1 reads a bare float, and any other count
        // reads the three-float header.
        if ( count == 1 ) { //handle degenerate case
            float[] t = new float[1];
            t[0] = bin.ReadSingle();
            return t;
        }
        
        int maxInd = count - 1;
        float baseline0 = bin.ReadSingle();
        float duration = bin.ReadSingle();
        float range = bin.ReadSingle();
        float scale = range / 65535f;
        
        float[] decoded = new float[count];
        for ( int i = 0; i < count; ++i ) {
            float ideal = baseline0 + ( duration * ( (float)i / (float)maxInd ) );
            // In the example, the first stamp decodes as -0.1 + 0 + (0.1/65535) * 65535 = 0.
            decoded[i] = ideal + ( scale * (float)bin.ReadUInt16() );
        }
        
        return decoded;
    }
    
    public static void MinMax( ref Vector3 min, ref Vector3 max, Vector3 v ) {
        // Works per component, so min and max can combine axes taken from different vectors.
        min = Vector3.Min( min, v );
        max = Vector3.Max( max, v );
    }

    public static void Write2Nibbles( uint value1, uint value2, BinaryWriter bin ) {
        // value1 fills the low 4 bits and value2 the high 4 bits; for example, 3 and 10 give 0xA3.
        bin.Write( (byte)( ( (byte)value2 << 4 ) | (byte)value1 ) );
    }
    
    public static void Read2Nibbles( BinaryReader bin, out uint value1, out uint value2 ) {
        byte b = bin.ReadByte();
        value1 = (byte)( b & 0x0F );
        value2 = (byte)( ( b & 0xF0 ) >> 4 );
    }
    
    public static void WriteNibbleArray( uint[] nibbles, BinaryWriter bin ) { //assumes a max value of 15 (4 bits per nibble)
        // The count is written as a 4-byte int, then one byte per pair; an odd count pads the last
        // byte's high nibble with 0, so 3 nibbles take 2 bytes.
        bin.Write( nibbles.Length );
        for ( int i = 0; i < nibbles.Length; i += 2 ) {
            uint n1 = nibbles[i];
            uint n2 = i + 1 < nibbles.Length ? nibbles[i + 1] : 0;
            Write2Nibbles( n1, n2, bin );
        }
    }
    
    public static uint[] ReadNibbleArray( BinaryReader bin ) {
        int count = bin.ReadInt32();
        uint[] nibbles = new uint[count];
        // Reads ceil(count/2) bytes, matching WriteNibbleArray.
        for ( int i = 0; i < count; i += 2 ) {
            uint n1, n2;
            Read2Nibbles( bin, out n1, out n2 );
            nibbles[i] = n1;
            if ( i + 1 < count ) {
                nibbles[i + 1] = n2;
            }
        }
        return nibbles;
    }
    
    public static uint[] ReadNibbleArray_legacy( BinaryReader bin ) {
        int count = bin.ReadInt32();
        uint[] nibbles = new uint[count];
        // Stops before count - 1, so it reads floor(count/2) bytes: for 3 nibbles it reads 1 byte
        // and leaves the last nibble at 0, while for even counts it reads the same bytes as
        // ReadNibbleArray.
        for ( int i = 0; i < count - 1; i += 2 ) {
            uint n1, n2;
            Read2Nibbles( bin, out n1, out n2 );
            nibbles[i] = n1;
            if ( i + 1 < count ) {
                nibbles[i + 1] = n2;
            }
        }
        return nibbles;
    }
}
