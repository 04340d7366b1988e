// Test fixture: starts the stand-in device afresh for a test (its own data folder, Forms set up,
// a new Application on the screen, the platform services registered) and offers the screen's
// answers and records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using DrareTor.Droid.Services;
using DrareTor.Services;
using Plugin.FilePicker;
using Plugin.Media;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Tests
{
    public static class TestDevice
    {
        /// <summary>Starts a fresh device and returns its new, empty data folder.</summary>
        public static string Start()
        {
            string folder = Path.Combine(Path.GetTempPath(), "DrareTorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            StandInPlatform.DataFolder = folder;
            StandInPlatform.Reset();
            CrossMedia.PicturesFolder = Path.Combine(folder, "Pictures");
            CrossMedia.ImageFile = null;
            CrossFilePicker.FileToPick = null;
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

        /// <summary>Queues the answers to the next alerts (bool or button text), action sheets and prompts (text).</summary>
        public static void Answer(params object[] answers)
        {
            foreach (object answer in answers)
                StandInPlatform.Answers.Enqueue(answer);
        }

        public static List<AlertArguments> Alerts => StandInPlatform.Popups.OfType<AlertArguments>().ToList();

        public static List<ActionSheetArguments> ActionSheets => StandInPlatform.Popups.OfType<ActionSheetArguments>().ToList();

        public static List<Uri> OpenedUris => StandInPlatform.OpenedUris;

        public static List<Android.Content.Intent> Intents => StandInPlatform.Intents;

        /// <summary>The innermost page on the screen.</summary>
        public static Page CurrentPage => StandInPlatform.CurrentPage;
    }
}
