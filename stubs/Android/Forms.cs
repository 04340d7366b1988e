// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init (no renderer here): it sets up the
// platform services, the system styles and the Properties store (a file in the app's data
// folder), applies the device's host routing (HostRouting.cs), and starts the stand-in screen
// (StandInPlatform) that shows pages and answers alerts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            IsInitialized = true;
            Device.SetIdiom(TargetIdiom.Phone);
            Device.Info = new StandInDeviceInfo();
            Device.PlatformServices = new StandInPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, Deserializer>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            global::Android.StandIn.HostRouting.Apply();
            StandInPlatform.Start();
        }
    }

    /// <summary>A 1080x1920 phone screen at density 3 (360x640 in Forms units).</summary>
    class StandInDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>
    /// There is one thread of control: work sent to the main thread runs at once on the caller's
    /// thread, so page code and tests stay in step.
    /// </summary>
    class StandInPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => false;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// This stub always reports the light theme, unlike Android, where the theme follows the
        /// device's night mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => action();

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public string GetMD5Hash(string input) => GetHash(input);

        public Color GetNamedColor(string name) => Color.Default;

        // Android's text sizes in sp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// This stub gives every view the same size, at most 360 by 40, whatever its content,
        /// unlike Android, where the native view is measured.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(widthConstraint, 360), Math.Min(heightConstraint, 40)));

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync().ConfigureAwait(false) : null;
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();

        public void OpenUriAction(Uri uri) => StandInPlatform.Record(StandInPlatform.OpenedUris, uri, "OpenUri: " + uri);

        public void QuitApplication() => Console.WriteLine("Quit");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!callback())
                    timer.Dispose();
                else
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }, null, interval, Timeout.InfiniteTimeSpan);
        }
    }

    class StandInTicker : Ticker
    {
        Timer timer;

        /// <summary>
        /// This stub raises ticks from a thread-pool timer every 16 ms, unlike Android's ticker,
        /// which is driven by a ValueAnimator on the UI thread.
        /// </summary>
        protected override void EnableTimer() =>
            timer = new Timer(_ => SendSignals(16), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>The app's own storage: its data folder.</summary>
    class AppStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(StandInPlatform.DataFolder, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>The styles Device.Styles names, as the Android platform gives them.</summary>
    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var dictionary = new ResourceDictionary();
            dictionary[Device.Styles.TitleStyleKey] = LabelStyle(24);
            dictionary[Device.Styles.SubtitleStyleKey] = LabelStyle(16);
            dictionary[Device.Styles.BodyStyleKey] = LabelStyle(14);
            dictionary[Device.Styles.CaptionStyleKey] = LabelStyle(12);
            dictionary[Device.Styles.ListItemTextStyleKey] = LabelStyle(16);
            dictionary[Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14);
            return dictionary;
        }

        static Style LabelStyle(double fontSize) =>
            new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = fontSize } } };
    }

    /// <summary>Keeps Application.Properties in PropertyStore.forms in the app's data folder.</summary>
    class Deserializer : IDeserializer
    {
        static string StoreFile => Path.Combine(StandInPlatform.DataFolder, "PropertyStore.forms");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            if (!File.Exists(StoreFile))
                return Task.FromResult<IDictionary<string, object>>(null);
            try
            {
                using (var stream = File.OpenRead(StoreFile))
                    return Task.FromResult((IDictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(stream));
            }
            catch (Exception e)
            {
                Log.Warning("Xamarin.Forms PropertyStore", $"Exception while reading Application properties: {e}");
                return Task.FromResult<IDictionary<string, object>>(null);
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            properties = new Dictionary<string, object>(properties);
            if (properties.Count == 0 && !File.Exists(StoreFile))
                return Task.CompletedTask;
            Directory.CreateDirectory(StandInPlatform.DataFolder);
            using (var stream = new FileStream(StoreFile, FileMode.Create, FileAccess.Write))
                new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, properties);
            return Task.CompletedTask;
        }
    }
}
