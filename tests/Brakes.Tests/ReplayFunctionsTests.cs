/*
 * Writes values through the ReplayFunctions encoders into a memory stream, reads them back with
 * the matching decoders in the same order, and checks that each one comes back within a tolerance.
 * The tolerances follow each codec's precision. The timestamp, position and rotation decoders take
 * the decoded times as input, so times are always decoded first. Several tests also check that the
 * reads reach exactly the end of the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Brakes.Tests
{
	// The replay codecs of ReplayFunctions: what is written comes back within each codec's precision.
	public class ReplayFunctionsTests
	{
		/// <summary>
		/// Flushes so that buffered bytes reach the stream, then rewinds to 0 for reading. The
		/// writer is left open, because disposing it would also close the stream.
		/// </summary>
		static BinaryReader RoundTrip(Action<BinaryWriter> write)
		{
			var stream = new MemoryStream();
			var bout = new BinaryWriter(stream);
			write(bout);
			bout.Flush();
			stream.Position = 0;
			return new BinaryReader(stream);
		}

		static void Near(Vector3 expected, Vector3 actual, float tolerance)
		{
			for (int i = 0; i < 3; i++)
				Assert.InRange(actual[i], expected[i] - tolerance, expected[i] + tolerance);
		}

		/// <summary>
		/// q and -q are the same rotation, so when the dot product is negative the actual
		/// quaternion is negated before the components are compared. For example, an expected w of
		/// 0.8 matches an actual w of -0.8.
		/// </summary>
		static void Near(Quaternion expected, Quaternion actual, float tolerance)
		{
			float sign = Quaternion.Dot(expected, actual) < 0f ? -1f : 1f;
			float[] e = { expected.x, expected.y, expected.z, expected.w }, a = { actual.x, actual.y, actual.z, actual.w };
			for (int i = 0; i < 4; i++)
				Assert.InRange(sign * a[i], e[i] - tolerance, e[i] + tolerance);
		}

		[Fact]
		public void RecordedTimestampsPositionsAndVelocitiesComeBack()
		{
			// The gaps between the times are uneven, from 0.05 to 0.4 seconds.
			var times = new[] { 10f, 10.1f, 10.25f, 10.3f, 10.6f, 11f };
			var positions = new[]
			{
				new Vector3(0, 5, 0), new Vector3(1.5f, 6.2f, -0.3f), new Vector3(3, 6.8f, -0.5f),
				new Vector3(3.6f, 6.1f, -0.2f), new Vector3(7, 3, 1), new Vector3(12, 0.5f, 2),
			};
			var velocities = new[] { new Vector3(15, 12, 3), new Vector3(14, 4, 3), new Vector3(13, -6, 3), new Vector3(12, -20, 3), new Vector3(11, -9, 3), new Vector3(9, -1, 3) };

			var bin = RoundTrip(b =>
			{
				ReplayFunctions.EncodeTimestamps(b, times);
				ReplayFunctions.EncodePositions(b, times, positions);
				ReplayFunctions.EncodeVelocities(b, velocities);
			});
			// The stream is read in sequence, so the decode order must match the encode order. The
			// positions are decoded against the decoded times, not the originals.
			var decodedTimes = ReplayFunctions.DecodeTimestamps(bin, times.Length);
			var decodedPositions = ReplayFunctions.DecodePositions(bin, decodedTimes);
			var decodedVelocities = ReplayFunctions.DecodeVelocities(bin, velocities.Length);

			// Every byte written has been read, with nothing left over.
			Assert.Equal(bin.BaseStream.Length, bin.BaseStream.Position);
			for (int i = 0; i < times.Length; i++)
			{
				Assert.Equal(times[i], decodedTimes[i], 3);
				Near(positions[i], decodedPositions[i], 2e-3f);
				Near(velocities[i], decodedVelocities[i], 2e-3f);
			}
		}

		[Fact]
		public void FixedPointValuesVectorsAndQuaternionsComeBack()
		{
			var signed = new[] { -1f, -0.5f, 0f, 0.3f, 0.99f, 1f };
			var unsigned = new[] { 0f, 0.25f, 0.999f, 1f };
			var min = new Vector3(-10, 0, 5);
			var max = new Vector3(10, 2, 6);
			var inRange = new Vector3(3.3f, 1.5f, 5.2f);
			var turned = new Quaternion(-0.2f, -0.4f, -0.1f, -0.8888194f); // w < 0: stored as its negation
			var rotation = Quaternion.Euler(30, -70, 15);

			var bin = RoundTrip(b =>
			{
				foreach (var v in signed)
					ReplayFunctions.WriteFixedPoint(v, b);
				foreach (var v in unsigned)
					ReplayFunctions.WriteUnsignedFixedPoint(v, b);
				ReplayFunctions.WriteVector3(inRange, min, max, b);
				ReplayFunctions.WriteQuaternion(turned, b);
				ReplayFunctions.WriteQuaternion(rotation, b, true, false);
				ReplayFunctions.WriteQuaternion(rotation, b, false, false);
				ReplayFunctions.WriteQuaternion(rotation, b, false, true);
				ReplayFunctions.WriteQuaternion(rotation, b);
			});

			// 1/32768 is one step of a signed 16-bit value across -1 to 1.
			foreach (var v in signed)
				Assert.InRange(ReplayFunctions.ReadFixedPoint(bin), v - 1f / 32768, v + 1f / 32768);
			// 1/65536 is one step of an unsigned 16-bit value across 0 to 1.
			foreach (var v in unsigned)
				Assert.InRange(ReplayFunctions.ReadUnsignedFixedPoint(bin), v - 1f / 65536, v + 1f / 65536);
			Near(inRange, ReplayFunctions.ReadVector3(bin, min, max), 1e-3f);
			Near(turned, ReplayFunctions.ReadQuaternion(bin), 1e-4f);
			// Each read passes the same two flags as its write. The tolerances show each flag
			// pair's precision: 1/32768 for true,false, an exact match for false,false, and 1e-6
			// for false,true.
			Near(rotation, ReplayFunctions.ReadQuaternion(bin, true, false), 1f / 32768);
			Assert.Equal(rotation, ReplayFunctions.ReadQuaternion(bin, false, false));
			Near(rotation, ReplayFunctions.ReadQuaternion(bin, false, true), 1e-6f);
			Near(rotation, ReplayFunctions.ReadQuaternion(bin), 1e-4f);
		}

		[Fact]
		public void RotationsAndAngularVelocitiesPackedInNineBytesComeBack()
		{
			var min = new Vector3(-4, -1, 0);
			var max = new Vector3(4, 3, 2);
			var rotations = new[] { Quaternion.identity, Quaternion.Euler(30, -70, 15), new Quaternion(-0.2f, -0.4f, -0.1f, -0.8888194f) };
			// The first two angular velocities sit exactly on the range's ends.
			var angVels = new[] { min, max, new Vector3(1.5f, 0.2f, 1.9f) };

			var bin = RoundTrip(b =>
			{
				for (int i = 0; i < rotations.Length; i++)
					ReplayFunctions.EncodeRotAndAngVel(b, rotations[i], angVels[i], min, max);
			});

			// Three records at nine bytes each give 27.
			Assert.Equal(27, bin.BaseStream.Length);
			for (int i = 0; i < rotations.Length; i++)
			{
				ReplayFunctions.DecodeRotAndAngVel(bin, out Quaternion rotation, out Vector3 angVel, min, max);
				Near(rotations[i], rotation, 1e-3f);
				// 8 is the widest range, x from -4 to 4, and 0xFFF is 4095, so the tolerance is
				// about 0.00195.
				Near(angVels[i], angVel, 8f / 0xFFF);
			}
		}

		[Fact]
		public void NibbleArraysAndASingleTimestampComeBack()
		{
			// Five values, an odd count, each between 0 and 15.
			var odd = new uint[] { 1, 15, 0, 7, 9 };
			var bin = RoundTrip(b =>
			{
				ReplayFunctions.WriteNibbleArray(odd, b);
				ReplayFunctions.WriteNibbleArray(new uint[0], b);
				ReplayFunctions.EncodeTimestamps(b, new[] { 4.5f });
				ReplayFunctions.EncodePositions(b, new[] { 4.5f }, new[] { new Vector3(1, 2, 3) });
				ReplayFunctions.EncodeRotations(b, new[] { 4.5f }, new[] { Quaternion.Euler(30, -70, 15) });
				// -128 and 127 are the two ends of the signed byte range.
				ReplayFunctions.WriteInt8List(new List<int> { -128, -1, 0, 127 }, b);
			});

			Assert.Equal(odd, ReplayFunctions.ReadNibbleArray(bin));
			Assert.Empty(ReplayFunctions.ReadNibbleArray(bin));
			Assert.Equal(new[] { 4.5f }, ReplayFunctions.DecodeTimestamps(bin, 1));
			Near(new Vector3(1, 2, 3), ReplayFunctions.DecodePositions(bin, new[] { 4.5f })[0], 1e-6f);
			Near(Quaternion.Euler(30, -70, 15), ReplayFunctions.DecodeRotations(bin, new[] { 4.5f })[0], 1e-6f);
			var int8s = new List<int>();
			ReplayFunctions.ReadInt8List(int8s, bin);
			Assert.Equal(new[] { -128, -1, 0, 127 }, int8s);
			Assert.Equal(bin.BaseStream.Length, bin.BaseStream.Position);
		}
	}
}
