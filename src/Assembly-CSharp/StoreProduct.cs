using System;

// What the store says about one product, as StoreManager caches it for the shops: the game's product id,
// the store's title, description and price (as text and as a number, in the store's currency), and until
// when the information may be used.
public class StoreProduct
{
	public string productIdentifier;
	public string localizedTitle;
	public string localizedDescription;
	/// <summary>The price as the store writes it for the player.</summary>
	public string price;
	public string priceCurrencyCode;
	/// <summary>
	/// The same price as a number, for sums and comparisons; price holds it as display text.
	/// </summary>
	public decimal localizedPrice;
	public DateTime validTil;
}
