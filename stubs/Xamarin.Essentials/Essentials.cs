// Stand-in for Xamarin.Essentials (its netstandard build throws off-device): the device facts
// that the app reads, with the stand-in device's values, and the Permissions type it imports.
using System;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Manufacturer => "StandIn";
        public static string Model => "StandIn Phone";
        public static string VersionString => "9";
        public static Version Version => new Version(9, 0);
        public static string Platform => "Android";
        public static string Idiom => "Phone";
    }

    public static class Permissions
    {
    }
}
