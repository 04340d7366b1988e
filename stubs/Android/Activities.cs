// Stand-in for Android's activities (no Android here): the [Activity] attribute, the lifecycle the
// OS drives (StandInPlatform.StartActivity creates an activity and runs OnCreate, OnStart and
// OnResume; StopActivity runs OnPause and OnStop), and Xamarin.Forms' FormsAppCompatActivity,
// whose LoadApplication puts the application on the stand-in screen.
using System;
using System.Linq;
using System.Reflection;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Locale = 0x4,
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        public void StartActivity(Type type) => StandInPlatform.StartActivity(type);

        internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        internal void Start() => OnStart();
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void Stop() => OnStop();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            StandInPlatform.Attach(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            application?.SendStart();
        }

        protected override void OnPause()
        {
            base.OnPause();
            application?.SendSleep();
        }
    }

    public static partial class StandInPlatform
    {
        /// <summary>The activity in front.</summary>
        public static global::Android.App.Activity CurrentActivity { get; private set; }

        /// <summary>Starts the app as the home screen does: the activity marked MainLauncher.</summary>
        public static void Launch(Assembly app) =>
            StartActivity(app.GetTypes().Single(t => t.GetCustomAttribute<global::Android.App.ActivityAttribute>()?.MainLauncher == true));

        /// <summary>Creates the activity and brings it to the front (the one in front before is stopped).</summary>
        public static void StartActivity(Type type)
        {
            // An activity started while another is being created comes on once that one is up.
            if (starting)
            {
                pending = type;
                return;
            }
            starting = true;
            try
            {
                var activity = (global::Android.App.Activity)Activator.CreateInstance(type);
                StopActivity();
                CurrentActivity = activity;
                activity.Create(null);
                activity.Start();
                activity.Resume();
            }
            finally
            {
                starting = false;
            }
            if (pending != null)
            {
                Type next = pending;
                pending = null;
                StartActivity(next);
            }
        }

        static bool starting;
        static Type pending;

        /// <summary>Sends the activity in front to the background (the app sleeps).</summary>
        public static void StopActivity()
        {
            CurrentActivity?.Pause();
            CurrentActivity?.Stop();
            CurrentActivity = null;
        }
    }
}
