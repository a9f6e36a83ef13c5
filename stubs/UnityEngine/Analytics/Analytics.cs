// Stand-in for Unity Analytics (UnityEngine.Analytics): nothing is sent anywhere; every custom event
// is kept in memory, in the order it was sent, so that a test can read what the game reported.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult
	{
		Ok = 0,
		NotInitialized = 1,
		AnalyticsDisabled = 2,
		TooManyItems = 3,
		SizeLimitReached = 4,
		TooManyRequests = 5,
		InvalidData = 6,
		UnsupportedPlatform = 7,
	}

	/// <summary>One custom event as it was sent: its name and a copy of its parameters.</summary>
	public class AnalyticsEventRecord
	{
		public string name;
		public Dictionary<string, object> parameters;

		public override string ToString()
		{
			var parts = new List<string>();
			foreach (var p in parameters)
				parts.Add(p.Key + "=" + p.Value);
			return name + "(" + string.Join(", ", parts) + ")";
		}
	}

	public static class Analytics
	{
		/// <summary>Every event sent so far (a test may clear it).</summary>
		public static readonly List<AnalyticsEventRecord> events = new List<AnalyticsEventRecord>();

		public static bool enabled { get; set; } = true;

		public static AnalyticsResult CustomEvent(string customEventName)
		{
			return CustomEvent(customEventName, null);
		}

		public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
		{
			if (!enabled)
				return AnalyticsResult.AnalyticsDisabled;
			if (string.IsNullOrEmpty(customEventName))
				return AnalyticsResult.InvalidData;
			var copy = eventData != null ? new Dictionary<string, object>(eventData) : new Dictionary<string, object>();
			lock (events)
				events.Add(new AnalyticsEventRecord { name = customEventName, parameters = copy });
			return AnalyticsResult.Ok;
		}
	}
}
