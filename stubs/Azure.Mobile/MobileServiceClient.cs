// Stand-in for Microsoft.Azure.Mobile.Client (MobileServiceClient, tables, VersionAttribute, CurrentPlatform) and its backend: tables are JSON files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceClient
    {
        internal static readonly object StoreLock = new object();
        private readonly string storeFolder;

        public MobileServiceClient(string mobileAppUri)
        {
            var root = Environment.GetEnvironmentVariable("MOBILE_SERVICES_STORE");
            if (string.IsNullOrEmpty(root))
            {
                var deviceData = Environment.GetEnvironmentVariable("DEVICE_DATA");
                root = System.IO.Path.Combine(string.IsNullOrEmpty(deviceData) ? "device-data" : deviceData, "mobile-services");
            }
            // No request is ever made: each host gets its own folder of JSON table files under
            // MOBILE_SERVICES_STORE, else under DEVICE_DATA/mobile-services, else under
            // device-data/mobile-services.
            storeFolder = System.IO.Path.Combine(root, new Uri(mobileAppUri).Host);
        }

        public IMobileServiceTable<T> GetTable<T>()
        {
            var tableName = typeof(T).GetCustomAttribute<JsonObjectAttribute>()?.Title ?? typeof(T).Name;
            return new MobileServiceTable<T>(System.IO.Path.Combine(storeFolder, tableName + ".json"), tableName);
        }
    }

    public interface IMobileServiceTable<T>
    {
        Task<List<T>> ToListAsync();
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);
        Task InsertAsync(T instance);
        Task UpdateAsync(T instance);
        Task DeleteAsync(T instance);
    }

    public interface IMobileServiceTableQuery<T>
    {
        Task<List<T>> ToListAsync();
    }

    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message) : base(message)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class VersionAttribute : Attribute
    {
    }

    public static class CurrentPlatform
    {
        public static void Init()
        {
        }
    }

    internal class MobileServiceTable<T> : IMobileServiceTable<T>, IMobileServiceTableQuery<T>
    {
        private readonly string file;
        private readonly string tableName;
        private readonly Func<T, bool> filter;
        private readonly JsonProperty idProperty;
        private readonly JsonProperty versionProperty;

        public MobileServiceTable(string file, string tableName, Func<T, bool> filter = null)
        {
            this.file = file;
            this.tableName = tableName;
            this.filter = filter;
            var contract = (JsonObjectContract)JsonSerializer.CreateDefault().ContractResolver.ResolveContract(typeof(T));
            idProperty = contract.Properties.FirstOrDefault(p => string.Equals(p.PropertyName, "id", StringComparison.OrdinalIgnoreCase));
            versionProperty = contract.Properties.FirstOrDefault(p => p.AttributeProvider.GetAttributes(typeof(VersionAttribute), true).Count > 0);
            if (idProperty == null)
            {
                throw new InvalidOperationException("No 'id' member found on type " + typeof(T).Name);
            }
        }

        public Task<List<T>> ToListAsync()
        {
            lock (MobileServiceClient.StoreLock)
            {
                var items = Load().Select(row => row.ToObject<T>());
                return Task.FromResult((filter == null ? items : items.Where(filter)).ToList());
            }
        }

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The predicate is compiled and run in memory over every row, so it accepts any
            // expression, where the real client translates it to an OData query and throws
            // NotSupportedException for what it cannot translate.
            var compiled = predicate.Compile();
            return new MobileServiceTable<T>(file, tableName, filter == null ? compiled : item => filter(item) && compiled(item));
        }

        public Task InsertAsync(T instance)
        {
            lock (MobileServiceClient.StoreLock)
            {
                var rows = Load();
                var id = (string)idProperty.ValueProvider.GetValue(instance);
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString();
                }
                if (Find(rows, id) != null)
                {
                    throw new MobileServiceInvalidOperationException("Conflict: an item with id '" + id + "' already exists in table '" + tableName + "'.");
                }
                idProperty.ValueProvider.SetValue(instance, id);
                // Versions here are decimal counters starting at "1", which UpdateAsync raises by
                // one on each update, where the service returns an opaque version string.
                versionProperty?.ValueProvider.SetValue(instance, "1");
                rows.Add(JObject.FromObject(instance));
                Save(rows);
            }
            return Task.CompletedTask;
        }

        public Task UpdateAsync(T instance)
        {
            lock (MobileServiceClient.StoreLock)
            {
                var rows = Load();
                var stored = FindExisting(rows, instance);
                var version = (string)versionProperty?.ValueProvider.GetValue(instance);
                var storedVersion = versionProperty == null ? null : (string)stored[versionProperty.PropertyName];
                if (!string.IsNullOrEmpty(version) && version != storedVersion)
                {
                    throw new MobileServiceInvalidOperationException("Precondition Failed: the item in table '" + tableName + "' was changed since it was read.");
                }
                long.TryParse(storedVersion, out var number);
                versionProperty?.ValueProvider.SetValue(instance, (number + 1).ToString());
                rows[rows.IndexOf(stored)] = JObject.FromObject(instance);
                Save(rows);
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(T instance)
        {
            lock (MobileServiceClient.StoreLock)
            {
                var rows = Load();
                rows.Remove(FindExisting(rows, instance));
                Save(rows);
            }
            return Task.CompletedTask;
        }

        private JObject FindExisting(List<JObject> rows, T instance)
        {
            var id = (string)idProperty.ValueProvider.GetValue(instance);
            if (string.IsNullOrEmpty(id))
            {
                throw new MobileServiceInvalidOperationException("The item has no id.");
            }
            return Find(rows, id) ?? throw new MobileServiceInvalidOperationException("Not Found: no item with id '" + id + "' in table '" + tableName + "'.");
        }

        private JObject Find(List<JObject> rows, string id)
        {
            return rows.FirstOrDefault(row => string.Equals((string)row[idProperty.PropertyName], id, StringComparison.OrdinalIgnoreCase));
        }

        private List<JObject> Load()
        {
            var source = file;
            if (!File.Exists(source))
            {
                // A table starts from the data file shipped with the stand-in, if there is one
                source = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MobileServiceClient).Assembly.Location), "MobileServicesSeed", tableName + ".json");
                if (!File.Exists(source))
                {
                    return new List<JObject>();
                }
            }
            return JArray.Parse(File.ReadAllText(source)).Cast<JObject>().ToList();
        }

        private void Save(List<JObject> rows)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            var temp = file + ".tmp";
            File.WriteAllText(temp, new JArray(rows).ToString(Formatting.Indented));
            File.Move(temp, file, true);
        }
    }
}
