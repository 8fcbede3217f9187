// Stand-in for Mono.Android's Android.Content (Context, Intent, ActivityFlags), Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.OS;
using Android.Util;

namespace Android.Content
{
    public class Context
    {
        /// <summary>
        /// Falls back to this context when no Application has been constructed; Android returns the
        /// process's application context.
        /// </summary>
        public virtual Context ApplicationContext => AndroidDevice.ApplicationContext ?? this;

        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();

        public virtual void StartActivity(Intent intent)
        {
            // Only passes the intent to a callback and does nothing when none is set. Android
            // starts the activity, or throws ActivityNotFoundException when none matches.
            AndroidDevice.StartActivity?.Invoke(intent);
        }

        /// <summary>
        /// Never returns null here, while Android returns null when shared storage is unavailable.
        /// </summary>
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            string path = Path.Combine(Path.GetFullPath(AndroidDevice.DataFolder), "files");
            if (!string.IsNullOrEmpty(type))
            {
                path = Path.Combine(path, type);
            }
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent() { }

        public Intent(Context packageContext, System.Type type)
        {
            ComponentType = type;
        }

        public System.Type ComponentType { get; private set; }
        public string Action { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();
        public Intent InnerIntent { get; private set; }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Extras[name] = value;
            return this;
        }

        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value)
        {
            Extras[name] = new List<IParcelable>(value);
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent { Action = ActionChooser, InnerIntent = target };
            chooser.Extras[ExtraTitle] = title;
            return chooser;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NoHistory = 0x40000000,
        NewTask = 0x10000000,
        ClearWhenTaskReset = 0x80000,
        ClearTop = 0x4000000
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public DisplayMetrics DisplayMetrics => AndroidDevice.Metrics;
    }
}
