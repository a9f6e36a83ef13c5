/*
 * Drives tween components with steps of 0.125 s, a quarter of the 0.5 s duration, so positions
 * land on exact fractions of the path. A tween starts playing when its GameObject is enabled. Once
 * stops at to and fires onEnd once, Loop wraps around, and PingPong turns back. TweenSet.Show
 * activates a panel loaded from Resources and fades its CanvasGroup in. Hide fades it out and
 * deactivates it. Each fires its event and the one-shot callback passed in.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Brakes.Tests
{
	// Tweens driven over frames by the TweenManager they create, and TweenSet's Show/Hide.
	public class TweenTests : EngineTest
	{
		const float Frame = 0.125f;

		static TweenPosition Slide(TweenMode mode)
		{
			var go = new GameObject("Slider");
			// Kept inactive so the tween cannot start before the test sets its mode and hooks its
			// listeners.
			go.SetActive(false);
			var tween = go.AddComponent<TweenPosition>();
			tween.from = new Vector3(0, 0, 0);
			tween.to = new Vector3(10, 4, 0);
			tween.duration = 0.5f;
			tween.mode = mode;
			return tween;
		}

		[Fact]
		public void TweenPositionPlaysOnEnableAndStopsAtItsEnd()
		{
			var tween = Slide(TweenMode.Once);
			int ends = 0;
			tween.onEnd.AddListener(() => ends++);
			tween.gameObject.SetActive(true);
			Assert.True(tween.isPlaying);

			Engine.Steps(2, Frame);
			// Two frames are 0.25 s, half of 0.5 s, so the tween is halfway from (0,0,0) to
			// (10,4,0), at (5,2,0).
			Assert.Equal(new Vector3(5, 2, 0), tween.transform.localPosition);
			Assert.Equal(0, ends);

			Engine.Steps(2, Frame);
			Assert.Equal(new Vector3(10, 4, 0), tween.transform.localPosition);
			Assert.Equal(1, ends);
			Assert.False(tween.isPlaying);

			Engine.Steps(3, Frame);
			Assert.Equal(1, ends);
			Assert.Equal(new Vector3(10, 4, 0), tween.transform.localPosition);
		}

		[Fact]
		public void LoopingModesWrapOrTurnBack()
		{
			var loop = Slide(TweenMode.Loop);
			var pingPong = Slide(TweenMode.PingPong);
			int loopEnds = 0, pongBegins = 0;
			loop.onEnd.AddListener(() => loopEnds++);
			pingPong.onBegin.AddListener(() => pongBegins++);
			loop.gameObject.SetActive(true);
			pingPong.gameObject.SetActive(true);
			// Reset here so that only onBegin calls from the frames below are counted.
			pongBegins = 0;

			Engine.Steps(5, Frame);
			Assert.Equal(1, loopEnds);
			// Five frames are 0.625 s. The loop ends once at 0.5 s and wraps to 0.125 s, giving x
			// 2.5. Ping-pong turns at 0.5 s and runs back 0.125 s, giving x 10 − 2.5 = 7.5.
			Assert.Equal(2.5f, loop.transform.localPosition.x, 3);
			Assert.True(loop.isPlaying);
			Assert.False(pingPong.isForward);
			Assert.Equal(7.5f, pingPong.transform.localPosition.x, 3);

			Engine.Steps(3, Frame);
			Assert.True(pingPong.isForward);
			Assert.Equal(1, pongBegins);
			// Three more frames bring the ping-pong back to x 0 at its beginning. There it turns
			// forward again and fires onBegin once.
			Assert.Equal(0f, pingPong.transform.localPosition.x, 3);
			Assert.True(pingPong.isPlaying);

			// Reversed, the loop wraps from its beginning to its end.
			int loopBegins = 0;
			loop.onBegin.AddListener(() => loopBegins++);
			loop.ReverseAndPlay();
			Engine.Steps(3, Frame);
			Assert.Equal(1, loopBegins);
			Assert.Equal(2.5f, loop.transform.localPosition.x, 3);
		}

		[Fact]
		public void TweenSetShowsAndHidesWithCallbacks()
		{
			// Points resource loading at the Data/Resources folder beside the test binaries, so
			// Resources.Load can find FadePanel.
			Engine.resourcesPath = Path.Combine(AppContext.BaseDirectory, "Data", "Resources");
			var panel = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("FadePanel"));
			var set = panel.GetComponent<TweenSet>();
			var group = panel.transform.Find("Fade").GetComponent<CanvasGroup>();
			Assert.False(panel.activeSelf);
			Assert.False(set.isShown);

			int shownEvents = 0, hiddenEvents = 0, shownCallbacks = 0, hiddenCallbacks = 0;
			set.onShowComplete += () => shownEvents++;
			set.onHideComplete += () => hiddenEvents++;

			set.Show(() => shownCallbacks++);
			Assert.True(panel.activeSelf);
			Assert.True(set.isShown);
			Assert.True(set.isPlaying);
			Assert.Equal(0f, group.alpha);
			Engine.Steps(2, Frame);
			// Two of the four frames the fade takes leave alpha at half. The callback waits for
			// the end.
			Assert.Equal(0.5f, group.alpha, 3);
			Assert.Equal(0, shownCallbacks);
			Engine.Steps(2, Frame);
			Assert.Equal(1f, group.alpha);
			Assert.Equal(1, shownEvents);
			Assert.Equal(1, shownCallbacks);
			Assert.False(set.isPlaying);

			set.Hide(() => hiddenCallbacks++);
			Assert.False(set.isShown);
			Engine.Steps(4, Frame);
			Assert.Equal(0f, group.alpha);
			Assert.Equal(1, hiddenEvents);
			Assert.Equal(1, hiddenCallbacks);
			// Hide does not call Show's callback again, so it stays at one.
			Assert.Equal(1, shownCallbacks);
			Assert.False(panel.activeSelf);
			NoExceptionsLogged();
		}
	}
}
