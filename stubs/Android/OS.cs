// Stand-in for Mono.Android's Android.OS (Bundle, PersistableBundle, IParcelable), Android.Net.Uri and Android.Runtime.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class BaseBundle
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void PutString(string key, string value)
        {
            _values[key] = value;
        }

        public string GetString(string key)
        {
            return _values.TryGetValue(key, out object value) ? value as string : null;
        }

        public ICollection<string> KeySet()
        {
            return _values.Keys;
        }
    }

    public class Bundle : BaseBundle, IParcelable
    {
    }

    public class PersistableBundle : BaseBundle, IParcelable
    {
    }
}

namespace Android.Net
{
    public class Uri : Android.OS.IParcelable
    {
        public Uri(string authority, string filePath)
        {
            Authority = authority;
            FilePath = filePath;
        }

        public string Authority { get; }
        public string FilePath { get; }

        public override string ToString()
        {
            // The path is always /files/ plus the bare file name, so subfolders are dropped,
            // whereas FileProvider maps the file through the app's configured paths.
            return "content://" + Authority + "/files/" + System.IO.Path.GetFileName(FilePath);
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        // Resource ids here are the constants compiled into Resource.Designer.cs; there are no library ids to merge.
        public static void UpdateIdValues()
        {
        }
    }
}
