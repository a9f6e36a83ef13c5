using System.Collections.Generic;

// The game's analytics facade: each call names one thing the player did or saw and records it as a
// custom event through Unity Analytics (UnityEngine.Analytics), with the details as its parameters.
public static class Analytics
{
	// Sends one event; the result is logged when the event was not accepted.
	static void Send(string eventName, Dictionary<string, object> data = null)
	{
		var result = UnityEngine.Analytics.Analytics.CustomEvent(eventName, data ?? new Dictionary<string, object>());
		if (result != UnityEngine.Analytics.AnalyticsResult.Ok)
			UnityEngine.Debug.Log("Analytics: " + eventName + " not recorded (" + result + ")");
	}

	// ---- Screens -------------------------------------------------------------------------------------

	public static void OpenScreen(string screenName)
	{
		Send("OpenScreen", new Dictionary<string, object> { { "screen", screenName } });
	}

	// ---- Purchases -----------------------------------------------------------------------------------

	// A step of a store transaction (Purchasing, Purchased, Failed, ...) for a product.
	public static void IAPEvent(string state, string productId)
	{
		Send("IAP", new Dictionary<string, object> { { "state", state }, { "product", productId } });
	}

	// A completed real-money purchase.
	public static void Transaction(string productId, decimal price, string currencyCode, string receipt, string signature)
	{
		var data = new Dictionary<string, object>
		{
			{ "product", productId },
			{ "price", price },
			{ "currency", currencyCode },
		};
		if (receipt != null)
			data["receipt"] = receipt;
		if (signature != null)
			data["signature"] = signature;
		Send("Transaction", data);
	}

	// A product bought (or tried) with coins.
	public static void CoinsForProductEvent(string state, string productId)
	{
		Send("CoinsForProduct", new Dictionary<string, object> { { "state", state }, { "product", productId } });
	}

	public static void FreeTrial(int vehicleIndex, bool accepted, bool fromShop)
	{
		Send("FreeTrial", new Dictionary<string, object> { { "vehicle", vehicleIndex }, { "accepted", accepted }, { "fromShop", fromShop } });
	}

	// ---- Advertising ---------------------------------------------------------------------------------

	public static void AdvertisingEvent(string category, string action)
	{
		Send("Advertising", new Dictionary<string, object> { { "category", category }, { "action", action } });
	}

	public static void RewardAdSuccess()
	{
		Send("RewardAdSuccess");
	}

	public static void NotificationOffer(string tag, bool accepted)
	{
		Send("NotificationOffer", new Dictionary<string, object> { { "tag", tag ?? string.Empty }, { "accepted", accepted } });
	}

	// ---- Garage, prizes and power-ups ----------------------------------------------------------------

	public static void VehicleSelected(int vehicleIndex)
	{
		Send("VehicleSelected", new Dictionary<string, object> { { "vehicle", vehicleIndex } });
	}

	public static void CostumeSelected(int costumeIndex)
	{
		Send("CostumeSelected", new Dictionary<string, object> { { "costume", costumeIndex } });
	}

	public static void PrizeAwarded(int vehicleIndex, bool used)
	{
		Send("PrizeAwarded", new Dictionary<string, object> { { "vehicle", vehicleIndex }, { "used", used } });
	}

	public static void PrizeCostumeAwarded(int costumeIndex, bool used)
	{
		Send("PrizeCostumeAwarded", new Dictionary<string, object> { { "costume", costumeIndex }, { "used", used } });
	}

	public static void PowerupMenu(string equippedPowerups)
	{
		Send("PowerupMenu", new Dictionary<string, object> { { "equipped", equippedPowerups } });
	}

	public static void UnlockedAllCostumesInTheme(string theme)
	{
		Send("UnlockedAllCostumesInTheme", new Dictionary<string, object> { { "theme", theme } });
	}

	public static void UnlockedAllVehiclesInTheme(string theme)
	{
		Send("UnlockedAllVehiclesInTheme", new Dictionary<string, object> { { "theme", theme } });
	}

	// ---- Missions and replays ------------------------------------------------------------------------

	public static void RequestedNewMissions()
	{
		Send("RequestedNewMissions");
	}

	public static void ClaimedRewardForMissions()
	{
		Send("ClaimedRewardForMissions");
	}

	public static void CompletedAssignedMissions()
	{
		Send("CompletedAssignedMissions");
	}

	// A shared replay opened from a link: watched or raced.
	public static void ReplayChallenge(bool fromLink, bool challenged)
	{
		Send("ReplayChallenge", new Dictionary<string, object> { { "fromLink", fromLink }, { "challenged", challenged } });
	}
}
