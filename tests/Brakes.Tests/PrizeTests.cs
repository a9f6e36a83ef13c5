using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// The prize draw, from the start (scene 0 → game scene → the start screen's shop → its prize button).
	// The refusals open the prize screen as that button does (HUDManager.GoToScreen(Prize)); a crate is picked
	// with the controller (the stand-in's raycast never hits, so a touch can't pick one).
	public class PrizeTests : EngineTest
	{
		public override void Dispose()
		{
			// The controller stays "in use" for the process until a touch, and the prize screen's banner for
			// the process's life; later tests play by touch and make their own banner.
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
			// These private statics are reset by reflection; if a field is renamed, GetField
			// returns null and this line throws.
			typeof(Gamepad).GetField("usingGamepad", flags).SetValue(null, false);
			typeof(BannerAd).GetField("bannerView", flags).SetValue(null, null);
			typeof(BannerAd).GetField("bActive", flags).SetValue(null, false);
			typeof(BannerAd).GetField("position", flags).SetValue(null, -1);
			base.Dispose();
		}

		static void StartGameScene()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && HUDManager.instance != null && GameManager.instance.playerVehicle != null));
			Engine.Step();
		}

		static void OpenPrizeScreen()
		{
			HUDManager.instance.GoToScreen(HUDManager.Screen.Prize);
			Engine.Step();
		}

		static void PressAction()
		{
			// Press and release fall on separate frames, so the button is seen going down once and
			// then coming up.
			Input.PressKey(KeyCode.JoystickButton0);
			Engine.Step();
			Input.ReleaseKey(KeyCode.JoystickButton0);
			Engine.Step();
		}

		static bool Owned(PrizeInfo prize)
		{
			// A prize with neither a vehicle nor a costume counts as owned.
			return (prize.vehicle == null || GameData.GetVehicleUnlocked(prize.vehicle.index))
				&& (prize.costume == null || GameData.GetCostumeUnlocked(prize.costume.index));
		}

		[Fact]
		public void TheDrawTakes200CoinsRevealsAndUnlocksAPrizeAndUseEquipsItAndRestarts()
		{
			StartGameScene();
			// 250 coins leave 50 after the 200-coin draw; the later asserts on "50" rely on this.
			GameData.AddMissionCoins(250);
			var eligibleCars = GameData.GetEligiblePrizeCars().Select(v => v.index).ToArray();
			var eligibleCostumes = GameData.GetEligiblePrizeCostumes().Select(c => c.index).ToArray();
			Assert.NotEmpty(eligibleCars.Concat(eligibleCostumes));

			// From the start screen's shop: with 200 coins or more and prizes left, its prize button leads to the draw.
			Assert.True(PointerInput.Click("HUD/StartScreen/Shop"));
			Engine.Step();
			Assert.True(PointerInput.Click("HUD/ShopPanel/Main/PrizeWheelButton"));
			Engine.Step();
			Assert.Equal(HUDManager.Screen.Prize, HUDManager.instance.GetCurrentScreen());
			Assert.Equal("250", GameObject.Find("HUD/PrizeScreen/Coin/Text").GetComponent<UnityEngine.UI.Text>().text);
			var system = PrizeScreenCameraController.instance;
			Assert.NotNull(system);
			Assert.InRange(system.prizes.Length, 1, 3);
			foreach (var prize in system.prizes)
			{
				Assert.True(prize.vehicle == null || eligibleCars.Contains(prize.vehicle.index));
				Assert.True(prize.costume == null || eligibleCostumes.Contains(prize.costume.index));
				Assert.False(Owned(prize));
			}
			Assert.Null(GameObject.Find("HUD/PrizeScreen/Use"));

			// The controller's first press is let go, the second picks the highlighted crate (the middle one, or the first after a left).
			PressAction();
			// The axis goes back to 0 before the press, so the highlight moves left just once.
			Input.SetAxis("DPadX", -1f);
			Engine.Step();
			Input.SetAxis("DPadX", 0f);
			Engine.Step();
			PressAction();

			// The first prize is the one won, because the left moved the highlight onto the first
			// crate.
			var won = system.prizes[0];
			Assert.Equal(50, GameData.GetTotalCoinCount());
			Assert.True(Owned(won));
			Assert.Equal("50", GameObject.Find("HUD/PrizeScreen/Coin/Text").GetComponent<UnityEngine.UI.Text>().text);
			// The first crate sits under one of these two roots.
			var crate = system.transform.Find("LS_Pos_01/PrizeRoot_01/CarCrate") ?? system.transform.Find("PT_Pos_01/PrizeRoot_01/CarCrate");
			Assert.Contains("SetTrigger Open", crate.GetComponent<Animator>().calls);

			// The reveal: the opened crate shows the prize, the name and the "use" button come up with the effects.
			Assert.True(Engine.StepUntil(() => GameObject.Find("HUD/PrizeScreen/Use") != null, 100, 0.1f));
			Assert.NotEmpty(won.meshes);
			Assert.All(won.meshes, mesh => Assert.True(mesh.enabled));
			string name = GameObject.Find("HUD/PrizeScreen/BG/Text_CarName").GetComponent<UnityEngine.UI.Text>().text;
			Assert.Contains(won.vehicle != null ? won.vehicle.label.ToUpper() : won.costume.label.ToUpper(), name);

			var oldManager = GameManager.instance;
			Assert.True(PointerInput.Click("HUD/PrizeScreen/Use"));
			if (won.vehicle != null) Assert.Equal(won.vehicle.index, GameData.GetVehicle());
			if (won.costume != null) Assert.Equal(won.costume.index, GameData.GetCostume(won.costume.driver));
			// "Use" restarts the game scene, so this waits for a GameManager other than the one
			// before the click.
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance != oldManager && GameManager.instance.playerVehicle != null));

			// Saved: a fresh load of the save game has the prize, the spent coins and the choice.
			SavedWith(() => Owned(won) && GameData.GetTotalCoinCount() == 50
				&& (won.vehicle == null || GameData.GetVehicle() == won.vehicle.index)
				&& (won.costume == null || GameData.GetCostume(won.costume.driver) == won.costume.index));
			// The quick restart's run start meets ArmorEffectsController before its Start (not the prize screen's part).
			Assert.DoesNotContain(Engine.log, line => (line.StartsWith("Exception") || line.StartsWith("Error")) && !line.Contains("ArmorEffectsController.UpdateState"));
		}

		// One prize left: the controller's press picks it (the highlight starts on the middle one of three).
		[Fact]
		public void WithOnePrizeLeftTheControllerPicksIt()
		{
			StartGameScene();
			GameData.AddMissionCoins(250);
			var cars = GameData.GetEligiblePrizeCars();
			// Only cars[0] stays unowned, and every costume is unlocked, so exactly one prize can
			// be drawn.
			foreach (var vehicle in cars.Skip(1)) GameData.SetVehicleUnlocked(vehicle.index);
			foreach (var costume in GameData.GetEligiblePrizeCostumes()) GameData.SetCostumeUnlocked(costume.index);
			OpenPrizeScreen();
			Assert.Single(PrizeScreenCameraController.instance.prizes);
			PressAction();
			// Two presses, as in the full draw: the first is let go and the second picks.
			PressAction();
			Assert.True(GameData.GetVehicleUnlocked(cars[0].index));
			NoExceptionsLogged();
		}

		[Fact]
		public void WithFewerThan200CoinsTheDrawIsRefused()
		{
			StartGameScene();
			// 150 is below the 200 the draw needs.
			GameData.AddMissionCoins(150);

			// The shop shows no prize button; the prize screen, opened anyway, refuses too.
			Assert.True(PointerInput.Click("HUD/StartScreen/Shop"));
			Engine.Step();
			Assert.Null(GameObject.Find("HUD/ShopPanel/Main/PrizeWheelButton"));
			// The shop is closed first so the prize screen is opened from the start screen.
			Assert.True(PointerInput.Click("HUD/ShopPanel/Main/Screens/Return"));
			Engine.Step();
			OpenPrizeScreen();
			Assert.NotEqual(HUDManager.Screen.Prize, HUDManager.instance.GetCurrentScreen());
			Assert.Equal(150, GameData.GetTotalCoinCount());
			Assert.Null(GameObject.Find("UIPrizeSystem(Clone)"));
			// No prize vehicle was made; only the player's car exists.
			Assert.Single(Object.FindObjectsOfType<Vehicle>());
			Assert.DoesNotContain(GameData.GetEligiblePrizeCars(), v => GameData.GetVehicleUnlocked(v.index));
			NoExceptionsLogged();
		}

		[Fact]
		public void WithNothingLeftToWinTheDrawSaysSo()
		{
			StartGameScene();
			GameData.AddMissionCoins(500);
			foreach (var vehicle in GameData.GetEligiblePrizeCars()) GameData.SetVehicleUnlocked(vehicle.index);
			foreach (var costume in GameData.GetEligiblePrizeCostumes()) GameData.SetCostumeUnlocked(costume.index);
			Assert.Empty(GameData.GetEligiblePrizeCars());
			Assert.Empty(GameData.GetEligiblePrizeCostumes());

			OpenPrizeScreen();
			Assert.NotEqual(HUDManager.Screen.Prize, HUDManager.instance.GetCurrentScreen());
			Assert.Equal(500, GameData.GetTotalCoinCount());
			Assert.Null(GameObject.Find("UIPrizeSystem(Clone)"));
			NoExceptionsLogged();
		}
	}
}
