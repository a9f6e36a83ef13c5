/*
 * Reports that no rating dialog is available; both offers do nothing.
 */
using UnityEngine;

public class RatingDialog {
	static public bool available { get { return false; } }
	static public void OfferQuickReview() {}
	static public void WriteReview() {}
}
