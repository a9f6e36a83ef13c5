/*
 * Drives each dialog class against its view prefab from Resources/Brakes/UI/Dialogs, placed in a
 * fresh canvas after the game has started from scene 0. A test instantiates the view it needs,
 * shows content through the dialog's own code, then clicks with PointerInput or steps frames and
 * checks texts, visibility and the result handed back. It covers PopupDialog through InfoPopup,
 * DynamicDialog with a server-style popup and its remote image, TimedDynamicDialog's countdown and
 * timeout, and OfferPopupController's turn order in the HUD's dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The dialogs, through their own code, on the views under Resources/Brakes/UI/Dialogs that the screens hold.
	public class DialogTests : EngineTest
	{
		/// <summary>
		/// Canvas named "Canvas" at the scene root, so click paths such as
		/// "Canvas/ConfirmPopup/..." find the views under it.
		/// </summary>
		readonly Transform canvas;

		public DialogTests()
		{
			// From the start, so Global is there to run DownloadCache's downloads.
			SceneManager.LoadScene(0);
			// Waits for the game scene, build index 1.
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
			canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>().transform;
		}

		// The dialog's view, where a screen holds it under the name the screen finds it by.
		GameObject View(string prefab, string name)
		{
			// The given name replaces the "(Clone)" name that Instantiate gives, so the path
			// lookups match; the prefab starts inactive until a dialog shows it.
			var view = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Brakes/UI/Dialogs/" + prefab), canvas);
			view.name = name;
			Assert.False(view.activeSelf);
			return view;
		}

		static string TextAt(GameObject view, string path)
		{
			// Find returns null for a wrong path, so the GetComponent call throws and fails the
			// test.
			return view.transform.Find(path).GetComponent<Text>().text;
		}

		[Fact]
		public void PopupDialogShowsItsMessageAndClosesWithThePressedButtonsResult()
		{
			var confirm = View("ConfirmPopup", "ConfirmPopup");
			var info = View("InfoPopup", "InfoPopup");
			int result = -1, dismissed = -1;
			// A static event; removed in finally so later tests don't keep this handler.
			Action<PopupDialog, int, float> onDismiss = (popup, r, duration) => dismissed = r;
			PopupDialog.onPopupDismiss += onDismiss;
			try
			{
				// As the vehicle shop asks before spending coins.
				new InfoPopup(confirm.transform).Show(Translation.Format("common.buythisforcoins", "Sedan", 500), r => result = r);
				// A frame is stepped after Show before the view is checked.
				Engine.Step();
				Assert.True(confirm.activeSelf);
				Assert.True(PopupDialog.anInstanceIsActive);
				Assert.Equal("Buy the Sedan for 500 coins?", TextAt(confirm, "Dialog/Message"));
				// Yes reports 1, both to the callback and to onPopupDismiss.
				Assert.True(PointerInput.Click("Canvas/ConfirmPopup/Dialog/Options/Yes"));
				Assert.Equal(1, result);
				Assert.Equal(1, dismissed);
				Assert.False(confirm.activeSelf);
				Assert.False(PopupDialog.anInstanceIsActive);

				new InfoPopup(info.transform).Show("Not enough coins", r => result = r);
				Engine.Step();
				Assert.Equal("Not enough coins", TextAt(info, "Dialog/Message"));
				// The info popup's only button, Ok, reports 0.
				Assert.True(PointerInput.Click("Canvas/InfoPopup/Dialog/Options/Ok"));
				Assert.Equal(0, result);
				Assert.False(info.activeSelf);

				// Back pressed while the closing animation plays keeps the chosen result.
				var animated = View("ConfirmPopup", "Animated");
				// The Animator gives the view a closing animation; DisableSelf is sent by hand as
				// the animation's end, with Escape pressed in between.
				animated.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
				new InfoPopup(animated.transform).Show("Sure?", r => result = r);
				Engine.Step();
				Assert.True(PointerInput.Click("Canvas/Animated/Dialog/Options/Yes"));
				Input.TapKey(KeyCode.Escape);
				Engine.Step();
				animated.SendMessage("DisableSelf");
				Assert.Equal(1, result);
				Assert.Equal(1, dismissed);
			}
			finally
			{
				PopupDialog.onPopupDismiss -= onDismiss;
			}
			NoExceptionsLogged();
		}

		[Fact]
		public void DynamicDialogShowsAServerPopupWithItsRemoteImageAndReportsTheChosenButton()
		{
			var view = View("DynamicDialog", "DynamicDialog");
			// A file URI to the served icon, so the image loads without a running server.
			var icon = new Uri(Path.Combine(AppContext.BaseDirectory, "Data", "Server", "images", "icon.png")).AbsoluteUri;
			var popup = new DraranorMessages.Popup();
			// The second label's "t9n:" prefix is resolved through Translation, as the check on
			// Button1 shows.
			Assert.True(popup.Parse("{\"header\": \"New theme\", \"body\": \"The desert is open.\", \"image\": {\"url\": \"" + icon + "\"},"
				+ " \"buttons\": [{\"label\": \"Later\"}, {\"label\": \"t9n:popup.okay\"}]}"));
			int result = -1;
			bool closed = false;
			popup.onClose = () => closed = true;

			var dialog = new DynamicDialog(view.transform);
			dialog.Show(popup, r => result = r);
			Assert.True(dialog.active);
			Assert.Equal("New theme", TextAt(view, "Dialog/Header/Text"));
			Assert.Equal("The desert is open.", TextAt(view, "Dialog/Content/Text"));
			Assert.Equal("Later", TextAt(view, "Dialog/Options/Button0/Text"));
			Assert.Equal(Translation.Get("popup.okay"), TextAt(view, "Dialog/Options/Button1/Text"));

			// The image comes from its address through the message image cache, and is kept there.
			var image = view.transform.Find("Dialog/Content/ImageField/Image").GetComponent<Image>();
			// Polls with a 2 ms sleep per frame, up to 2000.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(2); return image.sprite != null; }, 2000));
			Assert.True(image.enabled && image.gameObject.activeInHierarchy);
			// The SDF image stays disabled; the plain Image shows the sprite.
			Assert.False(view.transform.Find("Dialog/Content/ImageField/SDF").GetComponent<Image>().enabled);
			Assert.Equal(8f, image.sprite.rect.width);
			// The image was kept in the message image cache as one file.
			Assert.Equal(1, DraranorMessages.imageCache.FileCount);

			Assert.True(PointerInput.Click("Canvas/DynamicDialog/Dialog/Options/Button1"));
			Assert.Equal(1, result);
			Assert.True(closed);
			Assert.False(dialog.active);

			// One option: the second button is hidden.
			dialog.Show("Error", "Try again later.", r => result = r, "OK");
			Assert.False(view.transform.Find("Dialog/Options/Button1").gameObject.activeSelf);
			Assert.False(view.transform.Find("Dialog/Content/ImageField").gameObject.activeSelf);
			Assert.True(PointerInput.Click("Canvas/DynamicDialog/Dialog/Options/Button0"));
			Assert.Equal(0, result);
			NoExceptionsLogged();
		}

		[Fact]
		public void TimedDynamicDialogShowsItsTextsAndClosesItselfWhenTheTimeRunsOut()
		{
			var view = View("TimedDynamicDialog", "TimedDynamicDialog");
			var dialog = new TimedDynamicDialog(view.transform);
			// 5 cannot be confused with the 1, 0 or -1 a dialog reports.
			int result = 5;
			dialog.Show("Free coins", "Watch a video for 50 coins?", null, false, r => result = r, 3f, "No thanks", "Watch");
			Assert.True(dialog.active);
			Assert.Equal("Free coins", TextAt(view, "Dialog/Header/Text"));
			Assert.Equal("Watch a video for 50 coins?", TextAt(view, "Dialog/Content/Text"));
			Assert.Equal("No thanks", TextAt(view, "Dialog/Options/Dismiss/Text"));
			Assert.Equal("Watch", TextAt(view, "Dialog/Options/Confirm/Text"));

			// 11 steps of 0.25 s make 2.75 s, under the 3 s limit; two more make 3.25 s, so the
			// dialog closes itself and reports -1.
			Engine.Steps(11, 0.25f);
			Assert.True(dialog.active);
			Assert.Equal(5, result);
			Engine.Steps(2, 0.25f);
			Assert.False(dialog.active);
			Assert.Equal(-1, result);
			NoExceptionsLogged();
		}

		[Fact]
		public void TimedPopupDialogCountsDownAndItsButtonsReportConfirmOrDismiss()
		{
			var view = View("TimedDynamicDialog", "TimedPopup");
			var dialog = new TimedDynamicDialog(view.transform);
			int result = 5;
			dialog.Show("Revive", "Keep going?", null, false, r => result = r, 4f, "No", "Yes");

			// After 5 steps of 0.25 s, 1.25 s of 4 have passed: 2.75 s remain, shown as "3", and
			// the fill is 2.75 / 4 = 0.6875.
			Engine.Steps(5, 0.25f);
			Assert.Equal("3", TextAt(view, "Dialog/Timer/Text"));
			Assert.Equal(0.6875f, view.transform.Find("Dialog/Timer").GetComponent<Image>().fillAmount, 3);
			// Confirm reports 1 and Dismiss reports 0; either one hides the view.
			Assert.True(PointerInput.Click("Canvas/TimedPopup/Dialog/Options/Confirm"));
			Assert.Equal(1, result);
			Assert.False(view.activeSelf);

			dialog.Show("Revive", "Keep going?", null, false, r => result = r, 4f, "No", "Yes");
			Engine.Step();
			Assert.True(PointerInput.Click("Canvas/TimedPopup/Dialog/Options/Dismiss"));
			Assert.Equal(0, result);
			Assert.False(view.activeSelf);
			NoExceptionsLogged();
		}

		// Offers take turns in the start screen's dialog (OfferPopupController, called as the start screen would):
		// the least-viewed eligible offer first, the other next; an ineligible one never, one in its cool-off not again.
		[Fact]
		public void OffersTakeTurnsInTheStartScreensDialog()
		{
			// Resets the singleton so offers from other tests don't take part.
			typeof(OfferPopupController).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
			bool saleOn = true;
			Func<string, DraranorMessages.Popup> offer = head => new DraranorMessages.Popup { head = head, buttons = new[] { new DraranorMessages.Popup.ButtonInfo("OK") } };
			OfferPopupController.AddOffer("sale", offer("Sale"), () => saleOn);
			OfferPopupController.AddOffer("coins", offer("Coins"), () => true);
			OfferPopupController.AddOffer("never", offer("Never"), () => false);
			// Requires show to report true, reads the HUD dialog's header, then closes the dialog
			// with Button0 so the next offer can be shown.
			Func<Func<bool>, string> shown = show =>
			{
				Assert.True(show());
				string head = GameObject.Find("HUD/DynamicDialog/Dialog/Header/Text").GetComponent<Text>().text;
				Assert.True(PointerInput.Click("HUD/DynamicDialog/Dialog/Options/Button0"));
				return head;
			};
			Func<bool> showAnOffer = () => OfferPopupController.ShowAnOffer();

			// Both offers start with no views, so either may come first; sorting compares them as
			// a set, and "never" is ineligible.
			Assert.Equal(new[] { "Coins", "Sale" }, new[] { shown(showAnOffer), shown(showAnOffer) }.OrderBy(h => h));
			saleOn = false;
			Assert.Equal("Coins", shown(showAnOffer));
			saleOn = true;
			// Views are now Coins 2 and Sale 1, so Sale, the least viewed, comes next.
			Assert.Equal("Sale", shown(showAnOffer));

			// Shown with its cool-off started (by the caller or by the default popup), the least-viewed offer waits while the others take their turn.
			OfferPopupController.AddOffer("daily", offer("Daily"), () => true, 3600f);
			// Here the caller shows the popup itself with DraranorMessages.ShowPopup and the
			// cool-off still starts.
			Assert.Equal("Daily", shown(() => OfferPopupController.ShowAnOffer(o => DraranorMessages.ShowPopup(o.popup))));
			Assert.NotEqual("Daily", shown(showAnOffer));
			OfferPopupController.AddOffer("weekly", offer("Weekly"), () => true, 3600f);
			Assert.Equal("Weekly", shown(showAnOffer));
			// Weekly, shown once through the default path, is in its cool-off and is passed over.
			Assert.NotEqual("Weekly", shown(showAnOffer));
			NoExceptionsLogged();
		}
	}
}
