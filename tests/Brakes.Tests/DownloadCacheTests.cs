using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// DownloadCache fetching file:// addresses through UnityWebRequest in coroutines on Global, from scene 0.
	public class DownloadCacheTests : EngineTest
	{
		readonly string served;

		public DownloadCacheTests()
		{
			SceneManager.LoadScene(0);
			// Scene 0 must have handed over to build index 1 before any fetch runs. If that never
			// happens, StepUntil returns false and the constructor fails.
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
			served = Path.Combine(dataFolder, "served");
			Directory.CreateDirectory(served);
		}

		public override void Dispose()
		{
			// utcNow is static and shared, so a frozen clock left here would freeze time for every
			// later test.
			DownloadCache.utcNow = () => DateTime.UtcNow;
			base.Dispose();
		}

		string Serve(string name, string text)
		{
			var path = Path.Combine(served, name);
			File.WriteAllText(path, text);
			// Writing the same name again overwrites the file, so the same address then serves the
			// new text.
			return new Uri(path).AbsoluteUri;
		}

		static string FetchText(DownloadCache cache, string uri)
		{
			string result = null;
			bool done = false;
			cache.FetchText(uri, text => { result = text; done = true; });
			// The callback sets done, and each step sleeps briefly so the request has time to
			// finish. The result stays null when the fetch gives nothing back.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return done; }, 5000));
			return result;
		}

		[Fact]
		public void KeepsADownloadUntilItExpiresThenFetchesItAgain()
		{
			var now = DateTime.UtcNow;
			// The lambda captures the local now, so assigning now later moves the cache's clock.
			DownloadCache.utcNow = () => now;
			var cache = new DownloadCache("translations");
			var uri = Serve("patch.json", "{\"Tables\": [\"first\"]}");

			// An expiry of DateTime.MinValue means nothing is kept for this address yet.
			Assert.Equal(DateTime.MinValue, cache.GetFileInfo(uri, true).expiry);
			Assert.Equal("{\"Tables\": [\"first\"]}", FetchText(cache, uri));
			var expiry = cache.GetFileInfo(uri, true).expiry;
			Assert.True(expiry > now);

			// The source changes: the kept copy is given until it expires.
			Serve("patch.json", "{\"Tables\": [\"second\"]}");
			Assert.Equal("{\"Tables\": [\"first\"]}", FetchText(cache, uri));
			// The second fetch was answered from the kept copy, so the cache folder for this app
			// version still holds one file.
			Assert.Single(Directory.GetFiles(Path.Combine(dataFolder, "DownloadCache", "translations", Application.version, "files")));

			// One second past the expiry makes the next fetch go back to the source.
			now = expiry.AddSeconds(1);
			Assert.Equal("{\"Tables\": [\"second\"]}", FetchText(cache, uri));
			Assert.True(cache.GetFileInfo(uri, true).expiry > now);

			// Once gone from its source, the expired copy is still given rather than nothing.
			File.Delete(Path.Combine(served, "patch.json"));
			now = now.AddDays(1);
			Assert.Equal("{\"Tables\": [\"second\"]}", FetchText(cache, uri));
			// An address that was never fetched and has no source gives null.
			Assert.Null(FetchText(cache, new Uri(Path.Combine(served, "missing.json")).AbsoluteUri));
		}

		[Fact]
		public void KeepsAtMostMaxFilesAndTheKeyedFilesOfItsCallers()
		{
			var clock = DateTime.UtcNow;
			// Every read of the clock moves it one second forward, so each access gets its own
			// time and the least-recently-used order is strict.
			DownloadCache.utcNow = () => clock = clock.AddSeconds(1);
			var images = new DownloadCache("images", false, 2, false);
			var a = Serve("a.txt", "A");
			var b = Serve("b.txt", "B");
			var c = Serve("c.txt", "C");
			FetchText(images, a);
			FetchText(images, b);
			FetchText(images, a);
			FetchText(images, c);
			// Tracing a, b, a, c with room for 2: after the second a, b is the oldest, so adding c
			// evicts b.
			Assert.Equal(2, images.FileCount);
			// b was the least recently used.
			Assert.Equal(DateTime.MinValue, images.GetFileInfo(b, true).expiry);
			Assert.NotEqual(DateTime.MinValue, images.GetFileInfo(a, true).expiry);

			// A file its caller writes under a key, as PurchasePacks does, is kept until removed.
			var packs = new DownloadCache("PurchasePacks", false, -1, false);
			File.WriteAllText(packs.GetPath("pack.one"), "raw pack");
			packs.SetFileUsed("pack.one");
			Assert.Equal(new[] { packs.GetPath("pack.one") }, packs.FileNames);
			// Looked up by key (false) rather than by address, a file the caller registered never
			// expires.
			Assert.Equal(DateTime.MaxValue, packs.GetFileInfo("pack.one", false).expiry);
			packs.RemoveFile("pack.one");
			Assert.Equal(0, packs.FileCount);
		}

		[Fact]
		public void FetchesBytesByKeyAndRangesAndSprites()
		{
			var replays = new DownloadCache("replays", false, 10, false);
			var uri = Serve("replay.bin", "HEADERbody");
			byte[] header = null, whole = null;
			// The range 0 to 5 returns "HEADER", which is six bytes, so the end index is
			// inclusive.
			replays.FetchBytes("replay-7", uri, 0, 5, data => header = data);
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return header != null; }, 5000));
			Assert.Equal("HEADER", System.Text.Encoding.UTF8.GetString(header));
			// A ranged fetch is not kept on disk.
			Assert.Equal(0, replays.FileCount);
			replays.FetchBytes("replay-7", uri, data => whole = data);
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return whole != null; }, 5000));
			Assert.Equal("HEADERbody", System.Text.Encoding.UTF8.GetString(whole));
			// A whole fetch under a key is stored at GetPath for that key.
			Assert.True(File.Exists(replays.GetPath("replay-7")));

			var png = new Texture2D(3, 2).EncodeToPNG();
			var path = Path.Combine(served, "icon.png");
			File.WriteAllBytes(path, png);
			Sprite sprite = null;
			bool done = false;
			new DownloadCache("images", false, 100, false).FetchSprite(new Uri(path).AbsoluteUri, s => { sprite = s; done = true; });
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return done; }, 5000));
			Assert.NotNull(sprite);
			// The sprite's rect matches the 3 by 2 texture that was served.
			Assert.Equal(3f, sprite.rect.width);
			Assert.Equal(2f, sprite.rect.height);
			NoExceptionsLogged();
		}

		[Fact]
		public void CloudConfigComesFromTheServerSettingOrHoldsNoAddresses()
		{
			CloudConfig config = null;
			try
			{
				Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
				CloudConfig.GetCurrent(c => config = c);
				// With the variable unset, the config is already there without stepping the
				// engine.
				Assert.NotNull(config);
				Assert.Null(config.translationPatchConfigUri);
				Assert.Null(config.messagesFolderUri);

				Serve("config.json", "{\"messagesFolderUri\": \"messages\", \"replayFetchUri\": \"replays/{0}.replay\", \"missionsConfigUri\": \"http://127.0.0.1:9/missions.json\"}");
				var server = new Uri(served).AbsoluteUri;
				Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, server);
				config = null;
				CloudConfig.GetCurrent(c => config = c);
				Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return config != null; }, 5000));
				// A relative value is joined to the server address with "/", an absolute one is
				// kept as it is, and a missing key stays null.
				Assert.Equal(server + "/messages", config.messagesFolderUri);
				Assert.Equal("http://127.0.0.1:9/missions.json", config.missionsConfigUri);
				Assert.Null(config.translationPatchConfigUri);

				string replayUri = null;
				bool canSubmit = true;
				CloudConfig.GetReplayFetchUri("abc", uri => replayUri = uri);
				CloudConfig.GetReplaySubmitAvailable(can => canSubmit = can);
				Engine.StepUntil(() => { Thread.Sleep(2); return replayUri != null; }, 5000);
				// The {0} in replayFetchUri is filled with the id, here "abc".
				Assert.Equal(server + "/replays/abc.replay", replayUri);
				Assert.False(canSubmit);
			}
			finally
			{
				// The variable is process-wide, so it is cleared even when an assert fails.
				Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			}
		}

		[Fact]
		public void FollowsTheLoopbackServersMaxAgeAndRefusesOtherHosts()
		{
			var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			probe.Start();
			int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
			// Binding to port 0 gets a free port, which is released again so the HttpListener can
			// take it.
			probe.Stop();
			using (var listener = new System.Net.HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				int served = 0;
				var serving = System.Threading.Tasks.Task.Run(() =>
				{
					while (listener.IsListening)
					{
						System.Net.HttpListenerContext context;
						try
						{
							context = listener.GetContext();
						}
						catch (Exception)
						{
							// GetContext throws once the listener stops, and that ends the serving
							// task.
							return;
						}
						// The counter shows in each body how many requests reached the server.
						var body = System.Text.Encoding.UTF8.GetBytes("served " + Interlocked.Increment(ref served));
						context.Response.AddHeader("Cache-Control", "max-age=60");
						context.Response.OutputStream.Write(body, 0, body.Length);
						context.Response.Close();
					}
				});

				var now = DateTime.UtcNow;
				DownloadCache.utcNow = () => now;
				var cache = new DownloadCache("messages", false, -1, false);
				var uri = "http://127.0.0.1:" + port + "/messages/default.json";
				Assert.Equal("served 1", FetchText(cache, uri));
				// max-age=60 sets the expiry 60 seconds after the fetch. At +30 seconds the kept
				// copy is served, and at +61 the fetch goes back to the server and gets "served
				// 2".
				Assert.Equal(now.AddSeconds(60), cache.GetFileInfo(uri, true).expiry);
				now = now.AddSeconds(30);
				Assert.Equal("served 1", FetchText(cache, uri));
				now = now.AddSeconds(31);
				Assert.Equal("served 2", FetchText(cache, uri));
				listener.Stop();
			}

			// A cache built with true as its second argument returns null for this non-loopback
			// address.
			Assert.Null(FetchText(new DownloadCache("xpromo", true), "http://example.com/xpromo.json"));
		}
	}
}
