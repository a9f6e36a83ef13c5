using UnityEngine;



// The packs side of the shops: answers which valid pack holds an item and what the pack is called,
// and opens a pack's page.
public class AllPacksScreen : MonoBehaviour
{
    public PackScreen packScreen;



    // The product id of a pack on sale today that holds this item, or null if none does
    public string GetPackID(string productId)
    {
        PurchasePacks.Pack[] packs = PurchasePacks.GetPacksFromBundledItemProductID(productId);
        if (packs == null) return null;

        for (int i = 0; i < packs.Length; i++)
        {
            if (packs[i].isValid()) return packs[i].productID;
        }
        return null;
    }

    public string GetPackName(string packID)
    {
        PurchasePacks.Pack pack = PurchasePacks.GetPackFromPackProductID(packID);
        return pack == null ? string.Empty : pack.title;
    }

    public void GoToPack(string packID)
    {
        PurchasePacks.Pack pack = PurchasePacks.GetPackFromPackProductID(packID);
        if (pack == null || !pack.isValid()) return;

        packScreen.Show(pack);
    }
}
