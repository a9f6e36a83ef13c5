// Stand-in for Unity's AnimationCurve, Keyframe and WrapMode, written from the project's callers.
using System;

namespace UnityEngine
{
	public enum WrapMode
	{
		Default = 0,
		Once = 1,
		Clamp = 1,
		Loop = 2,
		PingPong = 4,
		ClampForever = 8,
	}

	/// <summary>One key of a curve: a value at a time, with the slopes coming in and going out.</summary>
	[Serializable]
	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;

		public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }

		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time;
			this.value = value;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}
	}

	/// <summary>A curve through keys kept in time order, cubic Hermite between neighbours.</summary>
	[Serializable]
	public class AnimationCurve
	{
		/// <summary>
		/// keys is a plain field, so editing an element of curve.keys changes the curve. In Unity
		/// the keys getter returns a copy.
		/// </summary>
		public Keyframe[] keys = new Keyframe[0];
		public WrapMode preWrapMode = WrapMode.Clamp;
		public WrapMode postWrapMode = WrapMode.Clamp;

		public AnimationCurve() { }

		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
			Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
		}

		public int length => keys == null ? 0 : keys.Length;

		public Keyframe this[int index] => keys[index];

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
			float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
			return new AnimationCurve(
				new Keyframe(timeStart, valueStart, 0f, slope),
				new Keyframe(timeEnd, valueEnd, slope, 0f));
		}

		public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
			return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
		}

		public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
			Linear(timeStart, value, timeEnd, value);

		/// <summary>Adds a key unless one is already at that time; returns its index, or -1.</summary>
		public int AddKey(Keyframe key)
		{
			Keyframe[] old = keys ?? new Keyframe[0];
			int index = 0;
			while (index < old.Length && old[index].time < key.time) index++;
			if (index < old.Length && old[index].time == key.time) return -1;
			Keyframe[] grown = new Keyframe[old.Length + 1];
			Array.Copy(old, 0, grown, 0, index);
			grown[index] = key;
			Array.Copy(old, index, grown, index + 1, old.Length - index);
			keys = grown;
			return index;
		}

		public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

		public float Evaluate(float time)
		{
			Keyframe[] k = keys;
			if (k == null || k.Length == 0) return 0f;
			if (k.Length == 1) return k[0].value;

			float start = k[0].time, end = k[k.Length - 1].time, span = end - start;
			if (time < start) time = Wrap(time, start, span, preWrapMode);
			else if (time > end) time = Wrap(time, start, span, postWrapMode);
			if (time <= start) return k[0].value;
			if (time >= end) return k[k.Length - 1].value;

			int i = 1;
			while (i < k.Length - 1 && k[i].time < time) i++;
			Keyframe a = k[i - 1], b = k[i];
			float dt = b.time - a.time;
			if (dt <= 0f) return b.value;
			// An infinite tangent holds the value until the next key.
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;

			float s = (time - a.time) / dt;
			float s2 = s * s, s3 = s2 * s;
			float h00 = 2f * s3 - 3f * s2 + 1f;
			float h10 = s3 - 2f * s2 + s;
			float h01 = -2f * s3 + 3f * s2;
			float h11 = s3 - s2;
			return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
		}

		static float Wrap(float time, float start, float span, WrapMode mode)
		{
			if (span <= 0f) return start;
			switch (mode)
			{
				case WrapMode.Loop: return start + Mathf.Repeat(time - start, span);
				case WrapMode.PingPong: return start + Mathf.PingPong(time - start, span);
				default: return time;
			}
		}
	}
}
