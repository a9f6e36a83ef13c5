/*
 * TriggerZone is driven here by sending OnTriggerEnter and OnTriggerExit by hand. Its four
 * UnityEvents all log into one list, and ZoneVisitor records the messages sent to the car's root.
 * A car has two child colliders, so the zone must count per car rather than per collider: occupied
 * and enter fire at the first collider in, and exit and vacant fire after the last one leaves.
 * With a delay, events wait that long. Colliders on other layers, and cars that never entered,
 * change nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Brakes.Tests
{
	// Receives the messages a TriggerZone sends to what entered it.
	public class ZoneVisitor : MonoBehaviour
	{
		/// <summary>
		/// Holds the message names in the order they arrived. SendMessage finds the private
		/// handlers by name.
		/// </summary>
		public readonly List<string> heard = new List<string>();
		void Arrived() { heard.Add("Arrived"); }
		void Left() { heard.Add("Left"); }
		void Occupied() { heard.Add("Occupied"); }
		void Vacant() { heard.Add("Vacant"); }
	}

	// TriggerZone, with the contacts sent as the engine would on a touch.
	public class TriggerZoneTests : EngineTest
	{
		/// <summary>
		/// One list shared by all four events, so assertions check the order across them.
		/// </summary>
		readonly List<string> events = new List<string>();

		TriggerZone Zone(float delay)
		{
			var zone = new GameObject("Zone").AddComponent<TriggerZone>();
			zone.detectionLayer = LayerMask.GetMask("Vehicle");
			zone.delay = delay;
			zone.onEnter = Event("enter");
			zone.onExit = Event("exit");
			zone.onOccupied = Event("occupied");
			zone.onVacant = Event("vacant");
			zone.onEnterMessages = new[] { "Arrived" };
			zone.onExitMessages = new[] { "Left" };
			zone.onOccupiedMessages = new[] { "Occupied" };
			// No ZoneVisitor handler matches "Missing". The first test still sees no logged
			// exception when this message goes out.
			zone.onVacantMessages = new[] { "Vacant", "Missing" };
			return zone;
		}

		UnityEvent Event(string name)
		{
			var e = new UnityEvent();
			e.AddListener(() => events.Add(name));
			return e;
		}

		// A car: a rigidbody at the root with a visitor, and colliders on children on the given layer.
		static (ZoneVisitor car, Collider body, Collider wheel) Car(string layer)
		{
			var car = new GameObject("Car");
			car.AddComponent<Rigidbody>();
			var visitor = car.AddComponent<ZoneVisitor>();
			// Each part goes on the requested layer, so the zone's Vehicle mask can accept or
			// reject it. The rigidbody and the visitor stay on the root.
			Collider Part(string name)
			{
				var part = new GameObject(name);
				part.layer = LayerMask.NameToLayer(layer);
				part.transform.SetParent(car.transform, false);
				return part.AddComponent<BoxCollider>();
			}
			return (visitor, Part("Body"), Part("Wheel"));
		}

		[Fact]
		public void CarEnteringAndLeavingFiresEventsAndMessagesOnce()
		{
			var zone = Zone(0f);
			var (car, body, wheel) = Car("Vehicle");

			zone.SendMessage("OnTriggerEnter", body);
			zone.SendMessage("OnTriggerEnter", wheel);
			Assert.Equal(new[] { "occupied", "enter" }, events);
			Assert.Equal(new[] { "Occupied", "Arrived" }, car.heard);
			Assert.True(zone.isOccupied);

			zone.SendMessage("OnTriggerExit", body);
			Assert.Equal(2, events.Count);
			zone.SendMessage("OnTriggerExit", wheel);
			Assert.Equal(new[] { "occupied", "enter", "exit", "vacant" }, events);
			Assert.Equal(new[] { "Occupied", "Arrived", "Left", "Vacant" }, car.heard);
			Assert.False(zone.isOccupied);
			NoExceptionsLogged();
		}

		[Fact]
		public void DelayedZoneFiresLaterAndIgnoresOtherLayersAndStrangers()
		{
			var zone = Zone(0.5f);
			var (car, body, _) = Car("Vehicle");
			var (ghost, ghostBody, _) = Car("Default");

			zone.SendMessage("OnTriggerEnter", ghostBody);
			zone.SendMessage("OnTriggerExit", ghostBody);
			zone.SendMessage("OnTriggerEnter", body);
			Assert.Empty(events);
			// Five steps of 0.075 s make 0.375 s, short of the 0.5 s delay. Two more steps bring
			// the total to 0.525 s, past it.
			Engine.Steps(5, 0.075f);
			Assert.Empty(events);
			Engine.Steps(2, 0.075f);
			Assert.Equal(new[] { "occupied", "enter" }, events);

			var (stranger, strangerBody, _) = Car("Vehicle");
			// An exit from a car that never entered must neither fire events nor send it messages.
			zone.SendMessage("OnTriggerExit", strangerBody);
			zone.SendMessage("OnTriggerExit", body);
			Engine.Steps(7, 0.075f);
			Assert.Equal(new[] { "occupied", "enter", "exit", "vacant" }, events);
			Assert.Equal(new[] { "Occupied", "Arrived", "Left", "Vacant" }, car.heard);
			Assert.Empty(ghost.heard);
			Assert.Empty(stranger.heard);
		}
	}
}
