/*
 * Unit tests that build small scenes by hand, step the engine and check what each scene behaviour
 * or UI helper does to transforms, colours, layouts and messages. Each test creates its own
 * GameObjects, sets public fields (or private ones through SetPrivate), and often keeps a
 * GameObject inactive until those fields are set. Engine.Step and Engine.Steps advance frames, and
 * an extra argument gives each frame's length in seconds. Static state the components read, such
 * as DebugCanvas lines or the DeviceOrientation event, is put back before a test ends.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// Counts the messages a trigger sends it.
	public class MessageCounter : MonoBehaviour
	{
		/// <summary>
		/// Number of Hit messages received so far, starting at zero.
		/// </summary>
		public int hits;

		/// <summary>
		/// Parameterless and private because it is reached only through SendMessage by name, as the
		/// trigger test's message "Hit" shows.
		/// </summary>
		void Hit()
		{
			hits++;
		}
	}

	// The small scene behaviours and UI helpers, driven as the engine drives them.
	public class SmallPiecesTests : EngineTest
	{
		/// <summary>
		/// Passes when the two points are less than a millimetre apart, and names both values on
		/// failure.
		/// </summary>
		static void Near(Vector3 expected, Vector3 actual)
		{
			Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected + " got " + actual);
		}

		/// <summary>
		/// Sums the absolute differences over all four channels, alpha included, so the total
		/// error, not each channel's error, must stay under 1e-3.
		/// </summary>
		static void Near(Color expected, Color actual)
		{
			Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) + Mathf.Abs(expected.a - actual.a) < 1e-3f, "expected " + expected + " got " + actual);
		}

		/// <summary>
		/// The GameObject is made with a RectTransform so the cast holds; parenting without keeping
		/// world position keeps local values, and a null parent leaves it at the scene root.
		/// </summary>
		static RectTransform Rect(string name, Transform parent, Vector2 size)
		{
			var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
			rt.SetParent(parent, false);
			rt.sizeDelta = size;
			return rt;
		}

		/// <summary>
		/// GetField returns null for a name that does not exist on the runtime type, so a misspelt
		/// field ends in a NullReferenceException.
		/// </summary>
		static void SetPrivate(object target, string field, object value)
		{
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
		}

		// ---- Parabola ----------------------------------------------------------------------------

		// Where a throw at this speed and angle is after covering the distance horizontally.
		static float HeightAt(float distance, float speed, float angle)
		{
			// Flight time to cover the horizontal distance at the horizontal speed, speed times
			// cos(angle).
			float t = distance / (speed * Mathf.Cos(angle));
			// Height is the vertical speed times t plus half of gravity's y times t squared; with
			// the usual downward gravity that term is negative and pulls the path down.
			return speed * Mathf.Sin(angle) * t + 0.5f * Physics.gravity.y * t * t;
		}

		[Fact]
		public void ParabolaSolvesAThrowThatLandsWhereAsked()
		{
			// The test reads the constructor's argument as the landing height: the speed solved
			// for angle 0.8 and distance 10 must bring the throw to 2 m up.
			var parabola = new Parabola(2f) { angle = 0.8f, distance = 10f };
			Assert.Equal(2f, HeightAt(10f, parabola.speed, 0.8f), 2);

			// The horizontal part of (6, -3, 8) is sqrt(36 + 64) = 10 and the vertical part is -3,
			// so the solved speed must land 3 m lower at 10 m, as checked next.
			var displacement = new Vector3(6f, -3f, 8f);
			float speed = Parabola.SolveSpeed(0.5f, displacement);
			Assert.Equal(-3f, HeightAt(10f, speed, 0.5f), 2);

			// The same throw the other way round: where it lands, how long it flies, how high it goes.
			var thrown = new Parabola(2f) { angle = 0.8f, speed = parabola.speed };
			// Given angle and speed instead, distance is solved back to the same 10 m.
			Assert.Equal(10f, thrown.distance, 2);
			// Flight time uses the same t as HeightAt: distance over the horizontal speed.
			Assert.Equal(10f / (parabola.speed * Mathf.Cos(0.8f)), thrown.flightTime, 2);
			// The path climbs before coming down to the 2 m landing, so its peak lies above it.
			Assert.True(thrown.maximumHeight > 2f);
			// The angle that lands a throw at this speed 10 m on, on level ground.
			var level = new Parabola(0f) { speed = 12f, distance = 10f };
			Assert.Equal(0f, HeightAt(10f, 12f, level.angle), 2);
		}

		// ---- Grid layout, IgnoreLayout -------------------------------------------------------

		[Fact]
		public void DynamicGridSizesItsCellsToFillTheContainer()
		{
			// A 300 by 200 container holds five cells to lay out, one inactive child and one child
			// that ignores layout; the grid skips both extra children.
			var grid = Rect("Grid", null, new Vector2(300f, 200f));
			for (int i = 0; i < 5; i++)
				Rect("Cell" + i, grid, Vector2.zero);
			var hidden = Rect("Hidden", grid, Vector2.zero);
			hidden.gameObject.SetActive(false);
			var badge = Rect("Badge", grid, Vector2.zero);
			// Adding IgnoreLayout leaves a LayoutElement with ignoreLayout set and removes the
			// IgnoreLayout component, as the next two checks expect.
			badge.gameObject.AddComponent<IgnoreLayout>();
			Assert.True(badge.GetComponent<LayoutElement>().ignoreLayout);
			Assert.Null(badge.GetComponent<IgnoreLayout>());

			// The GridLayoutGroup is fetched after the dynamic group is added, which the test
			// expects to supply it.
			var dynamic = grid.gameObject.AddComponent<DynamicGridLayoutGroup>();
			var layout = grid.GetComponent<GridLayoutGroup>();
			layout.padding = new RectOffset(10, 10, 0, 0);
			layout.spacing = new Vector2(10f, 10f);
			layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
			layout.constraintCount = 3;
			dynamic.forceExpandWidth = true;
			dynamic.forceExpandHeight = true;
			Engine.Step();

			// Five cells in three columns: two rows. 3 * x + 2 spacing + padding = 300; 2 * y + spacing = 200.
			Assert.Equal(290f / 3f - 10f, layout.cellSize.x, 3);
			Assert.Equal(95f, layout.cellSize.y, 3);

			// With vertical expansion off and equilateralize on, the cells become square; only
			// equality is checked, not the side.
			dynamic.forceExpandHeight = false;
			dynamic.equilateralize = true;
			Engine.Step();
			Assert.Equal(layout.cellSize.x, layout.cellSize.y, 3);
		}

		// ---- Triggers ----------------------------------------------------------------------------

		[Fact]
		public void MessageTriggerMessagesActiveTargetsWhenThePlayerEnters()
		{
			// One active target, one inactive target, and a receiver that the trigger finds by its
			// name "Receiver".
			var on = new GameObject("On").AddComponent<MessageCounter>();
			var off = new GameObject("Off").AddComponent<MessageCounter>();
			off.gameObject.SetActive(false);
			var receiver = new GameObject("Receiver").AddComponent<MessageCounter>();
			var trigger = new GameObject("Trigger").AddComponent<MessageTrigger>();
			trigger.targets = new[] { on.gameObject, off.gameObject };
			trigger.defaultRecieverName = "Receiver";
			trigger.message = "Hit";
			trigger.messageOther = true;
			Engine.Step();

			// The entering objects need a Collider because OnTriggerEnter takes one; SendMessage
			// calls it directly, with no physics.
			var player = new GameObject("Player").AddComponent<BoxCollider>();
			player.gameObject.AddComponent<MessageCounter>();
			player.tag = "Player";
			var rock = new GameObject("Rock").AddComponent<BoxCollider>();
			// The untagged rock sends nothing; the Player enters once, so each active target, the
			// named receiver and, through messageOther, the player get one Hit, and the inactive
			// target stays at zero.
			trigger.gameObject.SendMessage("OnTriggerEnter", rock);
			trigger.gameObject.SendMessage("OnTriggerEnter", player);

			Assert.Equal(1, on.hits);
			Assert.Equal(0, off.hits);
			Assert.Equal(1, receiver.hits);
			Assert.Equal(1, player.GetComponent<MessageCounter>().hits);
		}

		[Fact]
		public void TeleportMovesThePlayersParentToTheReferencePoint()
		{
			// A point yawed 90 degrees faces +x, which the vehicle's forward must match after the
			// teleport.
			var point = new GameObject("Point").transform;
			point.position = new Vector3(5f, 6f, 7f);
			point.rotation = Quaternion.Euler(0f, 90f, 0f);
			var teleport = new GameObject("Teleport").AddComponent<Teleport>();
			teleport.refPoint = point;
			var vehicle = new GameObject("Vehicle").transform;
			var body = new GameObject("Body").AddComponent<BoxCollider>();
			body.transform.SetParent(vehicle, false);
			body.tag = "Player";
			var prop = new GameObject("Prop").AddComponent<BoxCollider>();
			prop.transform.SetParent(new GameObject("PropRoot").transform, false);
			Engine.Step();

			// An untagged collider does not move its parent, which stays at the origin; the tagged
			// body moves its parent Vehicle, not itself, to the point.
			teleport.gameObject.SendMessage("OnTriggerEnter", prop);
			Near(Vector3.zero, prop.transform.parent.position);
			teleport.gameObject.SendMessage("OnTriggerEnter", body);
			Near(point.position, vehicle.position);
			Near(point.forward, vehicle.forward);
		}

		[Fact]
		public void PathNodeKeepsItsTransformFromAwake()
		{
			// Awake runs inside AddComponent on an active object, so xForm is already cached with
			// no step.
			var node = new GameObject("Node").AddComponent<PathNode>();
			Assert.Same(node.transform, node.xForm);
			Assert.False(node.occupied);
		}

		// ---- Lifecycle events --------------------------------------------------------------------

		[Fact]
		public void MonoEventListenerRaisesItsEventsInLifecycleOrder()
		{
			var seen = new List<string>();
			var go = new GameObject("Listener");
			// Inactive so Awake waits until the events are assigned.
			go.SetActive(false);
			var listener = go.AddComponent<MonoEventListener>();
			listener.awake = new UnityEvent();
			listener.onEnable = new UnityEvent();
			listener.start = new UnityEvent();
			listener.onDisable = new UnityEvent();
			listener.awake.AddListener(() => seen.Add("awake"));
			listener.onEnable.AddListener(() => seen.Add("enable"));
			listener.start.AddListener(() => seen.Add("start"));
			listener.onDisable.AddListener(() => seen.Add("disable"));

			// Activation gives awake and enable, the step gives start, and the second step adds
			// nothing. Off and on again gives disable and enable, and the last step shows that
			// start does not repeat.
			go.SetActive(true);
			Engine.Step();
			Engine.Step();
			go.SetActive(false);
			go.SetActive(true);
			Engine.Step();
			Assert.Equal(new[] { "awake", "enable", "start", "disable", "enable" }, seen);
		}

		// ---- Movers ------------------------------------------------------------------------------

		[Fact]
		public void OscillatingMoverBobsPositionOrScale()
		{
			// Bob sits at (3, 0, 4) with height 2 and offset (0, 1, 0); pulse swings its scale
			// around a one-vector offset.
			var bob = new GameObject("Bob").AddComponent<OscillatingMover>();
			bob.transform.position = new Vector3(3f, 0f, 4f);
			bob.height = 2f;
			bob.speed = 1f;
			bob.posOffset = new Vector3(0f, 1f, 0f);
			var pulse = new GameObject("Pulse").AddComponent<OscillatingMover>();
			pulse.applyToScale = true;
			pulse.height = 4f;
			pulse.posOffset = Vector3.one;
			// With scaled time stopped, only objects on unscaled time move, and bob moves without
			// being told, so unscaled time is its default.
			Time.timeScale = 0f;

			// Unscaled time: half a second is a quarter turn; the peak is height / 2 above the offset.
			Engine.Steps(2, 0.25f);
			Near(new Vector3(3f, 2f, 4f), bob.transform.position);
			Near(new Vector3(3f, 3f, 3f), pulse.transform.localScale);

			bob.useUnscaledTime = false;
			// The scaled clock has stood still since time scale was 0, so the wave is at zero and
			// only the offset 1 is left above y = 0.
			Engine.Step(0.25f);
			Near(new Vector3(3f, 1f, 4f), bob.transform.position);
		}

		[Fact]
		public void RotatorTurnsByItsSpeedPerSecond()
		{
			var scaled = new GameObject("Scaled").AddComponent<Rotator>();
			scaled.yRotationSpeed = 90;
			var unscaled = new GameObject("Unscaled").AddComponent<Rotator>();
			unscaled.zRotationSpeed = 90;
			unscaled.useUnscaledTime = true;

			// Four quarter-second steps make one second, or 90 degrees at 90 per second, for both
			// rotators while time scale is 1.
			Engine.Steps(4, 0.25f);
			Assert.Equal(90f, scaled.transform.eulerAngles.y, 1);
			Assert.Equal(90f, unscaled.transform.eulerAngles.z, 1);

			// Stopped time: the scaled one comes to rest (its smoothed delta dies away), the other turns on.
			Time.timeScale = 0f;
			Engine.Steps(60, 0.25f);
			float rest = scaled.transform.eulerAngles.y;
			float turn = unscaled.transform.eulerAngles.z;
			Engine.Step(0.25f);
			Assert.Equal(rest, scaled.transform.eulerAngles.y, 2);
			// 90 degrees per second times 0.25 s makes 22.5 degrees per step; DeltaAngle copes
			// with the angle wrapping past 360.
			Assert.Equal(22.5f, Mathf.DeltaAngle(turn, unscaled.transform.eulerAngles.z), 1);
		}

		[Fact]
		public void FollowersCopyTheirTransforms()
		{
			// OffsetFromOtherTransform finds its target by name, even one made after it started.
			var follower = new GameObject("Follower").AddComponent<OffsetFromOtherTransform>();
			follower.otherName = "Leader";
			follower.offset = new Vector3(0f, 2f, -5f);
			Engine.Step();
			var leader = new GameObject("Leader").transform;
			leader.position = new Vector3(1f, 1f, 1f);
			Engine.Steps(2);
			// Leader (1, 1, 1) plus offset (0, 2, -5) gives (1, 3, -4).
			Near(new Vector3(1f, 3f, -4f), follower.transform.position);

			// SetTransformPosition and SetObjectTransform push their own transform on to the other.
			var shadow = new GameObject("Shadow").transform;
			var pusher = new GameObject("Pusher").AddComponent<SetTransformPosition>();
			pusher.otherObject = shadow;
			pusher.transform.position = new Vector3(7f, 0f, 7f);
			var copy = new GameObject("Copy");
			var source = new GameObject("Source").AddComponent<SetObjectTransform>();
			source.otherObject = copy;
			source.setPosition = source.setRotation = source.setScale = true;
			source.transform.position = new Vector3(1f, 2f, 3f);
			source.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
			source.transform.localScale = new Vector3(2f, 2f, 2f);

			// On RectTransforms the copy carries anchors, anchored position and rect size, even
			// though the mirror starts at a different size.
			var canvas = Rect("Canvas", null, new Vector2(800f, 600f));
			var panel = Rect("Panel", canvas, new Vector2(100f, 50f));
			var mirror = Rect("Mirror", canvas, new Vector2(10f, 10f));
			panel.anchorMin = new Vector2(0f, 0f);
			panel.anchorMax = new Vector2(0.5f, 1f);
			panel.anchoredPosition = new Vector2(20f, 30f);
			var ui = panel.gameObject.AddComponent<SetObjectTransform>();
			ui.otherObject = mirror.gameObject;
			ui.setPosition = ui.setScale = true;
			Engine.Step();

			Near(pusher.transform.position, shadow.position);
			Near(source.transform.position, copy.transform.position);
			Assert.Equal(45f, copy.transform.eulerAngles.y, 2);
			Near(source.transform.localScale, copy.transform.localScale);
			Assert.Equal(panel.anchorMax, mirror.anchorMax);
			Assert.Equal(panel.anchoredPosition, mirror.anchoredPosition);
			Assert.Equal(panel.rect.size, mirror.rect.size);
		}

		[Fact]
		public void ScalingLengthLookAtStretchesFromAnchorToTarget()
		{
			// The rig turns the rope's parent by -90 degrees about x, so a world forward of +z
			// after the step shows the rope sets its world rotation.
			var rig = new GameObject("Rig").transform;
			rig.rotation = Quaternion.Euler(-90f, 0f, 0f);
			var anchor = new GameObject("Anchor").transform;
			anchor.position = new Vector3(1f, 0f, 0f);
			var target = new GameObject("Target").transform;
			target.position = new Vector3(1f, 0f, 4f);
			var go = new GameObject("Rope");
			// Inactive until anchor, target and scales are set.
			go.SetActive(false);
			go.transform.SetParent(rig, false);
			var rope = go.AddComponent<ScalingLengthLookAt>();
			rope.anchor = anchor;
			rope.target = target;
			rope.widthScale = 0.5f;
			rope.lengthScale = 2f;
			go.SetActive(true);
			Engine.Step();

			Near(anchor.position, go.transform.position);
			Near(Vector3.forward, go.transform.forward);
			// Anchor to target is 4 m. Local scale x is widthScale 0.5, y stays 1, and z is 4
			// times lengthScale 2 = 8.
			Near(new Vector3(0.5f, 1f, 8f), go.transform.localScale);

			// Without a target it switches itself off.
			var loose = new GameObject("Loose").AddComponent<ScalingLengthLookAt>();
			Assert.False(loose.gameObject.activeSelf);
		}

		// ---- Rendering helpers -------------------------------------------------------------------

		[Fact]
		public void ScrollingUVsScrollsTheVisibleMaterialsTexture()
		{
			var go = new GameObject("Water");
			var renderer = go.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = new Material(Shader.Find("Unlit")) { name = "Water" };
			var scroll = go.AddComponent<ScrollingUVs>();
			scroll.uvAnimationRate = new Vector2(0.5f, 0.25f);
			// Three quarter-second steps are 0.75 s: 0.5 × 0.75 = 0.375 and 0.25 × 0.75 = 0.1875.
			Engine.Steps(3, 0.25f);
			Assert.Equal(new Vector2(0.375f, 0.1875f), renderer.sharedMaterial.GetTextureOffset("_MainTex"));

			Engine.Steps(6, 0.25f);
			// After 2.25 s, x would be 1.125, and it reads 0.125, so the offset wraps back below
			// 1.
			Assert.Equal(0.125f, renderer.sharedMaterial.GetTextureOffset("_MainTex").x, 4);

			// With the renderer hidden the offset stays where it was.
			renderer.enabled = false;
			Engine.Step(0.25f);
			Assert.Equal(0.125f, renderer.sharedMaterial.GetTextureOffset("_MainTex").x, 4);
		}

		[Fact]
		public void BoundedParticleSystemWrapsParticlesIntoItsBox()
		{
			var go = new GameObject("Snow");
			// The box is centred at x = 10 and spans 2 by 4 by 2: x from 9 to 11, y from -2 to 2.
			go.transform.position = new Vector3(10f, 0f, 0f);
			var ps = go.AddComponent<ParticleSystem>();
			var shape = ps.shape;
			shape.scale = new Vector3(2f, 4f, 2f);
			go.AddComponent<BoundedParticleSystem>();
			ps.SetParticles(new[]
			{
				new ParticleSystem.Particle { position = new Vector3(13.5f, 0f, 0f) },
				new ParticleSystem.Particle { position = new Vector3(10.5f, -3f, 0.5f) },
			});
			Engine.Step();

			var particles = new ParticleSystem.Particle[2];
			Assert.Equal(2, ps.GetParticles(particles));
			// x 13.5 is 2 × 2 past the box and lands at 9.5, and y -3 moves up by the height 4 to
			// 1; coordinates already inside stay.
			Near(new Vector3(9.5f, 0f, 0f), particles[0].position);
			Near(new Vector3(10.5f, 1f, 0.5f), particles[1].position);
		}

		// ---- UI colour helpers -------------------------------------------------------------------

		[Fact]
		public void ImageColourCycleSwingsBetweenItsColours()
		{
			var image = new GameObject("Glow", typeof(RectTransform)).AddComponent<Image>();
			image.color = new Color(1f, 1f, 1f, 0.5f);
			var cycle = image.gameObject.AddComponent<ImageColourCycle>();
			// Alpha stays at the image's 0.5; only red, green and blue move.
			cycle.applyAlpha = false;
			Engine.Steps(2, 0.25f);
			// The colour is halfway at 0.5 s, green at 1 s and halfway again at 1.5 s, which fits
			// a swing between red and green with one-second legs.
			Near(new Color(0.5f, 0.5f, 0f, 0.5f), image.color);
			Engine.Steps(2, 0.25f);
			Near(new Color(0f, 1f, 0f, 0.5f), image.color);
			Engine.Steps(2, 0.25f);
			Near(new Color(0.5f, 0.5f, 0f, 0.5f), image.color);
		}

		[Fact]
		public void ColourGroupsColourTheirGraphicsAndShadows()
		{
			var root = new GameObject("Panel", typeof(RectTransform));
			var title = new GameObject("Title", typeof(RectTransform)).AddComponent<Text>();
			var icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
			var shadow = title.gameObject.AddComponent<Shadow>();
			var groups = new[] { new UIColorGroup.ColorGroup(), new UIColorGroup.ColorGroup() };
			groups[0].elements.Add(title);
			groups[0].shadows.Add(shadow);
			groups[1].AddElement(icon);
			var set = root.AddComponent<UIColorGroupSet>();
			// The groups are put straight into the private field, bypassing any inspector setup.
			SetPrivate(set, "colorGroups", groups);

			// Colours go to the groups in order, and a group's shadows take the same colour as its
			// graphics.
			set.SetColors(new[] { Color.red, Color.blue });
			Assert.Equal(Color.red, title.color);
			Assert.Equal(Color.red, shadow.effectColor);
			Assert.Equal(Color.blue, icon.color);
			// A colour set on a group reaches its graphics on the next frame, not at once.
			groups[1].color = Color.green;
			Engine.Step();
			Assert.Equal(Color.green, icon.color);
			// A graphic added to a group in sync takes its colour; a UIColorGroup keeps the group it was set up with.
			var badge = new GameObject("Badge", typeof(RectTransform)).AddComponent<Image>();
			groups[0].AddElement(badge);
			Assert.Equal(Color.red, badge.color);
			var badgeGroup = new GameObject("BadgeGroup");
			// Inactive so the private group is in place before the component first applies it.
			badgeGroup.SetActive(false);
			SetPrivate(badgeGroup.AddComponent<UIColorGroup>(), "colorGroup", new UIColorGroup.ColorGroup { color = Color.black, elements = { badge } });
			badgeGroup.SetActive(true);
			Engine.Step();
			Assert.Equal(Color.black, badge.color);

			// ColorGraphicGroup colours its graphics when enabled, on Set, and a graphic added later.
			var graphicGroup = root.AddComponent<ColorGraphicGroup>();
			// Disabled so the colour and elements are set first; enabling applies yellow to each
			// element.
			graphicGroup.enabled = false;
			graphicGroup.color = Color.yellow;
			var gone = new GameObject("Gone", typeof(RectTransform)).AddComponent<Image>();
			graphicGroup.elements = new List<Graphic> { title, gone };
			graphicGroup.enabled = true;
			Assert.Equal(Color.yellow, title.color);
			Assert.Equal(Color.yellow, gone.color);
			// Once the destroyed graphic counts as null after the step, Set drops it from the
			// list.
			Object.Destroy(gone.gameObject);
			Engine.Step();
			graphicGroup.Set(Color.gray);
			Assert.Equal(Color.gray, title.color);
			Assert.Single(graphicGroup.elements);
			graphicGroup.AddGraphic(icon);
			Assert.Equal(Color.gray, icon.color);
			// With onUpdate on, a new group colour is applied each frame.
			graphicGroup.onUpdate = true;
			graphicGroup.color = Color.blue;
			Engine.Step();
			Assert.Equal(Color.blue, icon.color);
		}

		[Fact]
		public void RawImagePreserveAspectCropsTheTextureToTheRect()
		{
			// The test expects RawImage to come with the component. For 200 by 100 the uv rect is
			// 2 wide and 1 high, and x = -(2 - 1) / 2 = -0.5 keeps it centred; the tall one
			// mirrors this on y.
			var wide = Rect("Wide", null, new Vector2(200f, 100f)).gameObject.AddComponent<RawImagePreserveAspect>();
			var tall = Rect("Tall", null, new Vector2(100f, 200f)).gameObject.AddComponent<RawImagePreserveAspect>();
			Engine.Step();
			Assert.Equal(new UnityEngine.Rect(-0.5f, 0f, 2f, 1f), wide.GetComponent<RawImage>().uvRect);
			Assert.Equal(new UnityEngine.Rect(0f, -0.5f, 1f, 2f), tall.GetComponent<RawImage>().uvRect);
		}

		// ---- Rects on screen ---------------------------------------------------------------------

		[Fact]
		public void RectTransformExtensionFindsRectsOnScreenAndOnCanvas()
		{
			var canvasGo = new GameObject("Canvas", typeof(RectTransform));
			var canvas = canvasGo.AddComponent<Canvas>();
			var box = Rect("Box", canvasGo.transform, new Vector2(100f, 50f));
			var screen = box.GetScreenRect(canvas);
			// A 100 by 50 box at the canvas centre spans 50 either side of the screen's middle
			// across and 25 up and down.
			Assert.Equal(new UnityEngine.Rect(Screen.width / 2f - 50f, Screen.height / 2f - 25f, 100f, 50f), screen);

			var camera = new GameObject("Camera").AddComponent<Camera>();
			var hud = Rect("Hud", null, new Vector2(400f, 300f));
			// A point 10 m straight ahead of the camera lands on the rect's pivot: zero with a
			// centred pivot, half of 400 by 300 with the pivot in the corner.
			Near(Vector3.zero, RectTransformExtension.WorldToCanvasPosition(hud, camera, new Vector3(0f, 0f, 10f)));
			hud.pivot = Vector2.zero;
			Near(new Vector3(200f, 150f, 0f), RectTransformExtension.WorldToCanvasPosition(hud, camera, new Vector3(0f, 0f, 10f)));
		}

		[Fact]
		public void DeviceMarginsInsetTheConstrainedEdges()
		{
			var root = Rect("Safe", null, new Vector2(400f, 800f));
			// Inactive until the element's constraints and the margin's listener list are set.
			root.gameObject.SetActive(false);
			var bar = Rect("Bar", root, Vector2.zero);
			bar.anchorMin = Vector2.zero;
			bar.anchorMax = Vector2.one;
			var element = bar.gameObject.AddComponent<DeviceMarginElement>();
			element.listener.constraints = DeviceMargin.Edge.Left | DeviceMargin.Edge.Top;
			var margin = root.gameObject.AddComponent<DeviceMargin>();
			margin.listeners = new DeviceMargin.Listener[0];
			root.gameObject.SetActive(true);
			Engine.Step();

			// Margins: left, right, bottom, top.
			margin.Set(new[] { 10f, 20f, 30f, 40f });
			Assert.Equal(new Vector2(10f, 0f), bar.offsetMin);
			Assert.Equal(new Vector2(0f, -40f), bar.offsetMax);
			// The listener's name is the element's path from the root.
			Assert.Equal("Safe/Bar", element.listener.name);
		}

		[Fact]
		public void DeviceOrientationTellsWhenTheRectTurns()
		{
			var seen = new List<ScreenOrientation>();
			System.Action<ScreenOrientation> heard = o => seen.Add(o);
			// The event is static, so the handler is removed in finally to keep it from running in
			// later tests.
			DeviceOrientation.onOrientationChanged += heard;
			try
			{
				var root = Rect("Root", null, new Vector2(400f, 800f));
				root.gameObject.AddComponent<DeviceOrientation>();
				Engine.Step();
				root.sizeDelta = new Vector2(800f, 400f);
				Assert.Equal(ScreenOrientation.LandscapeLeft, DeviceOrientation.GetCurrentOrientation());
				// Still landscape, so no new event should come; a repeat would change the last two
				// entries checked below.
				root.sizeDelta = new Vector2(900f, 400f);
				root.sizeDelta = new Vector2(400f, 900f);
				Assert.Equal(ScreenOrientation.Portrait, DeviceOrientation.GetCurrentOrientation());
				Assert.Equal(new[] { ScreenOrientation.LandscapeLeft, ScreenOrientation.Portrait }, seen.GetRange(seen.Count - 2, 2));
			}
			finally
			{
				DeviceOrientation.onOrientationChanged -= heard;
			}
		}

		// ---- Debug overlay -----------------------------------------------------------------------

		[Fact]
		public void DebugCanvasShowsItsTwoLines()
		{
			// The lines are found by their child names Line1 and Line2.
			var canvas = new GameObject("DebugCanvas", typeof(RectTransform));
			var first = new GameObject("Line1", typeof(RectTransform)).AddComponent<Text>();
			first.transform.SetParent(canvas.transform, false);
			var second = new GameObject("Line2", typeof(RectTransform)).AddComponent<Text>();
			second.transform.SetParent(canvas.transform, false);
			var debug = canvas.AddComponent<DebugCanvas>();
			debug.clear1OnUpdate = false;
			DebugCanvas.line1 = "fps 60";
			DebugCanvas.color1 = Color.red;
			DebugCanvas.line2 = "cleared each frame";
			Engine.Step();

			Assert.Equal("fps 60", first.text);
			Assert.Equal(Color.red, first.color);
			Assert.Equal(string.Empty, second.text);
			// The static line and colour are put back for later tests.
			DebugCanvas.line1 = null;
			DebugCanvas.color1 = Color.white;
		}
	}
}
