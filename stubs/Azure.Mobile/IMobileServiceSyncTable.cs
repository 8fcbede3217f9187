// Stand-in for Microsoft.Azure.Mobile.Client's offline sync table (type test only; no offline store here).
namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public interface IMobileServiceSyncTable<T>
    {
    }
}
