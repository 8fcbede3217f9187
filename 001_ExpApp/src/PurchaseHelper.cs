/*
 * Buys and checks consumable credit products through Plugin.InAppBilling. Each method connects to
 * the store, does its work and disconnects in finally, and reports its outcome as a string instead
 * of throwing. That string is a consumed or not-consumed marker, PaymentPendingAtt, a purchase
 * state name or an error key. Error keys from MakePurchase are keys of PurchaseErrorMessage, so
 * their text can be looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;

namespace ExpApp
{
    public class PurchaseHelper
    {
        /// <summary>
        /// This is a const so the dictionary initializer below can use it as a key; an instance
        /// field could not be used there.
        /// </summary>
        public const string PaymentPendingAtt = "PaymentPending";
        public string ProductConsumedString = "ProductConsumed";
        public string ProductNotConsumedString = "ProductNotConsumed";

        private const string NotConnectedKey = "NotConnected";
        private const string PurchaseFailedKey = "PurchaseFailed";
        private const string GeneralErrorKey = "GeneralError";

        // Message for every error key MakePurchase returns (store errors by PurchaseError name)
        public Dictionary<string, string> PurchaseErrorMessage = new Dictionary<string, string>
        {
            { PaymentPendingAtt, "Your payment is pending. Your Extraction Credits will be added when the payment is complete" },
            { NotConnectedKey, "Unable to connect to the store" },
            { PurchaseFailedKey, "The purchase was not completed" },
            { GeneralErrorKey, "The store could not process the purchase" },
            { "UserCancelled", "The purchase was cancelled" },
            { "AlreadyOwned", "A previous purchase of this item is still being processed" },
            { "ItemUnavailable", "This Extraction Credit amount is not available" },
            { "InvalidProduct", "This Extraction Credit amount is not available" },
            { "BillingUnavailable", "Billing is not available on this device" },
            { "PaymentInvalid", "The payment was not accepted" },
            { "PaymentNotAllowed", "Payments are not allowed on this device" },
            { "ServiceUnavailable", "The store is not available" },
            { "AppStoreUnavailable", "The store is not available" }
        };

        public async Task<string> MakePurchase(string productId)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                // Returning here still runs the finally block, so a failed connect is also
                // followed by DisconnectAsync.
                if (!await billing.ConnectAsync()) return NotConnectedKey;

                InAppBillingPurchase purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase);

                if (purchase == null) return PurchaseFailedKey;
                // A pending payment returns before consumption, so nothing is consumed until the
                // store reports the purchase as purchased.
                if (purchase.State == PurchaseState.PaymentPending) return PaymentPendingAtt;
                if (purchase.State != PurchaseState.Purchased) return PurchaseFailedKey;

                // Credits are consumable: consume so the same amount can be bought again
                bool consumed = await billing.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                // ProductNotConsumedString means the store reported the purchase as completed but
                // consuming it failed.
                return consumed ? ProductConsumedString : ProductNotConsumedString;
            }
            catch (InAppBillingPurchaseException purchaseException)
            {
                // The enum name is the key, so UserCancelled, for example, maps to its own text. A
                // name missing from the dictionary falls back to GeneralError.
                string errorKey = purchaseException.PurchaseError.ToString();
                return PurchaseErrorMessage.ContainsKey(errorKey) ? errorKey : GeneralErrorKey;
            }
            catch (Exception)
            {
                return GeneralErrorKey;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }

        // PaymentPendingAtt while the purchase of productId waits for payment, else the purchase state (or an error key)
        public async Task<string> CheckPurchaseStatus(string productId)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                if (!await billing.ConnectAsync()) return NotConnectedKey;

                IEnumerable<InAppBillingPurchase> purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
                // Takes the first purchase with a matching product ID; a null list counts as none
                // found.
                InAppBillingPurchase purchase = purchases?.FirstOrDefault(p => p.ProductId == productId);

                if (purchase == null) return String.Empty;
                // Other states are returned by enum name, such as Purchased, which has no entry in
                // PurchaseErrorMessage. No match gives an empty string.
                return purchase.State == PurchaseState.PaymentPending ? PaymentPendingAtt : purchase.State.ToString();
            }
            catch (Exception)
            {
                return GeneralErrorKey;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }
    }
}
