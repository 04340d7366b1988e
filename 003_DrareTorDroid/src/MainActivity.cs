/*
 * Android entry point of the app. It starts Xamarin.Forms, registers the Android implementations
 * of the shared services, and loads the shared App with the paths it uses. The two assembly
 * attributes map the custom entry controls to their Android renderers.
 */
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.OS;
using DrareTor.CustomControls;
using DrareTor.Droid.CustomControls;
using DrareTor.Droid.Services;
using DrareTor.Services;
using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Platform.Device;

[assembly: ExportRenderer(typeof(CustomEntry), typeof(CustomEntryRenderer))]
[assembly: ExportRenderer(typeof(CustomNumericEntry), typeof(CustomNumericEntryRenderer))]

namespace DrareTor.Droid
{
    /// <summary>
    /// Listing ScreenSize and Orientation keeps Android from recreating the activity, and so the
    /// App, when the device is rotated.
    /// </summary>
    [Activity(Label = "E-Clinic", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Forms.Init must run before any Xamarin.Forms use, including the DependencyService
            // registrations below.
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Gives XLabs code a resolver that returns the current Android device for IDevice.
            var resolverContainer = new SimpleContainer();
            resolverContainer.Register<IDevice>(XLabs.Platform.Device.AndroidDevice.CurrentDevice);
            Resolver.SetResolver(resolverContainer.GetResolver());

            // These registrations come before LoadApplication, so pages created by App can already
            // get the services.
            DependencyService.Register<MyDevice, Services.AndroidDevice>();
            DependencyService.Register<DeviceIPAddress, AndroidIPAddress>();
            DependencyService.Register<PhotoResizer, ImageServices>();
            DependencyService.Register<ISaveAndLoad, SaveAndLoad>();

            // The database and the patients' attachment folders (named by the patient id) are kept
            // in the app's own files folder; the camera writes the photos for the computer under
            // the app's pictures folder.
            string folder = FilesDir.AbsolutePath;
            // The App receives the full path of the database file inside the files folder.
            var app = new App(Path.Combine(folder, "DoctorDatabase.db"));
            app.Properties["AttachmentPath"] = folder;
            app.Properties["SendAttachmentPath"] = Path.Combine(GetExternalFilesDir(Android.OS.Environment.DirectoryPictures).AbsolutePath, "Attachments for Computer");
            // Properties are set before loading, so pages can read them from their start.
            LoadApplication(app);
        }
    }
}
