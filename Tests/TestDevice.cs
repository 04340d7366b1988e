// Test fixture: starts the stand-in device afresh for a test (its own data folder, Forms set up,
// a new Application on the screen, the platform services registered), launches the app on it as
// a device that ran before (activated, say), waits for what the app does in the background and
// offers the screen's answers and records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.StandIn;
using DrareTor.Database;
using DrareTor.Droid;
using DrareTor.Droid.Services;
using DrareTor.Services;
using Launcher;
using Plugin.FilePicker;
using Plugin.Media;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Tests
{
    public static class TestDevice
    {
        /// <summary>A new, empty folder of its own for a test.</summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DrareTorTests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// A device the app has never run on: a new, empty data folder. The app on the screen before
        /// sleeps first, else it saves its Properties into the new folder.
        /// </summary>
        public static string NewDevice()
        {
            StandInPlatform.StopActivity();
            string folder = NewFolder();
            StandInPlatform.DataFolder = folder;
            StandInPlatform.Reset();
            CrossMedia.PicturesFolder = Path.Combine(folder, "Pictures");
            CrossMedia.ImageFile = null;
            CrossFilePicker.FileToPick = null;
            return folder;
        }

        /// <summary>Starts a fresh device and returns its new, empty data folder.</summary>
        public static string Start()
        {
            string folder = NewDevice();
            Forms.Init(new Activity(), null);
            DependencyService.Register<MyDevice, AndroidDevice>();
            DependencyService.Register<DeviceIPAddress, AndroidIPAddress>();
            DependencyService.Register<PhotoResizer, ImageServices>();
            DependencyService.Register<ISaveAndLoad, SaveAndLoad>();
            var app = new DrareTor.App(Path.Combine(folder, "DoctorDatabase.db"));
            Xamarin.Forms.Application.Current = app;
            StandInPlatform.Attach(app);
            return folder;
        }

        /// <summary>The Properties the free-version registration stores.</summary>
        public static Dictionary<string, object> FreeVersion => new Dictionary<string, object>
        {
            ["DoctorName"] = "Doctor Name", ["Specialization"] = "Surgery", ["Address"] = "Main Street", ["PhoneNumber"] = "0123456789", ["IsFreeVersion"] = true,
        };

        public const string ProgramKey = "stored-program-key";

        /// <summary>The Properties an activated device has.</summary>
        public static Dictionary<string, object> Activated => new Dictionary<string, object>(FreeVersion)
        {
            ["ProgramKey"] = ProgramKey, ["ActivationCode"] = "stored-activation-code", ["IsFreeVersion"] = false,
        };

        /// <summary>
        /// Starts the app as the home screen does (at SplashScreenActivity) on a fresh device that has
        /// run before: its first start's settings and these Properties saved, the rows seed adds.
        /// </summary>
        public static string Launch(Dictionary<string, object> properties = null, Action<DoctorDatabaseContext> seed = null)
        {
            string folder = Start();
            foreach (var property in properties ?? new Dictionary<string, object>())
                Xamarin.Forms.Application.Current.Properties[property.Key] = property.Value;
            Xamarin.Forms.Application.Current.SavePropertiesAsync().Wait();
            if (seed != null)
                using (var db = new DoctorDatabaseContext())
                {
                    seed(db);
                    db.SaveChanges();
                }
            StandInPlatform.Launch(typeof(SplashScreenActivity).Assembly);
            return folder;
        }

        /// <summary>
        /// Launches an activated device with no licence server to reach, so the main page's re-check
        /// leaves the activation as it is; the main page is shown.
        /// </summary>
        public static string LaunchActivated(Action<DoctorDatabaseContext> seed = null)
        {
            NoLicenceServer();
            string folder = Launch(Activated, seed);
            Assert.IsType<DrareTor.MainPage>(CurrentPage);
            return folder;
        }

        public const string LicenceHost = "www.activation-server.example";

        /// <summary>The licence host leads to a closed port.</summary>
        public static void NoLicenceServer() => HostRouting.Route(LicenceHost, "127.0.0.1:" + FreePort());

        /// <summary>A TCP port nothing listens on at this address.</summary>
        public static int FreePort(string address = "127.0.0.1")
        {
            var probe = new TcpListener(IPAddress.Parse(address), 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>Waits for the condition, failing after a timeout.</summary>
        public static void Until(Func<bool> done, string what = "the condition")
        {
            for (DateTime end = DateTime.Now + Timeout; !done(); Thread.Sleep(20))
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
        }

        /// <summary>Waits for the condition without holding the thread (the UI thread's posted work goes on).</summary>
        public static async Task UntilAsync(Func<bool> done, string what = "the condition")
        {
            for (DateTime end = DateTime.Now + Timeout; !done(); await Task.Delay(20))
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
        }

        /// <summary>Opens a page from the side menu by tapping its row (found only while shown).</summary>
        public static Page OpenFromMenu(string row)
        {
            Screen.OpenMenu();
            new Screen().Tap(row);
            return Screen.Page;
        }

        /// <summary>Adds this patient to the database and returns it.</summary>
        public static PatientInformation AddPatient(DoctorDatabaseContext db, string name, short gender, DateTime birthDate, short? maritalStatus = null)
        {
            var patient = new PatientInformation { Name = name, Gender = gender, BirthDate = birthDate, MaritalStatus = maritalStatus };
            db.PatientInformation.Add(patient);
            db.SaveChanges();
            return patient;
        }

        /// <summary>Queues the answers to the next alerts (bool or button text), action sheets and prompts (text).</summary>
        public static void Answer(params object[] answers)
        {
            foreach (object answer in answers)
                StandInPlatform.Answers.Enqueue(answer);
        }

        public static List<AlertArguments> Alerts
        {
            get { lock (StandInPlatform.Popups) return StandInPlatform.Popups.OfType<AlertArguments>().ToList(); }
        }

        public static List<ActionSheetArguments> ActionSheets => StandInPlatform.Popups.OfType<ActionSheetArguments>().ToList();

        public static List<Uri> OpenedUris => StandInPlatform.OpenedUris;

        public static List<Android.Content.Intent> Intents => StandInPlatform.Intents;

        /// <summary>The innermost page on the screen.</summary>
        public static Page CurrentPage => StandInPlatform.CurrentPage;
    }
}
