/*
 * Runs the game's server-fed content end to end. Each test gets its own copy of the served data
 * under GameServer, the environment variable pointing the game at it, XPromo's statics reset, and
 * the game started from scene 0 until the settings name the messages. The tests then check
 * settings with fallback defaults, the translation patch, messages turned into notifications,
 * popups, banners and deep links, the start screen's notification list, XPromo's notification,
 * DraranorHttp's outcomes and the resource image loaders. Dispose puts the shared statics back so
 * the next test starts as a serverless run would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Popup = DraranorMessages.Popup;

namespace Brakes.Tests
{
	// The game's cloud content from the server stand-in (stubs/GameServer) serving a copy of Data/Server on
	// loopback, with the game's server setting pointed at it, from the start in scene 0.
	public class CloudTests : EngineTest
	{
		/// <summary>
		/// Base address returned by GameServer.Start; tests append paths such as "/config.json" to
		/// it and compare notification and banner icon URLs against it.
		/// </summary>
		readonly string server;
		/// <summary>
		/// Served folder inside dataFolder; the HTTP test compares downloaded bytes with its files
		/// and reads back what a POST wrote here.
		/// </summary>
		readonly string served;

		public CloudTests()
		{
			served = Path.Combine(dataFolder, "server");
			// The POST test writes into the served folder, so each test serves its own copy under
			// dataFolder.
			CopyFolder(Path.Combine(AppContext.BaseDirectory, "Data", "Server"), served);
			server = GameServer.Start(served);
			// Set before scene 0 loads, so the start-up fetch goes to this server; Dispose clears
			// it again.
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, server);
			// A fresh app process: XPromo has made no notification yet.
			typeof(XPromo).GetField("xpromoNotification", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			// Cleared together with the notification field, so the start in scene 0 sees both
			// statics null, as a fresh process would; the PLAY_XPROMO waits depend on this.
			typeof(XPromo).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			SceneManager.LoadScene(0);
			// Scene 0 hands over to the game scene, build index 1; this wait uses
			// Engine.StepUntil's own limit, not the 5000 of the local StepUntil.
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
			// The start fetches the settings, then the messages they name.
			StepUntil(() => CloudSettings.GetString("messages", "") != "");
		}

		// What the server gave stays in the game's statics: leave them as a run without a server has them.
		public override void Dispose()
		{
			// With the server gone and the variable cleared, the Refresh after them reloads
			// settings as a serverless run has them, so GetString("messages", "") falls back to
			// its default.
			GameServer.Stop();
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			CloudSettings.Refresh();
			// The null guard covers GetNotifications returning null; every notification is removed
			// by id, including any a test added itself.
			foreach (var note in DraranorMessages.GetNotifications() ?? new DraranorMessages.Notification[0])
				DraranorMessages.RemoveNotification(note.id);
			// Drops the patched table so the next test reads the game's own texts.
			RestartTranslation();
			base.Dispose();
		}

		// Translation builds its table, and fetches the patch, once per run.
		internal static void RestartTranslation()
		{
			// The private statics are found by name; First throws if a field is missing, so a
			// rename fails the tests instead of being skipped.
			var fields = typeof(Translation).GetFields(BindingFlags.NonPublic | BindingFlags.Static);
			fields.First(f => f.Name == "_instance").SetValue(null, null);
			// Resetting patching together with _instance makes the next Translation access build
			// the table and fetch the patch again; the translation test relies on this twice,
			// without and with the server set.
			fields.First(f => f.Name == "patching").SetValue(null, false);
		}

		/// <summary>
		/// Recreates every file under from at the same relative path under to, creating folders as
		/// needed; File.Copy throws if a target already exists.
		/// </summary>
		static void CopyFolder(string from, string to)
		{
			foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(to, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
		}

		static void StepUntil(Func<bool> done)
		{
			// The 2 ms sleep each frame gives downloads on other threads time to finish; the test
			// fails if done is still false at the limit of 5000.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return done(); }, 5000));
		}

		static DraranorMessages.Notification Note(string id)
		{
			// Null both when no notification has the id and when GetNotifications returns null, so
			// Assert.Null covers skipped and withdrawn messages alike.
			return (DraranorMessages.GetNotifications() ?? new DraranorMessages.Notification[0]).FirstOrDefault(n => n.id == id);
		}

		[Fact]
		public void TheRemoteTranslationPatchReplacesAText()
		{
			// Without a server, the game's own table.
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			// Reset while the variable is cleared, so this Get is served from the built-in table
			// with no patch.
			RestartTranslation();
			Assert.Equal("Okay", Translation.Get("popup.okay"));

			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, server);
			// The second reset, now with the server set, makes the next access fetch the patch.
			RestartTranslation();
			bool updated = false;
			Action onUpdate = () => updated = true;
			// Subscribed before Has, the first access after the reset, so the update raised when
			// the patch arrives cannot be missed.
			Translation.onUpdateTranslationTable += onUpdate;
			try
			{
				// Has is answered before the patch lands; patched values are checked only after
				// the update event.
				Assert.True(Translation.Has("popup.okay"));
				StepUntil(() => updated);
				Assert.Equal("Alright!", Translation.Get("popup.okay"));
				Assert.Equal("Tap to read more", Translation.Get("notification.expand"));
			}
			finally
			{
				// The event is static: removing the handler in finally keeps a failed assertion
				// from leaking it into later tests.
				Translation.onUpdateTranslationTable -= onUpdate;
			}
			NoExceptionsLogged();
		}

		[Fact]
		public void SettingsComeFromTheServerOrTheCallersDefaults()
		{
			int refreshed = 0;
			Action onRefresh = () => refreshed++;
			CloudSettings.onRefresh += onRefresh;
			try
			{
				// Served values win over the defaults passed in: 1.5 instead of 1, and false
				// instead of true.
				Assert.Equal(1.5f, CloudSettings.GetFloat("powerups-chance-scaler", 1f));
				Assert.False(CloudSettings.GetBoolean("gameover-banner-watchad", true));
				Assert.True(CloudSettings.GetBoolean("gameover-banner-coins", true));
				// The served list names three message files; the messages test waits for exactly
				// three in the download cache.
				Assert.Equal("default, old, ios", CloudSettings.GetString("messages", "default"));

				// No server set: the callers' own defaults.
				Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
				// The asserts right after show that onRefresh has fired once within this call,
				// with no frame stepped, and that the earlier server values are gone.
				CloudSettings.Refresh();
				Assert.Equal(1, refreshed);
				Assert.Equal(1f, CloudSettings.GetFloat("powerups-chance-scaler", 1f));
				Assert.Equal("default", CloudSettings.GetString("messages", "default"));
			}
			finally
			{
				CloudSettings.onRefresh -= onRefresh;
			}
		}

		[Fact]
		public void MessagesForThisVersionAndPlatformBecomeNotificationsPopupsBannersAndDeepLinks()
		{
			var popups = new List<Popup>();
			Action<Popup> onPopup = p => popups.Add(p);
			DraranorMessages.showPopup += onPopup;
			var links = new List<string>();
			// Records the path, plus " from " and the from argument when present; a message link
			// to coins with from=message gives "coins from message".
			DeepLinks.RegisterDeeplinkHandler("shop", (path, args) => links.Add(path + (args.ContainsKey("from") ? " from " + args["from"] : "")));
			try
			{
				// Added before the messages are read, so the withdrawing message has something to
				// remove.
				DraranorMessages.AddNotification(new DraranorMessages.Notification { id = "LAST_WEEK_SALE", title = "Last week's sale" });
				// The start: the settings name the message files (default, old, ios), then the messages are read.
				CloudSettings.Refresh(DraranorMessages.GetMessagesFromServer);
				// Message files land in the download cache; three files, one per name in the
				// settings list, mean every file has arrived.
				var kept = Path.Combine(dataFolder, "DownloadCache", "messages", "files");
				StepUntil(() => Directory.Exists(kept) && Directory.GetFiles(kept).Length == 3);
				// One more frame after the last file is written, before the notifications are
				// checked.
				Engine.Step();

				var note = Note("SEASON_SALE");
				Assert.NotNull(note);
				Assert.Equal("Season sale", note.GetTitle());
				Assert.Equal("Tap to read more", note.GetSubTitle());
				// The icon's path is resolved against the server address, giving server +
				// "/images/icon.png".
				Assert.Equal(server + "/images/icon.png", note.icon.url);
				Assert.True(note.autoCancel);
				// Version 0.9 and older, and iPhones only: skipped.
				Assert.Null(Note("OLD_VERSION_NEWS"));
				Assert.Null(Note("IOS_ONLY"));
				// A country newer than the locale table (South Sudan) has no continent, "--".
				Assert.Equal("--", DraranorLocale.GetContinentCode("SS"));
				// A message withdraws an earlier notification.
				Assert.Null(Note("LAST_WEEK_SALE"));

				// Single throws if the banner is missing or appears twice.
				var banner = DraranorMessages.GetBanners().Single(b => b.id == "season-banner");
				Assert.Equal("Promo", banner.template);
				Assert.Equal(new Color(0x20 / 255f, 0x40 / 255f, 0xA0 / 255f, 1f), banner.colors["background"]);
				Assert.Equal(server + "/images/icon.png", banner.images["icon"].url);
				// The banner's action opens a store URL, which the engine records in its log as
				// "OpenURL".
				banner.action();
				Assert.Contains("Log: OpenURL: market://details?id=com.lorlerex.brakes", Engine.log);

				Assert.Contains("coins from message", links);
				var welcome = popups.First(p => p.head == "Welcome back");
				Assert.Equal("Welcome back", welcome.GetHead());
				Assert.Equal(Translation.Get("popup.okay"), welcome.GetButtonLabel(0));

				// Tapping the notification opens its popup; shown in a dialog, its button follows the deep link.
				note.onTap();
				// onTap raises showPopup, so the tapped notification's popup is the last one
				// collected.
				var sale = popups.Last();
				var root = DialogLayout();
				var dialog = new DynamicDialog(root.transform);
				// The root starts inactive; dialog.active afterwards shows that Show itself opened
				// the dialog.
				root.SetActive(false);
				dialog.Show(sale);
				Assert.True(dialog.active);
				Assert.Equal("Season sale", root.transform.Find("Dialog/Header/Text").GetComponent<Text>().text);
				Assert.Equal("Every car is half price this week.", root.transform.Find("Dialog/Content/Text").GetComponent<Text>().text);
				Assert.Equal(Translation.Get("popup.okay"), root.transform.Find("Dialog/Options/Button/Text").GetComponent<Text>().text);
				// Hide(0) chooses the first button, whose action follows the message's link and
				// records "vehicles" with no from argument.
				dialog.Hide(0);
				Assert.False(dialog.active);
				Assert.Equal("vehicles", links.Last());

				// A shown popup's image comes from the server.
				dialog.Show(welcome);
				var image = root.transform.Find("Dialog/Content/ImageField/Image").GetComponent<Image>();
				// The popup image is downloaded from the server; its width of 8 matches the served
				// icon.png in the other image checks.
				StepUntil(() => image.sprite != null);
				Assert.Equal(8f, image.sprite.rect.width);
			}
			finally
			{
				DraranorMessages.showPopup -= onPopup;
			}
			NoExceptionsLogged();
		}

		// On the start screen, a returning player sees the server's notifications; tapping one opens its popup
		// in the HUD's dialog, whose button follows the message's deep link, and the tapped notification goes;
		// another's close button takes it away.
		[Fact]
		public void TheStartScreenShowsTheNotificationsAndATapOpensItsPopup()
		{
			var links = new List<string>();
			DeepLinks.RegisterDeeplinkHandler("shop", (path, args) => links.Add(path));
			StepUntil(() => Note("SEASON_SALE") != null && Note("PLAY_XPROMO") != null);
			// Back on the start screen after a run: the game scene comes again, with miles travelled.
			GameData.AddDistanceFromReward(100);
			// Kept so the wait can tell the reloaded scene's HUDManager from the first one.
			HUDManager firstLanding = HUDManager.instance;
			SceneManager.LoadScene(1);
			// Waits for both the new HUD and the two notification stubs to be built.
			StepUntil(() => HUDManager.instance != firstLanding && Stub("Season sale") != null && Stub("Other Game") != null);

			Assert.True(PointerInput.Click(Stub("Season sale").Find("Root").gameObject));
			Assert.Equal("Season sale", GameObject.Find("HUD/DynamicDialog/Dialog/Header/Text").GetComponent<Text>().text);
			// Button0 is the popup's only button; it follows the link and removes the tapped
			// notification together with its stub.
			Assert.True(PointerInput.Click("HUD/DynamicDialog/Dialog/Options/Button0"));
			Assert.Equal("vehicles", links.Last());
			Assert.Null(Note("SEASON_SALE"));
			Assert.Null(Stub("Season sale"));

			// The close button removes the notification without opening a popup or following a
			// link.
			Assert.True(PointerInput.Click(Stub("Other Game").Find("Root/Close").gameObject));
			Assert.Null(Note("PLAY_XPROMO"));
			Assert.Null(Stub("Other Game"));
			NoExceptionsLogged();
		}

		// The start screen's notification showing that title.
		static Transform Stub(string title)
		{
			// GameObject.Find returns only active objects, so this is null while the notification
			// area is hidden.
			var area = GameObject.Find("HUD/StartScreen/NotificationArea/Root");
			if (area == null)
				return null;
			// Only active children count, so a hidden stub that still shows the same title is
			// passed over.
			foreach (Transform stub in area.transform)
				if (stub.gameObject.activeSelf && stub.Find("Root/Text").GetComponent<Text>().text == title)
					return stub;
			return null;
		}

		// A popup dialog laid out as DynamicDialog reads it.
		static GameObject DialogLayout()
		{
			// PopupDialog sits on the root; the children below follow the paths DynamicDialog
			// looks up, with a single option named "Button".
			var root = new GameObject("Popup");
			root.AddComponent<PopupDialog>();
			Func<string, Transform, GameObject> add = (name, parent) =>
			{
				var go = new GameObject(name);
				// SetParent with false keeps each new object's local position, rotation and scale.
				go.transform.SetParent(parent, false);
				return go;
			};
			var dialog = add("Dialog", root.transform);
			add("Text", add("Header", dialog.transform).transform).AddComponent<Text>();
			var content = add("Content", dialog.transform);
			add("Text", content.transform).AddComponent<Text>();
			var field = add("ImageField", content.transform);
			add("Image", field.transform).AddComponent<Image>();
			add("SDF", field.transform).AddComponent<Image>();
			var button = add("Button", add("Options", dialog.transform).transform);
			button.AddComponent<Button>();
			add("Text", button.transform).AddComponent<Text>();
			return root;
		}

		[Fact]
		public void XPromoAddsANotificationWhosePopupOpensTheStore()
		{
			var popups = new List<Popup>();
			Action<Popup> onPopup = p => popups.Add(p);
			DraranorMessages.showPopup += onPopup;
			try
			{
				StepUntil(() => Note("PLAY_XPROMO") != null);
				var note = Note("PLAY_XPROMO");
				Assert.Equal("Other Game", note.GetTitle());
				Assert.NotNull(XPromo.instance.xPromoSprite);

				// Clears popups shown earlier, at the start, so Single sees only the tap's popup.
				popups.Clear();
				note.onTap();
				var popup = Assert.Single(popups);
				Assert.Equal("Try Other Game, from the makers of Brakes.", popup.GetBody());
				// The second button opens the other game's store page, checked through the OpenURL
				// log line.
				popup.buttons[1].action();
				Assert.Contains("Log: OpenURL: market://details?id=com.lorlerex.othergame", Engine.log);
			}
			finally
			{
				DraranorMessages.showPopup -= onPopup;
			}
		}

		// The status is read in onResponse: the response is closed after it.
		static DraranorHttp Send(DraranorHttp http, out HttpStatusCode status, int timeout = 20)
		{
			// Send does not start the request: it sets the timeout and onResponse on the request
			// Request returned, then steps frames until onResponse runs.
			bool done = false;
			HttpStatusCode answered = 0;
			http.timeout = timeout;
			// The status is 0 when there is no response, as when the connection is refused.
			http.onResponse = h => { done = true; answered = h.response != null ? h.response.StatusCode : 0; };
			StepUntil(() => done);
			status = answered;
			return http;
		}

		[Fact]
		public void DraranorHttpGetsPostsTimesOutAndReportsARefusedConnection()
		{
			HttpStatusCode status;
			var get = Send(DraranorHttp.Request("GET", server + "/config.json"), out status);
			Assert.Null(get.errorMessage);
			Assert.Equal(HttpStatusCode.OK, status);
			// The served config names the settings file; the game reads the settings through it.
			Assert.Contains("\"settingsUri\": \"settings.json\"", get.text);

			var image = Send(DraranorHttp.Request("GET", server + "/images/icon.png"), out status);
			Assert.Equal(File.ReadAllBytes(Path.Combine(served, "images", "icon.png")), image.bytes);

			// POST body "ghost frames"; the server answers 201 with the stored path and writes the
			// body into the served folder.
			var post = Send(DraranorHttp.Request("POST", server + "/replays/run-1.replay", "ghost frames", "application/octet-stream"), out status);
			Assert.Equal(HttpStatusCode.Created, status);
			Assert.Equal("replays/run-1.replay", post.text);
			Assert.Equal("ghost frames", File.ReadAllText(Path.Combine(served, "replays", "run-1.replay")));

			var missing = Send(DraranorHttp.Request("GET", server + "/nothing.json"), out status);
			// A 404 is reported as ProtocolError, and its status code can still be read.
			Assert.Equal(WebExceptionStatus.ProtocolError, missing.webException);
			Assert.Equal(HttpStatusCode.NotFound, status);

			// A server that takes the connection and never answers: given up after the timeout (in seconds).
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				var port = ((IPEndPoint)silent.LocalEndpoint).Port;
				var start = Time.unscaledTime;
				// Timeout of 1, in seconds; unscaled time keeps the elapsed check independent of
				// Time.timeScale.
				var late = Send(DraranorHttp.Request("GET", "http://127.0.0.1:" + port + "/config.json"), out status, 1);
				Assert.True(Time.unscaledTime - start >= 1f);
				Assert.Equal(WebExceptionStatus.RequestCanceled, late.webException);
				Assert.Null(late.text);
			}
			finally
			{
				silent.Stop();
			}

			// A body sent without its length (chunked): read to its end.
			var unsized = new TcpListener(IPAddress.Loopback, 0);
			unsized.Start();
			// Accepts one connection, reads the request into a 4096-byte buffer and sends a
			// chunked reply: chunk size c, hex 12, is the length of "ghost frames", and the 0
			// chunk ends the body.
			unsized.AcceptSocketAsync().ContinueWith(t =>
			{
				using (var socket = t.Result)
				{
					socket.Receive(new byte[4096]);
					socket.Send(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nTransfer-Encoding: chunked\r\n\r\nc\r\nghost frames\r\n0\r\n\r\n"));
					socket.Shutdown(SocketShutdown.Both);
				}
			});
			var chunked = Send(DraranorHttp.Request("GET", "http://127.0.0.1:" + ((IPEndPoint)unsized.LocalEndpoint).Port + "/run.replay"), out status);
			// Stopped after Send returns, when the reply has already been read.
			unsized.Stop();
			Assert.Equal("ghost frames", System.Text.Encoding.ASCII.GetString(chunked.bytes));

			// The server stopped: its port refuses the connection.
			GameServer.Stop();
			var refused = Send(DraranorHttp.Request("GET", server + "/config.json"), out status);
			Assert.NotEqual(WebExceptionStatus.Success, refused.webException);
			Assert.StartsWith("Connection refused", refused.errorMessage);
			Assert.Null(refused.response);
			Assert.Null(refused.text);
		}

		/// <summary>
		/// A concrete texture loader that supplies the resource path pattern and shader name; the
		/// test checks its result through the MeshRenderer's _MainTex.
		/// </summary>
		class CrateTextureLoader : BaseAsyncResourceTextureLoader
		{
			protected override string GetResourceFormat() { return "Common/Textures/{0}.png"; }
			protected override string GetShaderName() { return "Unlit/Texture"; }
		}

		[Fact]
		public void TheLoadersPutAnImageFromResourcesOnTheirImage()
		{
			// Resources are read from the test data folder.
			Engine.resourcesPath = Path.Combine(AppContext.BaseDirectory, "Data", "Resources");
			var banner = new GameObject("OtherGame");
			var image = banner.AddComponent<Image>();
			banner.AddComponent<OtherGamesBannerLoader>();
			var plain = new GameObject("Plain").AddComponent<Image>();
			BaseAsyncResourceImageLoader.LoadImage(plain, "Common/Textures/Crate.png");
			var crate = new GameObject("Crate");
			var renderer = crate.AddComponent<MeshRenderer>();
			crate.AddComponent<CrateTextureLoader>();

			// Each target is enabled only after its image has loaded, so this waits for all three
			// before checking sizes.
			StepUntil(() => image.enabled && plain.enabled && renderer.enabled);
			Assert.Equal(16f, image.sprite.rect.width);
			Assert.Equal(8f, image.sprite.rect.height);
			Assert.Equal(8f, plain.sprite.rect.width);
			var texture = (Texture2D)renderer.material.GetTexture("_MainTex");
			Assert.Equal(6, texture.height);
			NoExceptionsLogged();
		}
	}
}
