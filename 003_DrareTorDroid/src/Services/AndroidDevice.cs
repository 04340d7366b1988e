using DrareTor.Services;
using Xamarin.Forms;
using DrareTor.Droid;
using DrareTor.Droid.Services;
namespace DrareTor.Droid.Services
{
    public class AndroidDevice : MyDevice
    {
        public string GetIdentifier()
        {
            // Every device gets the same fixed string here.
            return "unknown";
        }
    }
}
