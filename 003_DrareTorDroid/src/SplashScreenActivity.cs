/*
 * Launcher activity that immediately starts MainActivity.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace DrareTor.Droid
{
    [Activity(Label = "E-Clinic", Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashScreenActivity : Activity
    {


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // NoHistory drops this activity from the back stack, so Back does not return to it.
            StartActivity(typeof(MainActivity));
        }
    }
}
