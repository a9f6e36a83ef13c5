using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brakes.Tests
{
	// Each test starts from a clean engine and an empty data folder of its own.
	public abstract class EngineTest : IDisposable
	{
		protected readonly string dataFolder;

		protected EngineTest()
		{
			Engine.echoLog = false;
			Engine.Reset();
			Engine.resourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
			dataFolder = Path.Combine(Path.GetTempPath(), "brakes-tests", Guid.NewGuid().ToString("N"));
			Engine.dataPath = dataFolder;
			GameData.androidSavePath = null; // the phone's files folder is under this test's data folder
			// A fresh start: no controller in use, nothing pressed.
			typeof(Gamepad).GetField("usingGamepad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
			Input.ResetInputAxes();
			Input.SetTouches();
		}

		public virtual void Dispose()
		{
			Engine.Reset();
			try
			{
				Directory.Delete(dataFolder, true);
			}
			catch (IOException)
			{
			}
		}

		protected static void NoExceptionsLogged()
		{
			Assert.DoesNotContain(Engine.log, line => line.StartsWith("Exception") || line.StartsWith("Error"));
		}
	}
}
