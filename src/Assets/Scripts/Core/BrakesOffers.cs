using System;
using System.Globalization;
using UnityEngine;

// The record of what the player bought in the in-app shop, kept in PlayerPrefs: for each product, how many
// times it was bought ("offers.purchased.<id>") and when it was last bought (".last", UTC, round-trip format).
public static class BrakesOffers
{
	const string KEY_PREFIX = "offers.purchased.";

	public static void RecordPurchase(string productId)
	{
		string key = KEY_PREFIX + productId;
		PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 0) + 1);
		PlayerPrefs.SetString(key + ".last", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
		PlayerPrefs.Save();
	}
}
