/*
 * Fills in and shows a purchase popup for one item, offering coins, cash or both. Awake caches
 * labels and buttons by child path. Show sets texts and visibility, chains gamepad navigation down
 * from Cancel through the offered buttons, then passes PopupDialog a callback that filters the
 * result before calling onResult.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class PurchaseDialog : MonoBehaviour
{
    PopupDialog popupDialog;

    GameObject coinPurchaseObj;
    GameObject cashPurchaseObj;
    Text currentItemLabel;
    Text currentCoinsText;
    Text coinPurchaseText;
    Text cashCostText;
    Button coinPurchaseBtn;
    Button cashPurchaseBtn;
    Button backBtn;

    void Awake()
    {
        popupDialog = GetComponent<PopupDialog>();

        Transform dialog = transform.Find("Dialog");

        currentItemLabel = dialog.Find("ItemName").GetComponent<Text>();

        coinPurchaseObj = dialog.Find("CoinPurchase").gameObject;
        coinPurchaseBtn = dialog.Find("CoinPurchase/Button").GetComponent<Button>();
        coinPurchaseText = dialog.Find("CoinPurchase/Button/Text").GetComponent<Text>();
        currentCoinsText = dialog.Find("CoinPurchase/YourCoins/Coins/Text").GetComponent<Text>();

        cashPurchaseObj = dialog.Find("CashPurchase").gameObject;
        cashCostText = dialog.Find("CashPurchase/Button/Text").GetComponent<Text>();
        coinPurchaseBtn = dialog.Find("CoinPurchase/Button").GetComponent<Button>();
        cashPurchaseBtn = dialog.Find("CashPurchase/Button").GetComponent<Button>();

        backBtn = dialog.Find("Cancel").GetComponent<Button>();
    }

    /// <summary>
    /// Only these two links are set; each button's other explicit directions keep whatever they
    /// held before.
    /// </summary>
    void LinkButtons(Button b1, Button b2)
    {
        var nav = b1.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnDown = b2;

        b1.navigation = nav;

        nav = b2.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = b1;

        b2.navigation = nav;
    }

    // Possible `onResult` values 
    // 0 = no, 1 = coins, 2 = ca$h
    public void Show(bool canUseCoins, bool canUseCash, int coinCost, string cashCost, string itemName, Action<int> onResult)
    {
        gameObject.SetActive(true);

        currentItemLabel.text = Translation.Format("coinsforcars.buy2", itemName);

        coinPurchaseObj.SetActive(canUseCoins);
        cashPurchaseObj.SetActive(canUseCash);

        // With neither option, the dialog is activated but PopupDialog.Show is never called, so
        // onResult never fires.
        if(!canUseCoins && !canUseCash)
        {
            return;
        }

        // Navigation runs Cancel → cash → coins, skipping any button that is not offered or not
        // affordable.
        var firstButton = backBtn;

        if (canUseCash)
        {
            cashCostText.text = cashCost;
            LinkButtons(firstButton, cashPurchaseBtn);

            firstButton = cashPurchaseBtn;
        }
            
        if(canUseCoins)
        {
            var coins = GameData.GetTotalCoinCount();
            currentCoinsText.text = coins.ToString();

            // Strict comparison: a balance of exactly 100 with a cost of 100 leaves the button
            // disabled.
            coinPurchaseBtn.interactable = coinCost < coins;

            coinPurchaseText.text = coinCost.ToString();

            if (coinCost < coins)
            {
                LinkButtons(firstButton, coinPurchaseBtn);
                firstButton = coinPurchaseBtn;
            }
        }
            
        
        popupDialog.Show((result) => {
            // 0 is dropped, and 2 is dropped when cash was not offered; every other result is
            // forwarded unchanged.
            if (result == 0)
            {
                return;
            }
            else if (result == 2 && !canUseCash)
                return;

            if (onResult != null)
                onResult(result);
        });
    }
}
