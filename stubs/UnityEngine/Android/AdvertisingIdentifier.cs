// Stand-in for the phone's advertising id from Google Play services, which
// Application.RequestAdvertisingIdentifierAsync answers with (callers: AdMediation.cs and Facebook.cs).
// The id is made once per data folder and kept in a file there, as the phone keeps it per device;
// tracking is allowed unless a test says the user limited it.
using System;
using System.IO;

namespace UnityEngine
{
	public static class AdvertisingIdentifier
	{
		/// <summary>False when the phone's user limited ad tracking.</summary>
		public static bool trackingEnabled = true;

		/// <summary>The phone's advertising id: made on first use and kept in the data folder.</summary>
		public static string id
		{
			get
			{
				var file = Path.Combine(Engine.dataPath, "advertising-id");
				if (File.Exists(file))
					return File.ReadAllText(file).Trim();
				var made = Guid.NewGuid().ToString();
				File.WriteAllText(file, made);
				return made;
			}
		}
	}
}
