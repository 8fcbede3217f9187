// Stand-in for Plugin.InAppBilling (the store): connects and lists purchases; every purchase answers unpaid unless a test's own call says otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public static class BillingDevice
    {
        public static PurchaseState? NextAnswer;

        public static void CompletePending(string productId)
        {
            var held = InAppBillingImplementation.Held;
            lock (held)
            {
                foreach (var purchase in held.Where(p => p.ProductId == productId && p.State == PurchaseState.PaymentPending))
                {
                    purchase.State = PurchaseState.Purchased;
                }
            }
        }
    }

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new InAppBillingImplementation();
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();
        Task DisconnectAsync();
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType);
        Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    }

    class InAppBillingImplementation : IInAppBilling
    {
        static readonly Dictionary<string, List<InAppBillingPurchase>> HeldByDevice = new Dictionary<string, List<InAppBillingPurchase>>();

        // The purchases the store holds for this device (one device per data folder).
        internal static List<InAppBillingPurchase> Held
        {
            get
            {
                lock (HeldByDevice)
                {
                    string device = System.IO.Path.GetFullPath(Android.App.AndroidDevice.DataFolder);
                    if (!HeldByDevice.TryGetValue(device, out var held))
                    {
                        HeldByDevice[device] = held = new List<InAppBillingPurchase>();
                    }
                    return held;
                }
            }
        }
        bool _connected;

        /// <summary>
        /// Connecting always succeeds in this stub, unlike Plugin.InAppBilling, whose ConnectAsync
        /// gives false when the store's billing service cannot be reached.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            _connected = true;
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            _connected = false;
            return Task.CompletedTask;
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            CheckConnected();
            PurchaseState? answer = BillingDevice.NextAnswer;
            BillingDevice.NextAnswer = null;
            var held = Held;
            lock (held)
            {
                if (held.Any(p => p.ProductId == productId))
                {
                    throw new InAppBillingPurchaseException(PurchaseError.AlreadyOwned, "Item already owned: " + productId);
                }
                if (answer == PurchaseState.Canceled)
                {
                    throw new InAppBillingPurchaseException(PurchaseError.UserCancelled, "The user cancelled the purchase.");
                }
                if (answer != PurchaseState.Purchased && answer != PurchaseState.PaymentPending)
                {
                    throw new InAppBillingPurchaseException(PurchaseError.PaymentInvalid, "No payment was made for " + productId + ".");
                }
                var purchase = new InAppBillingPurchase
                {
                    ProductId = productId,
                    PurchaseToken = Guid.NewGuid().ToString("N"),
                    ItemType = itemType,
                    State = answer.Value
                };
                held.Add(purchase);
                return Task.FromResult(purchase);
            }
        }

        public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier)
        {
            CheckConnected();
            var held = Held;
            lock (held)
            {
                int removed = held.RemoveAll(p => p.ProductId == productId && p.State == PurchaseState.Purchased
                    && p.PurchaseToken == transactionIdentifier);
                return Task.FromResult(removed > 0);
            }
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            CheckConnected();
            var held = Held;
            lock (held)
            {
                return Task.FromResult<IEnumerable<InAppBillingPurchase>>(held.Where(p => p.ItemType == itemType).ToList());
            }
        }

        void CheckConnected()
        {
            if (!_connected)
            {
                throw new InAppBillingPurchaseException(PurchaseError.ServiceDisconnected, "Not connected to the store.");
            }
        }
    }

    public enum ItemType
    {
        InAppPurchase
    }

    public enum PurchaseState
    {
        Purchased,
        Canceled,
        PaymentPending
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public ItemType ItemType { get; set; }
        public PurchaseState State { get; set; }
    }

    public enum PurchaseError
    {
        AppStoreUnavailable,
        BillingUnavailable,
        PaymentInvalid,
        PaymentNotAllowed,
        ServiceUnavailable,
        InvalidProduct,
        UserCancelled,
        ItemUnavailable,
        AlreadyOwned,
        ServiceDisconnected
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message) : base(message)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }
}
