using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Asks the player to confirm a premium payment. It takes the place of the open overlay and pays
/// nothing itself: the listener (or callback) does what was confirmed and brings its own window back.
/// </summary>
public class ConfirmPremiumPanel : MonoBehaviour
{
    public interface IConfirmPremiumListener
    {
        void PremiumPaymentConfirmed(CurrencyBag cost);

        void PremiumPaymentCancelled();
    }

    public TextMeshProUGUI titleText;

    public TextMeshProUGUI messageText;

    public CostDisplay costDisplay;

    /// <summary>
    /// Shows what the premium currency buys, when it buys missing resources.
    /// </summary>
    public TextMeshProUGUI coveredText;

    private CurrencyBag cost;
    private IConfirmPremiumListener listener;
    private Action<bool, CurrencyBag> callback;

    /// <summary>
    /// The spending the panel was opened for.
    /// </summary>
    public CurrencySink Sink { get; private set; }

    /// <summary>
    /// Opens the panel for cost. covered, when not null, is what the cost buys. Either listener or
    /// callback is told the answer; the callback gets true on confirm and false on cancel.
    /// </summary>
    public void Show(string title, string message, CurrencyBag cost, CurrencyBag covered, IConfirmPremiumListener listener, Action<bool, CurrencyBag> callback, CurrencySink sink)
    {
        this.cost = cost;
        this.listener = listener;
        this.callback = callback;
        Sink = sink;

        titleText.text = title;
        messageText.text = message;
        if (costDisplay != null)
        {
            costDisplay.Set(cost);
        }

        List<string> coveredAmounts = new List<string>();
        if (covered != null)
        {
            foreach (LootDisplay display in covered.GetDisplays())
            {
                coveredAmounts.Add(display.displayString);
            }
        }
        coveredText.text = string.Join(" ", coveredAmounts);
        coveredText.gameObject.SetActive(coveredAmounts.Count > 0);

        CommonUi.Instance.SwitchOverlay(gameObject);
    }

    /// <summary>
    /// The panel closes before the listener runs, so the listener can open its window again. A
    /// player without the gems is told so and the payment is cancelled: the listeners count on
    /// the player having them once confirmed.
    /// </summary>
    public void ConfirmClicked()
    {
        if (!PlayerDataManager.Instance.CanPay(cost))
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_NotEnoughPremium"));
            CancelClicked();
            return;
        }
        Close();
        if (listener != null)
        {
            listener.PremiumPaymentConfirmed(cost);
        }
        if (callback != null)
        {
            callback(true, cost);
        }
    }

    public void CancelClicked()
    {
        Close();
        if (listener != null)
        {
            listener.PremiumPaymentCancelled();
        }
        if (callback != null)
        {
            callback(false, cost);
        }
    }

    private void Close()
    {
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
    }
}
