/*
 * Returns the device's Android ID from the secure settings.
 */
using DrareTor.Services;
namespace DrareTor.Droid.Services
{
    public class AndroidDevice : MyDevice
    {
        public string GetIdentifier()
        {
            return Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
        }
    }
}
