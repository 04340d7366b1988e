/*
 * Starts the app by opening the database at the given path, seeding it on first use or upgrading
 * it when its stored version is older than the running one, and then choosing the first page. The
 * activation page opens on first run, or when the app is neither activated nor a free version.
 * Otherwise a master-detail page with a menu and a navigation stack opens.
 */
using System;
using System.Linq;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using DrareTor.Pages;
using DrareTor.Menus;

namespace DrareTor
{
    public partial class App : Application
    {
        public App(string DatabasePath)
        {
            InitializeComponent();
            using (DoctorDatabaseContext DB = new DoctorDatabaseContext(DatabasePath))
            {
                try
                {

                    // The first record holds the schema version, and having no record marks a new
                    // database.
                    DatabaseInforamtion dbInfo = DB.DatabaseInforamtion.FirstOrDefault();
                    if (dbInfo == null)
                    {
                        DB.AddingCommonChronicDiseases();
                        DB.CreateIndexesAndTriggers();
                        dbInfo = new DatabaseInforamtion() { Version = ApplicationProperties.ApplicationVersion(),CutomFields = "<C></C>" };
                        DB.DatabaseInforamtion.Add(dbInfo);
                        DB.SaveChanges();
                    }
                    else if(dbInfo.Version<ApplicationProperties.ApplicationVersion())
                    {
                        // Example: stored version 3 and running version 5 upgrades from 3 and then
                        // records 5.
                        DB.UpdateDatabase(dbInfo.Version);
                        DB.Database.ExecuteSqlCommand("update DatabaseInforamtion set Version=" + ApplicationProperties.ApplicationVersion());
                    }

                }
                catch
                {
                    // A failure while no record is stored lands here and seeds a fresh record. A
                    // failed upgrade of a stored record seeds nothing: its old version stays, so
                    // the upgrade runs again at the next start.
                    if (!DB.DatabaseInforamtion.Any())
                    {
                        DB.AddingCommonChronicDiseases();
                        DB.CreateIndexesAndTriggers();
                        DatabaseInforamtion dbInfo = new DatabaseInforamtion() { Version = ApplicationProperties.ApplicationVersion(), CutomFields = "<C></C>" };
                        DB.DatabaseInforamtion.Add(dbInfo);
                        DB.SaveChanges();
                    }
                }

            }
            if (ApplicationSettings.IsRunFirstTime() || (!ApplicationSettings.IsApplicationActivated() && !ApplicationSettings.IsFreeVersion()))
            {
                MainPage = new Activation(false);
                // Returning here means the menu page is not built while activation is pending.
                return;
            }

            var mp = new MasterDetailPage { Master = new MainPageMenusAsContentPage(), Detail = new NavigationPage(new MainPage()) };
            // The page is kept in the settings as well as set as the main page.
            ApplicationSettings.MainPage = mp;
            MainPage = mp;

        }

        /// <summary>
        /// The lifecycle hooks are empty, so all setup happens in the constructor.
        /// </summary>
        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
