// Stand-in for Unity's UnityEngine.Assertions.Assert, written because the project's code imports the
// namespace: a failed check throws AssertionException.
using System;

namespace UnityEngine.Assertions
{
	public class AssertionException : Exception
	{
		public AssertionException(string message, string userMessage) : base(userMessage != null ? message + " " + userMessage : message) { }
	}

	/// <summary>
	/// Checks run in every build, unlike Unity, which compiles Assert calls only under
	/// UNITY_ASSERTIONS.
	/// </summary>
	public static class Assert
	{
		public static void IsTrue(bool condition) { IsTrue(condition, null); }

		public static void IsTrue(bool condition, string message)
		{
			if (!condition)
				throw new AssertionException("Assertion failure. Value was False.", message);
		}

		public static void IsNotNull(object value) { IsNotNull(value, null); }

		public static void IsNotNull(object value, string message)
		{
			if (value == null || (value is Object o && o == null))
				throw new AssertionException("Assertion failure. Value was Null.", message);
		}
	}
}
