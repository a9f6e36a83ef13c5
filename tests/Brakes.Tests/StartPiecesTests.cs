using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// A tile of the IAP shop's kind, filled through FilledGraphicItem's Graphic.Set.
class TestTile : FilledGraphicItem
{
	/// <summary>
	/// Label and Icon are found by path under root, so the tile's children must carry these names.
	/// </summary>
	public TestTile(Transform root) : base(root)
	{
		AddGraphic(root.Get<Text>("Label"));
		AddGraphic(root.Get<Image>("Icon"));
	}

	public void Fill(string label, Sprite icon)
	{
		FillGraphics(label, icon);
	}
}

namespace Brakes.Tests
{
	// The start's small pieces: deep links, the fader, the UI extension methods and the gamepad.
	public class StartPiecesTests : EngineTest
	{
		/// <summary>
		/// 0.125 is exact in float, so four frames add to exactly 0.5 s and the halfway and end
		/// values below come out exact.
		/// </summary>
		const float Frame = 0.125f;

		/// <summary>
		/// A RectTransform so UI components fit. SetParent with false keeps the local values, so
		/// anchors and positions set later are relative to the parent.
		/// </summary>
		static T Child<T>(Transform parent, string name) where T : Component
		{
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			return go.AddComponent<T>();
		}

		[Fact]
		public void DeepLinksRunAtOnceOrWaitForTheirHandler()
		{
			var seen = new List<string>();
			DeepLinks.RegisterDeeplinkHandler("test-now", (path, args) => seen.Add("now:" + path + ":" + args["token"]));

			// True means a handler ran the link at once.
			Assert.True(DeepLinks.ExecuteDeeplink("test-now", "42", new Dictionary<string, object> { { "token", "abc" } }));
			Assert.Equal(new[] { "now:42:abc" }, seen);

			// No handler yet: the link waits, through any number of checks, and runs once when one comes.
			Assert.False(DeepLinks.ExecuteDeeplink("test-later", "red", null));
			// With no handler, a check leaves the link waiting and runs nothing.
			DeepLinks.DoDeepPendingDeeplinks();
			Assert.Single(seen);
			// Registering runs the waiting link at once. A null argument dictionary reaches the
			// handler as an empty one, hence the count of 0.
			DeepLinks.RegisterDeeplinkHandler("test-later", (path, args) => seen.Add("later:" + path + ":" + args.Count));
			Assert.Equal(new[] { "now:42:abc", "later:red:0" }, seen);
			// A link that has run is no longer pending, so a later check adds nothing.
			DeepLinks.DoDeepPendingDeeplinks();
			Assert.Equal(2, seen.Count);
		}

		[Fact]
		public void FaderCoversAndUncoversOverFramesThenCallsBack()
		{
			var curtain = Fader.instance.GetComponentInChildren<CanvasGroup>();
			Assert.Equal(0f, curtain.alpha);
			int done = 0;

			// Ignoring the time scale: it fades even while the game is paused.
			Time.timeScale = 0f;
			// 0.5 s on real time: after two frames (0.25 s) the curtain is about halfway, and
			// after five it has passed the end, so alpha is 1 and the callback has run once.
			Fader.instance.FadeOut(0.5f, true, () => done++);
			Engine.Steps(2, Frame);
			Assert.InRange(curtain.alpha, 0.2f, 0.8f);
			Assert.Equal(0, done);
			Engine.Steps(3, Frame);
			Assert.Equal(1f, curtain.alpha);
			Assert.Equal(1, done);
			// While covered, the curtain takes the pointer's raycasts, so the screen below gets no
			// clicks.
			Assert.True(curtain.blocksRaycasts);

			// On game time: nothing moves while paused; the callback may start the next fade.
			bool uncovered = false;
			// 0.25 s on game time: four frames at time scale 0 leave the curtain covered. The
			// callback starts a zero-length fade of its own.
			Fader.instance.FadeIn(0.25f, false, () => Fader.instance.FadeIn(0f, false, () => uncovered = true));
			Engine.Steps(4, Frame);
			Assert.Equal(1f, curtain.alpha);
			Time.timeScale = 1f;
			// Once time runs again, three frames cover the 0.25 s fade and the zero-length fade
			// its callback started.
			Engine.Steps(3, Frame);
			Assert.Equal(0f, curtain.alpha);
			Assert.True(uncovered);
			Assert.False(curtain.blocksRaycasts);
			// The first fade's callback is not called again by the later fades.
			Assert.Equal(1, done);
			NoExceptionsLogged();
		}

		[Fact]
		public void UiExtensionsFillFindAndWireAsTheScreensUseThem()
		{
			var root = new GameObject("Tile", typeof(RectTransform)).transform;
			var label = Child<Text>(root, "Label");
			var icon = Child<Image>(root, "Icon");
			var button = root.gameObject.AddComponent<Button>();
			// Count sits two levels under Icon, so Get is checked on a path across levels.
			var count = Child<Text>(Child<RectTransform>(icon.transform, "Count"), "Text");

			// Get<T>: by path, or on the object itself.
			Assert.Same(count, root.Get<Text>("Icon/Count/Text"));
			// With no path, Get looks on root itself.
			Assert.Same(button, root.Get<Button>());

			// FilledGraphicItem fills a Text with a string and an Image with a sprite.
			var sprite = new Sprite { name = "Coins" };
			new TestTile(root).Fill("500 coins", sprite);
			Assert.Equal("500 coins", label.text);
			Assert.Same(sprite, icon.sprite);
			count.Set("x3");
			Assert.Equal("x3", count.text);

			// Button.Set: the action is the button's only listener.
			int first = 0, second = 0;
			button.Set(() => first++);
			// The second Set replaces the first listener rather than adding to it, so first stays
			// 0.
			button.Set(() => second++);
			button.onClick.Invoke();
			Assert.Equal(new[] { 0, 1 }, new[] { first, second });

			// SetActiveContent hides what has nothing to show.
			icon.SetActiveContent(null);
			// An empty string counts as nothing to show, as a null sprite does.
			label.SetActiveContent("");
			Assert.False(icon.gameObject.activeSelf);
			Assert.False(label.gameObject.activeSelf);
			icon.SetActiveContent(sprite);
			label.SetActiveContent("Hat");
			Assert.True(icon.gameObject.activeSelf && label.gameObject.activeSelf);

			// EnableOnly: PowerupSelectScreen's state objects, one shown at a time.
			var states = new[] { new GameObject("Buy"), new GameObject("Use"), new GameObject("Equipped") };
			states.EnableOnly(2);
			Assert.Equal(new[] { false, false, true }, states.Select(s => s.activeSelf).ToArray());
		}

		[Fact]
		public void ShuffleAndRandomElementFollowTheSeed()
		{
			var items = Enumerable.Range(0, 20).ToArray();
			Random.InitState(7);
			items.Shuffle();
			var again = Enumerable.Range(0, 20).ToArray();
			Random.InitState(7);
			again.Shuffle();
			Assert.Equal(items, again);
			// Twenty items make an unchanged order after a shuffle unlikely, and seed 7 fixes the
			// outcome, so the check is deterministic.
			Assert.NotEqual(Enumerable.Range(0, 20), items);
			// Shuffle only reorders: sorted again, the items are the original range.
			Assert.Equal(Enumerable.Range(0, 20), items.OrderBy(i => i));
			Assert.Contains(items.RandomElement(), items);
			// An empty array gives default(int), 0, with no exception.
			Assert.Equal(0, new int[0].RandomElement());
		}

		[Fact]
		public void CenterOnScrollsAnItemToTheMiddleWithinTheContent()
		{
			var view = new GameObject("Scrollview", typeof(RectTransform));
			var viewRect = (RectTransform)view.transform;
			viewRect.anchorMin = viewRect.anchorMax = new Vector2(0.5f, 0.5f);
			viewRect.sizeDelta = new Vector2(100, 100);
			var scroll = view.AddComponent<ScrollRect>();
			var content = Child<RectTransform>(viewRect, "Content");
			content.anchorMin = content.anchorMax = content.pivot = new Vector2(0.5f, 1f);
			content.sizeDelta = new Vector2(100, 1000);
			scroll.content = content;
			scroll.horizontal = false;
			scroll.vertical = true;
			var middle = Child<RectTransform>(content, "Middle");
			middle.anchorMin = middle.anchorMax = new Vector2(0.5f, 1f);
			middle.anchoredPosition = new Vector2(0, -500);
			var last = Child<RectTransform>(content, "Last");
			last.anchorMin = last.anchorMax = new Vector2(0.5f, 1f);
			last.anchoredPosition = new Vector2(0, -980);

			scroll.CenterOn(middle.position);
			// The view's middle is 50 below its top and Middle is 500 below the content's top, so
			// centering moves the content up 450.
			Assert.Equal(0f, viewRect.InverseTransformPoint(middle.position).y, 3);

			// The last item can't come to the middle: the content's end stops at the view's end.
			scroll.CenterOn(last.position);
			// Centering Last would need the content moved up 980 − 50 = 930, but it can move only
			// 1000 − 100 = 900 before its end meets the view's end; it stops there, at the bottom
			// (normalized 0).
			Assert.Equal(900f, content.anchoredPosition.y, 3);
			Assert.Equal(0f, scroll.verticalNormalizedPosition, 3);
		}

		[Fact]
		public void BackButtonDismissesAPopupAndGivesBackTheScreensSelection()
		{
			var events = new GameObject("EventSystem").AddComponent<EventSystem>();
			var screenButton = new GameObject("Back", typeof(RectTransform)).AddComponent<Button>();
			var popupObj = new GameObject("Popup", typeof(RectTransform));
			popupObj.SetActive(false);
			var popup = popupObj.AddComponent<PopupDialog>();
			popup.firstSelected = Child<Button>(popupObj.transform, "Ok");

			// Input is static: reset even on failure, so no pressed key carries into later tests.
			try
			{
				PlayWithController(events, screenButton, popup, popupObj);
			}
			finally
			{
				Input.ResetInputAxes();
			}
		}

		void PlayWithController(EventSystem events, Button screenButton, PopupDialog popup, GameObject popupObj)
		{
			// Playing with a controller: the screen's first button is selected, then the popup's.
			int closedWith = -1;
			// A joystick button switches to controller use; a step lets Gamepad notice it.
			Input.PressKey(KeyCode.JoystickButton0);
			Engine.Step(Frame);
			Assert.True(Gamepad.UsingGamepad());
			Gamepad.SetFirstButtonForNavigation(screenButton);
			Assert.Same(screenButton.gameObject, events.currentSelectedGameObject);
			popup.Show(result => closedWith = result);
			// Show moves the selection to the popup's first button. The screen's selection comes
			// back when the popup closes.
			Assert.Same(popup.firstSelected.gameObject, events.currentSelectedGameObject);
			Engine.Step(Frame);
			Assert.True(popupObj.activeSelf);

			// Android's back key is the gamepad's BACK, as is the controller's B.
			Input.TapKey(KeyCode.Escape);
			// The back key reads as BACK, not ACTION, within the frame of the tap.
			Assert.True(Gamepad.GetButtonDown(Gamepad.Button.BACK));
			Assert.False(Gamepad.GetButtonDown(Gamepad.Button.ACTION));
			Engine.Step(Frame);
			Assert.False(popupObj.activeSelf);
			Assert.Equal(0, closedWith);
			Assert.Same(screenButton.gameObject, events.currentSelectedGameObject);

			// Shown with no callback, the popup still closes, here on the controller's B.
			popup.Show();
			Engine.Step(Frame);
			Input.TapKey(KeyCode.JoystickButton1);
			Engine.Step(Frame);
			Assert.False(popupObj.activeSelf);
		}
	}
}
