using UnityEngine;

/// <summary>
/// Tells the player that every builder is busy and offers a new builder or finishing the running
/// work with premium currency.
/// </summary>
public class BusyBuilderPanel : MonoBehaviour
{
    public interface IConfirmNewBuilderListener
    {
        void NewBuilderConfirmed();

        void PremiumPaymentConfirmed(int cost);

        void PremiumPaymentCancelled();
    }
}
