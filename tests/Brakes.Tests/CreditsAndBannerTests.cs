using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The HUD's credits screen, opened from the settings screen, and the game-over screen's banner slots,
	// filled with the banners of the server's messages.
	public class CreditsAndBannerTests : EngineTest
	{
		/// <summary>
		/// Scene 0 hands over to scene 1. The extra step comes before any clicks.
		/// </summary>
		static void StartGame()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1 && HUDManager.instance != null));
			Engine.Step();
		}

		static void StepUntil(Func<bool> done)
		{
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return done(); }, 5000));
		}

		static void ClearMessageBanners()
		{
			// banners is static and outlives scenes. Nulling it keeps another test's banners from
			// showing.
			typeof(DraranorMessages).GetField("banners", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		[Fact]
		public void CreditsOpenFromTheSettingsScreenAndBackOrTheControllersBackReturnsToIt()
		{
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			StartGame();
			HUDManager hud = HUDManager.instance;
			Assert.True(PointerInput.Click("HUD/StartScreen/Settings"));

			Assert.True(PointerInput.Click("HUD/SettingsScreen/CreditsButton"));
			Assert.Equal(HUDManager.Screen.Credits, hud.GetCurrentScreen());
			Engine.Step();
			// Read after one step once the screen has opened.
			Text credits = hud.transform.Find("CreditsScreen/Text (1)/BrakesCredits").GetComponent<Text>();
			Assert.Equal(Translation.Get("credits.createdby") + "\nBrakes", credits.text);
			Assert.False(hud.transform.Find("SettingsScreen").gameObject.activeSelf);

			Assert.True(PointerInput.Click("HUD/CreditsScreen/Back"));
			Assert.Equal(HUDManager.Screen.Settings, hud.GetCurrentScreen());
			Assert.False(hud.transform.Find("CreditsScreen").gameObject.activeSelf);

			// Again, and out with the controller's back button.
			Assert.True(PointerInput.Click("HUD/SettingsScreen/CreditsButton"));
			Engine.Step();
			// JoystickButton1 leaves credits for settings, just as the Back button does.
			Input.TapKey(KeyCode.JoystickButton1);
			Engine.Step();
			Assert.Equal(HUDManager.Screen.Settings, hud.GetCurrentScreen());
			Assert.True(hud.transform.Find("SettingsScreen").gameObject.activeSelf);
			Assert.True(PointerInput.Click("HUD/SettingsScreen/Back"));
			Assert.Equal(HUDManager.Screen.Start, hud.GetCurrentScreen());
			NoExceptionsLogged();
		}

		[Fact]
		public void AGameOverBannerSlotShowsTheServersEligibleBanner()
		{
			string served = Path.Combine(dataFolder, "server");
			string from = Path.Combine(AppContext.BaseDirectory, "Data", "Server");
			// The target folder must start empty, since File.Copy throws on an existing file.
			foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(served, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			string server = GameServer.Start(served);
			// A fresh app process: no banners from earlier messages.
			ClearMessageBanners();
			// Set before StartGame, so the start's fetches reach this server.
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, server);
			try
			{
				StartGame();
				// The start fetches the settings, then the messages they name: one of them is a Promo banner.
				StepUntil(() => (DraranorMessages.GetBanners() ?? new DraranorMessages.Banner[0]).Any(b => b.id == "season-banner"));

				// A run to its end.
				HUDManager hud = HUDManager.instance;
				// No present is due, so the end of the run heads on toward game over.
				GameData.SetPresentCollected();
				Assert.True(PointerInput.Click("HUD/StartScreen/ButtonRow/Start/Play"));
				DriveAndCrash(10);
				Assert.True(PointerInput.Click("HUD/CrashScreen/EndButton"));
				StepUntil(() => hud.GetCurrentScreen() == HUDManager.Screen.GameOver);
				Transform system = hud.transform.Find("GameOverScreen/BannerSystem");
				// Slot 0 holds the one eligible banner as its only child, named by its id.
				Transform slot = system.GetChild(0);
				Assert.Equal(1, slot.childCount);
				Transform banner = slot.GetChild(0);
				Assert.Equal("season-banner", banner.name);
				Assert.True(banner.gameObject.activeInHierarchy);
				Assert.Equal(new Color(0x20 / 255f, 0x40 / 255f, 0xA0 / 255f, 1f), banner.GetComponent<Image>().color);
				// The other slots stay empty and hidden; the template stays a template.
				Assert.False(system.GetChild(1).gameObject.activeSelf);
				// Banners has no children; the shown banner sits in the slot.
				Assert.Equal(0, system.Find("Banners").childCount);
				Assert.False(system.Find("Templates/Promo").gameObject.activeSelf);

				// Its icon comes from the server.
				var icon = banner.Find("OnAppear/Button/Image").GetComponent<SdfImage>();
				StepUntil(() => icon.sprite != null);
				Assert.True(icon.gameObject.activeSelf);
				Assert.Equal(8f, icon.sprite.rect.width);

				// A tap follows the message's link.
				Assert.True(PointerInput.Click(banner.gameObject));
				Assert.Contains("Log: OpenURL: market://details?id=com.lorlerex.brakes", Engine.log);
				NoExceptionsLogged();
			}
			finally
			{
				// In finally, so even a failed assertion leaves no server or setting for later
				// tests.
				GameServer.Stop();
				Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
				CloudSettings.Refresh();
				// The messages' banners stay in DraranorMessages' statics: leave none for later runs.
				ClearMessageBanners();
			}
		}
	}
}
