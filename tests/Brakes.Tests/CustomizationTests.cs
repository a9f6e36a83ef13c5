using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The customisation scene, the garage and the vehicle trials.
	public class CustomizationTests : EngineTest
	{
		public CustomizationTests()
		{
			// Reset before and after, so videos made available in one test do not carry into the
			// next.
			IronSource.ResetTestState();
		}

		public override void Dispose()
		{
			IronSource.ResetTestState();
			base.Dispose();
		}

		static void StartGameScene()
		{
			SceneManager.LoadScene(0);
			// Ready once the game scene has its vehicle and HUD, plus one more step before any
			// interaction.
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null && HUDManager.instance != null));
			Engine.Step();
		}

		// The start screen's Customize button: the customisation scene, on its vehicle page.
		static void OpenCustomization()
		{
			Click("HUD/StartScreen/ButtonRow/Customization");
			// The customisation scene replaces the game scene: the Customization object appears
			// and GameManager goes away.
			Assert.True(Engine.StepUntil(() => GameObject.Find("Customization") != null && GameManager.instance == null));
			Engine.Steps(3);
			Assert.True(GameObject.Find("Canvas/VehicleScreen").activeInHierarchy);
		}

		static string Label(string path)
		{
			return GameObject.Find(path).GetComponent<Text>().text;
		}

		static void Click(string path)
		{
			// The path is the assertion message, naming the control that could not be clicked.
			Assert.True(PointerInput.Click(path), path);
			Engine.Step();
		}

		// The set tabs a screen made from its template (child 0).
		static void ClickTab(string row, int index)
		{
			// index + 1 skips the template at child 0.
			Assert.True(PointerInput.Click(GameObject.Find(row).transform.GetChild(index + 1).gameObject));
			Engine.Step();
		}

		// Browses a screen's set tabs and each set's items (Next) until the item of that label shows.
		static void Seek(string screen, string label)
		{
			// Minus one for the template.
			int tabs = GameObject.Find(screen + "/Tabs").transform.childCount - 1;
			for (int tab = 0; tab < tabs; tab++)
			{
				ClickTab(screen + "/Tabs", tab);
				string first = Label(screen + "/Item/IndexText");
				// 50 caps the browsing. When the index text comes back to the first item's, the
				// set has wrapped around.
				for (int item = 0; item < 50; item++)
				{
					// Only owned items are listed: never a buy or trial action.
					Assert.Null(GameObject.Find(screen + "/Selection/Actions/CoinBuy"));
					Assert.Null(GameObject.Find(screen + "/Selection/Actions/CashBuy"));
					Assert.Null(GameObject.Find(screen + "/Selection/Actions/Trial"));
					if (Label(screen + "/Item/Text") == label)
						return;
					Click(screen + "/Item/Next");
					if (Label(screen + "/Item/IndexText") == first)
						break;
				}
			}
			Assert.Fail(label + " not found on " + screen);
		}

		// Customize, the costume tab: browse by set, equip (saved), the crash-effect prop, Play: the run uses it.
		[Fact]
		public void CostumesBrowseBySetEquipSavedWithPropsAndUsedByTheNextRun()
		{
			ReturningPlayer();
			StartGameScene();
			GameData.SetCostumeUnlocked(10); // Phil's hamster-ball costume, set 9
			OpenCustomization();

			Click("Canvas/Main/TabAnchor0/Costumes");
			Assert.True(GameObject.Find("Canvas/CostumeScreen").activeInHierarchy);
			Assert.Null(GameObject.Find("Canvas/VehicleScreen"));
			CostumeItemInfo[] costumes = CostumeInfoSet.instance.data;
			Assert.Equal(costumes[0].label, Label("Canvas/CostumeScreen/Item/Text"));
			// 1/2 means item 1 of the first set's two owned costumes.
			Assert.Equal("1/2", Label("Canvas/CostumeScreen/Item/IndexText"));

			// Browse the first set: Anita's default costume; equip it (saved).
			Click("Canvas/CostumeScreen/Item/Next");
			Assert.Equal(costumes[1].label, Label("Canvas/CostumeScreen/Item/Text"));
			Click("Canvas/CostumeScreen/Selection/Actions/Equip");
			// Equipping a costume switches to its driver: costume 1 gives driver 1.
			Assert.Equal(1, GameData.GetDriver());
			Assert.NotNull(GameObject.Find("Canvas/CostumeScreen/Selection/Actions/Play"));

			// The second set's tab: the hamster-ball costume and its crash-effect preview.
			Seek("Canvas/CostumeScreen", costumes[10].label);
			Transform previews = GameObject.Find("Props/Costumes/CostumeProps/CrashEffectsPreview").transform;
			Assert.True(previews.Find("HamsterBall").gameObject.activeSelf);
			Assert.False(previews.Find("Bomb").gameObject.activeSelf);
			NoExceptionsLogged();

			// Equip and Play: back to the game scene, where the run starts with it.
			Click("Canvas/CostumeScreen/Selection/Actions/Equip");
			Click("Canvas/CostumeScreen/Selection/Actions/Play");
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.gameStarted));
			Assert.Equal(CrashEffect.Effect.HamsterBall, GameManager.instance.currentCrashEffect);
			// Costume 10 belongs to driver 0, so equipping it switched the driver back, and the
			// saved data must hold this.
			SavedWith(() => GameData.GetDriver() == 0 && GameData.GetCostume(0) == 10);
		}

		// Customize opens on the vehicle tab: browse the owned cars by set, equip one; Home leaves with it.
		[Fact]
		public void VehiclesTabBrowsesOwnedCarsEquipsAndHomeLeavesWithIt()
		{
			ReturningPlayer();
			VehicleInfo[] vehicles = VehicleInfoSet.instance.data;
			// A plain car from car 0's set, owned only once it is unlocked below.
			VehicleInfo other = vehicles.First(v => v.index != 0 && v.set == vehicles[0].set && !v.special && !v.premium);
			StartGameScene();
			GameData.SetVehicleUnlocked(other.index);
			IronSource.MakeVideoAvailable("Trial", 1); // an ad is there, yet no listed car offers a trial
			OpenCustomization();

			Assert.Equal(vehicles[0].label, Label("Canvas/VehicleScreen/Item/Text"));
			Assert.NotNull(GameObject.Find("Canvas/VehicleScreen/Selection/Actions/Play"));
			Seek("Canvas/VehicleScreen", other.label);
			// The plinth shows the browsed car. true includes inactive children in the search.
			Assert.NotNull(GameObject.Find("Plinths/Vehicle/Car").GetComponentInChildren<Vehicle>(true));
			Click("Canvas/VehicleScreen/Selection/Actions/Equip");
			Assert.Equal(other.index, GameData.GetVehicle());

			Click("Canvas/Main/Home");
			Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null));
			// Home reloads the game scene with the equipped car but does not start a run.
			Assert.Same(other, GameManager.instance.playerVehicle.vehicleInfo);
			Assert.False(GameManager.gameStarted);
			NoExceptionsLogged();
			SavedWith(() => GameData.GetVehicle() == other.index);
		}

		// A pack bought from the page of a car in it: the page stays on that car, now 3/3 of the forest's cars
		// (was 2/2), and both pages set up their set tabs again.
		[Fact]
		public void APackBoughtInTheCustomisationSceneKeepsTheShownCarAndTheSetTabs()
		{
			ReturningPlayer();
			// The store's price for pack.forest, so the pack can be bought.
			File.WriteAllText(Path.Combine(dataFolder, "iap-prices.json"), "{\"currency\": \"EUR\", \"products\": {\"pack.forest\": {\"price\": 1.99}}}");
			VehicleInfo car = VehicleInfoSet.instance.GetData("vehicle_042"); // the forest pack holds it and vehicle_028
			StartGameScene();
			GameData.SetVehicleUnlocked(car.index);
			OpenCustomization();
			Seek("Canvas/VehicleScreen", car.label);
			// Before the purchase this car is the second of two owned forest cars.
			Assert.Equal("2/2", Label("Canvas/VehicleScreen/Item/IndexText"));

			Click("Canvas/VehicleScreen/Info/Note");
			UnityEngine.Purchasing.UnityPurchasing.ApproveNextPurchaseForTest("pack.forest");
			Click("Canvas/PackScreen/Buy");
			// 28 is the pack's other car. Once it is available, the purchase has gone through.
			Assert.True(Engine.StepUntil(() => GameData.GetVehicleAvailable(28)));
			Engine.Step();
			Assert.Equal(car.label, Label("Canvas/VehicleScreen/Item/Text"));
			Assert.Equal("3/3", Label("Canvas/VehicleScreen/Item/IndexText"));
			Click("Canvas/PackScreen/Back");
			// Browsing again, and then the costume tab, checks the set tabs that were rebuilt
			// after the purchase.
			Seek("Canvas/VehicleScreen", car.label);
			Click("Canvas/Main/TabAnchor0/Costumes");
			Seek("Canvas/CostumeScreen", CostumeInfoSet.instance.data[0].label);
			NoExceptionsLogged();
		}

		// The garage opens with the player's coins; its vehicle and costume tabs browse (drag) and equip; Home closes
		// it onto the start screen, which shows the chosen vehicle and costume; its Play drives them.
		[Fact]
		public void GarageTabsBrowseEquipAndPlay()
		{
			VehicleInfo[] vehicles = VehicleInfoSet.instance.data;
			StartGameScene();
			VehicleInfo other = vehicles.First(v => v.index != 0 && v.set == vehicles[0].set);
			GameData.SetVehicleUnlocked(other.index);
			// The worn costume, and another costume of the same driver that is unlocked so it can
			// be equipped.
			CostumeItemInfo worn = CostumeInfoSet.instance.data[GameData.GetCostume(GameData.GetDriver())];
			CostumeItemInfo costume = CostumeInfoSet.instance.data.First(c => c.driver == worn.driver && c.index != worn.index);
			GameData.SetCostumeUnlocked(costume.index);
			GameData.AddMissionCoins(120);
			Click("HUD/StartScreen/Garage");
			Engine.Steps(2);
			Assert.Equal(GameData.GetTotalCoinCount().ToString(), Label("HUD/GaragePanel/Main/Coins/Text"));

			Click("HUD/GaragePanel/Main/Screens/Vehicles");
			Assert.True(GameObject.Find("HUD/GaragePanel/Vehicles").activeInHierarchy);
			Assert.Equal(vehicles[0].label, Label("HUD/GaragePanel/Vehicles/Item/Text"));
			Assert.NotNull(GameObject.Find("HUD/GaragePanel/Vehicles/Actions/Play"));
			// Each drag of -450 moves one item on. The loop is bounded by the car count, so a car
			// that never shows ends it and the next assertion fails.
			for (int i = 0; i < vehicles.Length && Label("HUD/GaragePanel/Vehicles/Item/Text") != other.label; i++)
				PointerInput.Drag("HUD/GaragePanel/Vehicles/DragInput", new Vector2(-450f, 0f));
			Assert.Equal(other.label, Label("HUD/GaragePanel/Vehicles/Item/Text"));
			Click("HUD/GaragePanel/Vehicles/Actions/Equip");
			Assert.Equal(other.index, GameData.GetVehicle());

			Click("HUD/GaragePanel/Main/Screens/Costumes");
			// The vehicle tab's object goes away when the costume tab opens.
			Assert.False(GameObject.Find("HUD/GaragePanel/Vehicles") != null);
			Assert.Equal(worn.label, Label("HUD/GaragePanel/Costumes/Item/Text"));
			for (int i = 0; i < 50 && Label("HUD/GaragePanel/Costumes/Item/Text") != costume.label; i++)
				PointerInput.Drag("HUD/GaragePanel/Costumes/DragInput", new Vector2(-450f, 0f));
			Click("HUD/GaragePanel/Costumes/Actions/Equip");
			var landing = GameManager.instance;
			Click("HUD/GaragePanel/Main/Screens/Home");
			// Something was chosen, so Home reloaded the game scene: a new GameManager shows it.
			Assert.True(Engine.StepUntil(() => GameManager.instance != landing && GameManager.instance != null && GameManager.instance.playerVehicle != null));
			Engine.Step();
			Assert.Same(other, GameManager.instance.playerVehicle.vehicleInfo);
			Assert.Equal(costume.index, GameManager.instance.playerVehicle.myDriver.GetComponent<Costume>().GetCostume());

			// Nothing chosen: Home only closes the garage.
			landing = GameManager.instance;
			Click("HUD/StartScreen/Garage");
			Click("HUD/GaragePanel/Main/Screens/Home");
			Engine.Steps(2);
			Assert.Null(GameObject.Find("HUD/GaragePanel"));
			Assert.Same(landing, GameManager.instance);
			Click("HUD/StartScreen/ButtonRow/Start/Play");
			Assert.True(Engine.StepUntil(() => GameManager.gameStarted));
			Assert.Same(other, GameManager.instance.playerVehicle.vehicleInfo);
			NoExceptionsLogged();
		}

		// The garage lists each set's cars by tier: the plain ones, then the premium, then the special ones.
		[Fact]
		public void TheGarageListsEachSetsCarsByTier()
		{
			VehicleInfo[] vehicles = VehicleInfoSet.instance.data;
			VehicleInfo premium = vehicles.First(v => v.premium && !v.special);
			// A plain car placed after the premium one in the data, in the same set. The garage
			// still lists it first.
			VehicleInfo plain = vehicles.First(v => v.set == premium.set && !v.premium && !v.special && v.index > premium.index);
			StartGameScene();
			GameData.SetVehicleUnlocked(premium.index);
			GameData.SetVehicleUnlocked(plain.index);
			Click("HUD/StartScreen/Garage");
			Engine.Steps(2);
			Click("HUD/GaragePanel/Main/Screens/Vehicles");

			var listed = new System.Collections.Generic.List<string> { Label("HUD/GaragePanel/Vehicles/Item/Text") };
			for (int i = 0; i < 3; i++)
			{
				PointerInput.Drag("HUD/GaragePanel/Vehicles/DragInput", new Vector2(-450f, 0f));
				listed.Add(Label("HUD/GaragePanel/Vehicles/Item/Text"));
			}
			// Distinct folds repeated labels, so the check is on the order of the first three
			// different cars.
			Assert.Equal(new[] { vehicles[0].label, plain.label, premium.label }, listed.Distinct().Take(3));
		}

		// GameData's trial bookkeeping: three runs on the trial car, then back to the player's own.
		[Fact]
		public void TrialRunsAreCountedAndTheTrialEnds()
		{
			GameData.Load();
			Assert.False(GameData.IsTrial());
			// Car 7 becomes the current car for three runs.
			GameData.ActivateTrial(7);
			Assert.True(GameData.IsTrial());
			Assert.Equal(7, GameData.GetVehicle());
			Assert.Equal(3, GameData.GetTrialRunsRemaining());
			// Each ApplySessionStats counts one run. After the third the trial ends and the
			// default car returns.
			for (int run = 0; run < 3; run++)
				GameData.ApplySessionStats();
			Assert.False(GameData.IsTrial());
			Assert.True(GameData.IsTrialComplete());
			Assert.Equal(GameData.DEFAULT_VEHICLE, GameData.GetVehicle());
			// Clearing the trial car resets the complete flag.
			GameData.ClearTrialVehicle();
			Assert.False(GameData.IsTrialComplete());
		}

		// The in-game offer would pick an unowned store car, but the code keeps trials switched off: a run
		// from the start screen crashes, ends, and the end of the run goes to game over, not the trial screen.
		[Fact]
		public void InGameTrialOfferStaysOffAtTheEndOfARun()
		{
			StartGameScene();
			GameData.SetPresentCollected(); // no present due: the end of the run reaches the trial offer's turn
			Click("HUD/StartScreen/ButtonRow/Start/Play");
			DriveAndCrash(40);
			Click("HUD/CrashScreen/EndButton");

			Assert.True(Engine.StepUntil(() => HUDManager.instance.GetCurrentScreen() == HUDManager.Screen.GameOver, 60, 0.1f));
			// An offer can still be set up, yet the end of the run started no trial.
			Assert.True(VehicleTrialScreen.SetupTrialOffer());
			Assert.False(GameData.IsTrial());
			NoExceptionsLogged();
		}

		// The trial screen, when shown: accepting starts the trial runs and closes the offer.
		[Fact]
		public void TrialScreenAcceptStartsTheTrialAndRaisesClosed()
		{
			ReturningPlayer();
			StartGameScene();
			int closed = 0;
			System.Action onClosed = () => closed++;
			VehicleTrialScreen.onTrialClosed += onClosed;
			try
			{
				Assert.True(VehicleTrialScreen.SetupTrialOffer());
				HUDManager.instance.GoToScreen(HUDManager.Screen.VehicleTrial);
				Engine.Step();
				string car = Label("HUD/VehicleTrialScreen/Footer/Text");
				Click("HUD/VehicleTrialScreen/Accept");
				Assert.Equal(1, closed);
				Assert.True(GameData.IsTrial());
				// The footer shows the trial car's label in upper case.
				Assert.Equal(car, VehicleInfoSet.instance.data[GameData.GetTrialVehicle()].label.ToUpper());
				Assert.True(Engine.StepUntil(() => GameManager.instance != null && GameManager.instance.playerVehicle != null));
				Assert.Equal(GameData.GetTrialVehicle(), GameManager.instance.playerVehicle.vehicleInfo.index);

				// Customize while the trial car (not owned, so not listed) is driven, and a costume not owned asked
				// for (as a car's "comes with" note does): each page opens on a set of its own instead.
				Engine.Step();
				OpenCustomization();
				// Only the item number before the slash is checked: the page opened on the first
				// item of a set.
				Assert.Equal("1", Label("Canvas/VehicleScreen/Item/IndexText").Split('/')[0]);
				CostumeScreen.showThisCostume = 3;
				Click("Canvas/Main/TabAnchor0/Costumes");
				Assert.Equal("1", Label("Canvas/CostumeScreen/Item/IndexText").Split('/')[0]);
				NoExceptionsLogged();
			}
			finally
			{
				VehicleTrialScreen.onTrialClosed -= onClosed;
			}
		}
	}
}
