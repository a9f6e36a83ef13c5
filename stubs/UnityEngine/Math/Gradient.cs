// Stand-in for Unity's Gradient, GradientColorKey and GradientAlphaKey, written from the project's callers.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct GradientColorKey
	{
		public Color color;
		public float time;

		public GradientColorKey(Color col, float time) { color = col; this.time = time; }
	}

	[Serializable]
	public struct GradientAlphaKey
	{
		public float alpha;
		public float time;

		public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
	}

	/// <summary>Colour keys and alpha keys over time 0..1, blended linearly. A new one is opaque white.</summary>
	[Serializable]
	public class Gradient
	{
		/// <summary>
		/// colorKeys and alphaKeys are plain fields, so changing an element of the array read from
		/// them changes the gradient. Unity's getters return copies.
		/// </summary>
		public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

		public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
		{
			this.colorKeys = (GradientColorKey[])colorKeys.Clone();
			this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
			Array.Sort(this.colorKeys, (a, b) => a.time.CompareTo(b.time));
			Array.Sort(this.alphaKeys, (a, b) => a.time.CompareTo(b.time));
		}

		public Color Evaluate(float time)
		{
			Color c = Color.white;
			GradientColorKey[] ck = colorKeys;
			if (ck != null && ck.Length > 0)
			{
				if (time <= ck[0].time) c = ck[0].color;
				else if (time >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
				else
				{
					int i = 1;
					while (ck[i].time < time) i++;
					float span = ck[i].time - ck[i - 1].time;
					c = span > 0f ? Color.LerpUnclamped(ck[i - 1].color, ck[i].color, (time - ck[i - 1].time) / span) : ck[i].color;
				}
			}

			float alpha = 1f;
			GradientAlphaKey[] ak = alphaKeys;
			if (ak != null && ak.Length > 0)
			{
				if (time <= ak[0].time) alpha = ak[0].alpha;
				else if (time >= ak[ak.Length - 1].time) alpha = ak[ak.Length - 1].alpha;
				else
				{
					int i = 1;
					while (ak[i].time < time) i++;
					float span = ak[i].time - ak[i - 1].time;
					alpha = span > 0f ? Mathf.LerpUnclamped(ak[i - 1].alpha, ak[i].alpha, (time - ak[i - 1].time) / span) : ak[i].alpha;
				}
			}
			c.a = alpha;
			return c;
		}
	}
}
