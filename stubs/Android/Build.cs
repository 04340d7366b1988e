// Stand-in for the device facts Mono.Android gives (Android.OS.Build, Settings.Secure) and for
// XLabs' AndroidDevice, with the stand-in device's values: an Android 9 (API 28) phone by
// "StandIn", whose serial reads "unknown" as it does to apps from Android 8 on.
using Android.Content;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Lollipop = 21,
        LollipopMr1 = 22,
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
    }

    public static class Build
    {
        public static string Manufacturer => "StandIn";
        public static string Model => "StandIn Phone";
        public static string Serial => "unknown";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
            public static string Release => "9";
        }
    }
}

namespace Android.Content
{
    public class ContentResolver
    {
    }

    public partial class Context
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>The stand-in device's Android ID (64 bits in hex, as Android gives it).</summary>
            public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? "5f3c1a2b7d9e4068" : null;
        }
    }
}

namespace XLabs.Platform.Device
{
    public class AndroidDevice : IDevice
    {
        public static IDevice CurrentDevice { get; } = new AndroidDevice();

        public string Id => Android.OS.Build.Serial;
        public string Manufacturer => Android.OS.Build.Manufacturer;
        public string FirmwareVersion => Android.OS.Build.VERSION.Release;
    }
}
