using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// Facebook reports the install and each activation to the Graph API with the phone's advertising id
	// and tracking flag, and loads a player's avatar into an Image. Its web requests to graph.facebook.com are
	// answered in process by the FacebookGraph stand-in, which keeps what it was sent.
	public class FacebookTests : EngineTest
	{
		/// <summary>
		/// Each test starts with no recorded Graph activity, tracking on, and a Global in the scene
		/// as the game has.
		/// </summary>
		public FacebookTests()
		{
			FacebookGraph.Reset();
			AdvertisingIdentifier.trackingEnabled = true;
			new GameObject("Global").AddComponent<Global>();
		}

		/// <summary>
		/// Static state is put back so later test classes see no activity and tracking on.
		/// </summary>
		public override void Dispose()
		{
			FacebookGraph.Reset();
			AdvertisingIdentifier.trackingEnabled = true;
			base.Dispose();
		}

		/// <summary>
		/// This allows at most 200 frames with 5 ms sleeps between them, so a Graph reply answered
		/// off the frame loop has time to arrive. The final assert makes a timeout fail the test
		/// instead of letting it go on with half a result.
		/// </summary>
		static void StepUntil(System.Func<bool> done)
		{
			for (int i = 0; i < 200 && !done(); i++)
			{
				Engine.Step();
				System.Threading.Thread.Sleep(5);
			}
			Assert.True(done());
		}

		[Fact]
		public void InstallThenActivationReachTheGraphWithTheAdvertisingIdAndTrackingFlag()
		{
			// A new phone's first start, from scene 0 (its own Global, with the app id set there).
			Object.DestroyImmediate(Global.instance.gameObject);
			SceneManager.LoadScene(0);
			// Installed is set only once the Graph has accepted the install, so waiting for the
			// two requests alone could read it too early.
			StepUntil(() => FacebookGraph.activity.Count == 2 && PlayerPrefs.HasKey("Installed"));
			// The extra frames let any stray third request show up in the count asserted next.
			Engine.Steps(3);
			string appId = Global.instance.facebookAppId;

			var sent = FacebookGraph.activity;
			Assert.Equal(2, sent.Count);
			Assert.All(sent, a => Assert.Equal(appId, a.appId));
			var install = sent[0].fields;
			Assert.Equal("MOBILE_APP_INSTALL", install["event"]);
			Assert.Equal(AdvertisingIdentifier.id, install["advertiser_id"]);
			Assert.Equal("1", install["advertiser_tracking_enabled"]);
			Assert.Equal("1", install["application_tracking_enabled"]);
			Assert.Equal(Application.identifier, install["bundle_id"]);
			Assert.Equal(Application.version, install["bundle_version"]);

			var activation = sent[1].fields;
			Assert.Equal("CUSTOM_APP_EVENTS", activation["event"]);
			Assert.Equal(AdvertisingIdentifier.id, activation["advertiser_id"]);
			using (var events = JsonDocument.Parse(activation["custom_events"]))
			{
				var ev = events.RootElement.EnumerateArray().Single();
				Assert.Equal("fb_mobile_activate_app", ev.GetProperty("_eventName").GetString());
				// A clock-based time in seconds exceeds this bound, so an unset zero fails.
				Assert.True(ev.GetProperty("_logTime").GetInt64() > 1500000000);
			}
			// The Graph accepted the install, so the game will not report it again.
			Assert.Equal(1, PlayerPrefs.GetInt("Installed"));
			NoExceptionsLogged();

			// The next launch, with tracking limited by the user: only the activation, and no advertising id.
			AdvertisingIdentifier.trackingEnabled = false;
			// This is called directly as the next launch. Installed is already set, so no install
			// event may follow.
			Facebook.OnLaunch(appId);
			StepUntil(() => FacebookGraph.activity.Count == 3);
			Engine.Steps(3);
			Assert.Equal(3, FacebookGraph.activity.Count);
			var next = FacebookGraph.activity[2].fields;
			Assert.Equal("CUSTOM_APP_EVENTS", next["event"]);
			Assert.Equal("0", next["advertiser_tracking_enabled"]);
			Assert.False(next.ContainsKey("advertiser_id"));
		}

		[Fact]
		public void AvatarDownloadIsHandedTheImage()
		{
			var png = new Texture2D(50, 50).EncodeToPNG();
			FacebookGraph.SetPicture("4", png);
			var avatar = new GameObject("Avatar").AddComponent<Image>();
			// It starts inactive, so becoming active is the sign that the download was handed
			// over.
			avatar.gameObject.SetActive(false);

			Facebook.instance.LoadFacebookAvatar("https://graph.facebook.com/4/picture", avatar);
			StepUntil(() => avatar.gameObject.activeSelf);

			Assert.NotNull(avatar.sprite);
			Assert.Equal(png, avatar.sprite.texture.imageData);
			Assert.Equal(50, avatar.sprite.texture.width);
			NoExceptionsLogged();
		}

		[Fact]
		public void AnUnknownPictureIsAGraphErrorAndNothingIsLoaded()
		{
			var avatar = new GameObject("Avatar").AddComponent<Image>();
			Facebook.instance.LoadFacebookAvatar("https://graph.facebook.com/999/picture", avatar);
			// A failed load still sets a sprite, but one with no image data.
			StepUntil(() => avatar.sprite != null);
			Assert.Null(avatar.sprite.texture.imageData);
			Assert.Contains(Engine.log, line => line.Contains("Cannot load image"));
			// Avatar requests are not recorded as app activity.
			Assert.Empty(FacebookGraph.activity);
		}
	}
}
