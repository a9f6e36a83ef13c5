// The start: does the engine's part and nothing more. It sets the data folder if asked, loads
// scene 0 and runs frames until Application.Quit or the number of frames given, printing the log.
// With --server, the game's server stand-in serves the folder over loopback and the game is pointed at it.
//   dotnet run --project example -- [--data <folder>] [--frames <n>] [--server <folder>]
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
	static int Main(string[] args)
	{
		int frames = -1;
		for (int i = 0; i + 1 < args.Length; i++)
		{
			if (args[i] == "--data")
				Engine.dataPath = args[++i];
			else if (args[i] == "--frames")
				frames = int.Parse(args[++i]);
			else if (args[i] == "--server")
				Environment.SetEnvironmentVariable("BRAKES_SERVER", GameServer.Start(args[++i]));
		}
		const float step = 1f / 60f;
		var clock = Stopwatch.StartNew();
		SceneManager.LoadScene(0);
		for (int frame = 0; frames < 0 || frame < frames; frame++)
		{
			Engine.Step(step);
			if (Engine.quitRequested)
				break;
			if (frames < 0)
			{
				var ahead = (frame + 1) * step - clock.Elapsed.TotalSeconds;
				if (ahead > 0)
					Thread.Sleep(TimeSpan.FromSeconds(ahead));
			}
		}
		GameServer.Stop();
		Console.WriteLine("Stopped after " + Time.frameCount + " frames in scene " + SceneManager.GetActiveScene().buildIndex + " (" + SceneManager.GetActiveScene().name + ")");
		return 0;
	}
}
