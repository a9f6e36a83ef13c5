/*
 * Reads the game's theme, shop, driver and milestone catalogues and checks them with the game's
 * own code. It also covers objects that turn on or off with the current theme, and costume
 * previews. ThemedObject gives an inactive object a ThemeEnableObject. When the test activates it,
 * that component checks the object against the theme that is current at that moment.
 */
using System;
using UnityEngine;
using Xunit;

namespace Brakes.Tests
{
	// The game's catalogues on their real assets (src/Resources/Brakes), through the game's code that reads them.
	public class CatalogueTests : EngineTest
	{
		static GameObject ThemedObject(Func<ThemeSelectObject.ThemeSelectBool> states)
		{
			// Kept inactive while the states are assigned, so the theme check only happens when
			// the test calls SetActive(true).
			var go = new GameObject("Themed");
			go.SetActive(false);
			go.AddComponent<ThemeEnableObject>().themeEnableStates = states();
			return go;
		}

		[Fact]
		public void ThemeSelectObjectsFollowTheCurrentThemeOfTheThemeSet()
		{
			// ThemeSelectObject lists its 14 themes in the order of the theme set; a wrong count falls back to the first.
			Assert.Equal(14, ThemeInfoSet.instance.data.Length);
			Assert.All(ThemeInfoSet.instance.data, theme => Assert.IsType<BrakesThemeInfo>(theme));
			Assert.Equal("themename.xmas", ((BrakesThemeInfo)ThemeInfoSet.instance.data[6]).themeUIname);

			// Index 6 is the xmas theme checked above, so an xmas-only object stays active.
			ThemeInfo.SetTheme(6);
			Assert.Same(ThemeInfoSet.instance.data[6], ThemeInfo.current);
			var xmasOnly = ThemedObject(() => new ThemeSelectObject.ThemeSelectBool { xmas = true });
			xmasOnly.SetActive(true);
			Assert.True(xmasOnly.activeSelf);

			// Under theme 13 the string set gives its outback path, not the forest one.
			ThemeInfo.SetTheme(13);
			var paths = new ThemeSelectObject.ThemeSelectString { outback = "Props/Outback", failyFields = "Props/Forest" };
			Assert.Equal("Props/Outback", paths.result);

			// Under theme 0 the same xmas-only setup is switched off again as soon as it is
			// activated.
			ThemeInfo.SetTheme(0);
			var again = ThemedObject(() => new ThemeSelectObject.ThemeSelectBool { xmas = true });
			again.SetActive(true);
			Assert.False(again.activeSelf);
		}

		[Fact]
		public void ThemeChoiceIsKeptAsAPreferenceAndUnknownThemesFallBackToTheFirst()
		{
			ThemeInfo.SetThemePreference(9);
			Assert.Equal(9, PlayerPrefs.GetInt("ThemePreference", -1));

			// An index past the 14 themes falls back to 0, and a negative preference is stored as
			// 0.
			ThemeInfo.SetTheme(99);
			Assert.Equal(0, ThemeInfo.currentIndex);
			ThemeInfo.SetThemePreference(-3);
			Assert.Equal(0, PlayerPrefs.GetInt("ThemePreference", -1));
		}

		[Fact]
		public void ShopItemsHoldWhatGameDataApplies()
		{
			var shop = ShopItemDataSet.instance;
			// The non-consumables GameData knows by id.
			foreach (var id in new[] { "brakes.removeads", "fb.doubler.1", "fb.doublerdistance.1" })
				Assert.False(shop.GetItem(id).consumable);
			Assert.Null(shop.GetItem("no.such.product"));

			// Every consumable gives something; a pack gives its items.
			foreach (ShopItemDataSet.ShopItemData.ConsumableType type in Enum.GetValues(typeof(ShopItemDataSet.ShopItemData.ConsumableType)))
				if (type != ShopItemDataSet.ShopItemData.ConsumableType.NONE)
					Assert.Contains(shop.data, item => item.consumable && item.type == type);
			// Array.Find would return null if there were no pack, but the loop above has already
			// shown that a PACK consumable exists.
			var pack = Array.Find(shop.data, item => item.type == ShopItemDataSet.ShopItemData.ConsumableType.PACK);
			Assert.NotEmpty(pack.packItems);
			Assert.All(pack.packItems, item => Assert.True(item.value > 0));
			Assert.NotEmpty(shop.flyerMileTiers);
		}

		[Fact]
		public void DriverSetHasTheTwoRidersAndMilestoneRangesExcludeTheirStart()
		{
			Assert.Equal(2, DriverInfoSet.instance.data.Length);

			// MapMilestoneInfoSet.GetMilestonesInRange(applied, travelled): a milestone already applied is not given again.
			Assert.False(MathS.Within(500, 500, 1500));
			Assert.True(MathS.Within(1500, 500, 1500));
			Assert.False(MathS.Within(1501, 500, 1500));
		}

		[Fact]
		public void PreviewObjectsTurnOnlyWhileInteractibleAndGoWhenReleased()
		{
			var go = new GameObject("Preview");
			var preview = go.AddComponent<CostumePreviewObject>();
			var turner = go.AddComponent<Animator>();
			preview.interactionControls = new Behaviour[] { turner };

			// SetInteractible switches every behaviour in interactionControls on or off together.
			preview.SetInteractible(false);
			Assert.False(turner.enabled);
			preview.SetInteractible(true);
			Assert.True(turner.enabled && preview.interactible);

			preview.Release();
			// Release destroys the object; after one step, Unity-style null comparison reports it
			// as gone.
			Engine.Step(0.1f);
			Assert.True(go == null);
		}
	}
}
