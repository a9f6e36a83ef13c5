using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Brakes.Tests
{
	// DragInputZone under a finger: drags past half an increment step the carousel one way or the other.
	public class DragInputZoneTests : EngineTest
	{
		readonly DragInputZone zone;
		readonly List<int> increments = new List<int>();

		public DragInputZoneTests()
		{
			// Resources load from the test data, where the DragZone prefab is.
			Engine.resourcesPath = Path.Combine(AppContext.BaseDirectory, "Data", "Resources");
			zone = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("DragZone")).GetComponent<DragInputZone>();
			// Returning true accepts the step.
			zone.onDirectionIncrement = dir => { increments.Add(dir); return true; };
			Engine.Step();
		}

		// Presses the zone and moves the finger by `move` once a frame; a flick lets go while still moving.
		PointerEventData Drag(Vector2 move, int frames, bool? flick = false)
		{
			// flick false: stop, then let go; true: let go while moving; null: stay pressed and
			// hand the finger back.
			var finger = PointerInput.Press(zone.gameObject);
			for (int i = 0; i < frames; i++)
			{
				PointerInput.Move(finger, move);
				Engine.Step();
			}
			if (flick == false)
				PointerInput.Move(finger, Vector2.zero);
			if (flick != null)
				PointerInput.Release(finger);
			return finger;
		}

		[Fact]
		public void DraggingAcrossAnIncrementStepsOnceEachWay()
		{
			// 6 × -20 = -120 to the left gives one step of +1; the small vertical move doesn't
			// count.
			Drag(new Vector2(-20, 3), 6);
			Assert.Equal(new[] { 1 }, increments);
			Engine.Steps(60);
			Assert.Equal(new[] { 1 }, increments);
			// After letting go the zone settles back to no progression.
			Assert.InRange(zone.progression, -0.01f, 0.01f);

			Drag(new Vector2(20, 0), 6);
			Engine.Steps(60);
			Assert.Equal(new[] { 1, -1 }, increments);
			Assert.InRange(zone.progression, -0.01f, 0.01f);
		}

		[Fact]
		public void FlickCarriesOnRefusedStepHoldsAndTapsPickAThird()
		{
			// Only 2 frames (-40) held, yet the flick carries on to a full step.
			Drag(new Vector2(-20, 0), 2, true);
			Engine.Steps(60);
			Assert.Equal(new[] { 1 }, increments);

			increments.Clear();
			// Every step is refused from here on.
			zone.onDirectionIncrement = dir => { increments.Add(dir); return false; };
			var finger = Drag(new Vector2(-30, 0), 4, null);
			// Refused steps hold progression at half an increment while the finger stays down.
			Assert.Equal(0.5f, zone.progression);
			Assert.NotEmpty(increments);
			Assert.All(increments, dir => Assert.Equal(1, dir));
			PointerInput.Release(finger);

			int clicks = 0;
			var shifts = new List<int>();
			zone.onClick = () => clicks++;
			zone.onShiftClick = shifts.Add;
			void Tap(params float[] xs)
			{
				foreach (var x in xs)
					ExecuteEvents.Execute(zone.gameObject, new PointerEventData(EventSystem.current) { position = new Vector2(x, 0) }, ExecuteEvents.pointerClickHandler);
			}
			// The centre tap clicks; taps either side shift by -1 and 1.
			Tap(-120f, 0f, 120f);
			Assert.Equal(1, clicks);
			Assert.Equal(new[] { -1, 1 }, shifts);

			// Scaled up twice (a canvas scaler) with its pivot on its left edge, it spans 0 to 600 on the screen.
			var rect = (RectTransform)zone.transform;
			// Pivot on the left edge at scale 2: the zone spans 0 to 600, so 300 is its centre.
			rect.pivot = new Vector2(0, 0.5f);
			rect.localScale = new Vector3(2, 2, 1);
			Tap(100f, 300f, 500f);
			Assert.Equal(2, clicks);
			Assert.Equal(new[] { -1, 1, -1, 1 }, shifts);
		}
	}
}
