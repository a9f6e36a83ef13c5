/*
 * Holds a lazily created singleton list of promotional offers and shows one at a time. ShowAnOffer
 * takes offers whose available time has passed and whose eligibility check returns true. It keeps
 * those tied for the fewest views and picks one of them at random. Showing an offer pushes its
 * available time forward by its cool-off.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class OfferPopupController {

	public class Offer {
		public String tag;
		public DraranorMessages.Popup popup;
		public Func<bool> isEligible;
		public DateTime available = DateTime.UtcNow;
		public int views;
		public float cooloffPeriod;
	}

	private List<Offer> offers;

	private static OfferPopupController _instance;
	
	private OfferPopupController() {
		offers = new List<Offer>();
	}

	public static OfferPopupController instance
	{
		get {
			if (_instance == null)
				_instance = new OfferPopupController();
			return _instance;
		}
	}

	public static Offer AddOffer(String tag, DraranorMessages.Popup popup, Func<bool> isEligible, float cooloffInSeconds = 0) {
		Offer o = new Offer();
		o.tag = tag;
		o.popup = popup;
		o.isEligible = isEligible;
		o.views = 0;
		o.cooloffPeriod = cooloffInSeconds;
		instance.offers.Add(o);
		return o;		
	}

	public static bool ShowAnOffer(Action<Offer> ShowOffer = null)
	{
		List<Offer> possibles = new List<Offer>(instance.offers.Count);
		for (int i = 0; i < instance.offers.Count; i++)
		{			
			Offer o = instance.offers[i];
			if (DateTime.UtcNow > o.available && o.isEligible != null && o.isEligible())
				possibles.Add(o);
		}
	
		if (possibles.Count > 0)
		{
			possibles.Sort((Offer o1, Offer o2) => o1.views.CompareTo(o2.views));
			// For views 0, 0, 2 the loop stops at o = 2, so Random.Range(0, 2) picks index 0 or 1.
			// A single candidate leaves o at 0.
			int o = 0;
			if (possibles.Count > 1) {
				o = 1;
				for (; o < possibles.Count; o++)
					if (possibles[o].views != possibles[o-1].views)
						break;
			}
			Offer offer = possibles[o == 0 ? 0 : UnityEngine.Random.Range(0,o)];
			
			if (ShowOffer != null) {
				ShowOffer(offer);
				offer.available = DateTime.UtcNow.AddSeconds(offer.cooloffPeriod);
			}
			else if (offer.popup != null) {
				DraranorMessages.ShowPopup(offer.popup);
				offer.available = DateTime.UtcNow.AddSeconds(offer.cooloffPeriod);
			}
			
			// Views rise even when neither a callback nor a popup showed anything, and the method
			// still returns true in that case.
			offer.views++;
		}
		return possibles.Count > 0;
	}

	public static void ForEachOffer(Action<Offer> onEach) {
		for (int i = 0; i < instance.offers.Count; i++)
			onEach(instance.offers[i]);
	}
}
