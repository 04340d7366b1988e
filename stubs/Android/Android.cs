// Stand-in for Mono.Android's app, content and OS types (no Android here): contexts, Bundle,
// Intent, the device's storage folder, MIME types, AndroidX's FileProvider and Java.IO.File.
// Intents the app starts are recorded and printed. Activities.cs has the activities, Build.cs the
// device facts, Widgets.cs the views the renderers style.
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms.Platform.Android;

namespace Android.Content
{
    public partial class Context
    {
        public virtual string PackageName => "com.draretor.droid";

        /// <summary>Records and prints the intent, as the OS would hand it to the app that shows it.</summary>
        public virtual void StartActivity(Intent intent) =>
            StandInPlatform.Record(StandInPlatform.Intents, intent, $"Intent: {intent.Action} {intent.Data} ({intent.Type})");
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000,
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action) => Action = action;

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags) => SetFlags(Flags | flags);
    }
}

namespace Android.App
{
    public class Application : Android.Content.Context
    {
        /// <summary>The application's context.</summary>
        public static Android.Content.Context Context { get; } = new Application();
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static partial class Environment
    {
        /// <summary>The device's shared storage ("/sdcard"): the sdcard folder in the app's data folder.</summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = Path.Combine(StandInPlatform.DataFolder, "sdcard");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text) => this.text = text;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["bmp"] = "image/bmp", ["pdf"] = "application/pdf", ["txt"] = "text/plain", ["zip"] = "application/zip",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["mp4"] = "video/mp4", ["mp3"] = "audio/mpeg",
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension) =>
            extension != null && types.TryGetValue(extension.ToLowerInvariant(), out string type) ? type : null;
    }
}

namespace AndroidX.Core.Content
{
    public class FileProvider
    {
        /// <summary>A content:// Uri under the provider's authority for a file it shares.</summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + "/root" + file.AbsolutePath.Replace('\\', '/'));
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => Path = path;

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }
}
