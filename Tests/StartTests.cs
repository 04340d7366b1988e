/*
 * Tests that start the app through its splash activity on a new, empty data folder or on one
 * prepared beforehand, then check the first page shown, the database the start creates or
 * upgrades, and the Properties carried from one start to the next. Each test first calls
 * TestDevice.NewDevice for a folder of its own; StandInPlatform.StopActivity ends one start before
 * another begins.
 */
using System.IO;
using System.Linq;
using DrareTor.Database;
using DrareTor.Droid;
using DrareTor.Pages;
using DrareTor.Services;
using Launcher;
using Microsoft.EntityFrameworkCore;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Tests
{
    /// <summary>The app started as Android starts it: the MainLauncher activity (the splash screen) first.</summary>
    [Collection("App")]
    public class StartTests
    {
        /// <summary>
        /// Unlike TestDevice.Launch, this sets up no Properties and no rows; whatever the test left
        /// in the folder is what the app finds.
        /// </summary>
        static void Launch() => StandInPlatform.Launch(typeof(SplashScreenActivity).Assembly);

        [Fact]
        public void FirstStartCreatesTheDatabaseAndShowsActivation()
        {
            string folder = TestDevice.NewDevice();
            Launch();

            Assert.IsType<MainActivity>(StandInPlatform.CurrentActivity);
            Assert.IsType<Activation>(Screen.Page);
            Assert.IsType<Switch>(new Screen().Find("UsingFreeVersion"));
            Assert.Equal("5f3c1a2b7d9e4068", DependencyService.Get<MyDevice>().GetIdentifier());
            using (var db = new DoctorDatabaseContext(Path.Combine(folder, "DoctorDatabase.db")))
            {
                // The first start seeds ten common chronic diseases and a single information row
                // at version 42 with an empty custom-field root.
                Assert.Equal(10, db.CommonChronicDiseases.Count());
                DatabaseInforamtion info = db.DatabaseInforamtion.Single();
                Assert.Equal(42, info.Version);
                Assert.Equal("<C></C>", info.CutomFields);
            }
            Assert.Equal(folder, Application.Current.Properties["AttachmentPath"]);
            Assert.Equal(Path.Combine(folder, "Pictures", "Attachments for Computer"), Application.Current.Properties["SendAttachmentPath"]);
        }

        [Fact]
        public void StartOverAVersion38DatabaseUpgradesItAndKeepsThePatients()
        {
            string folder = TestDevice.NewDevice();
            string path = Path.Combine(folder, "DoctorDatabase.db");
            using (var db = new DoctorDatabaseContext(path))
            {
                db.PatientInformation.Add(new PatientInformation { Name = "Old Patient", Gender = 1 });
                db.SaveChanges();
                // Dropping ImagingTests and adding an information row at version 38 imitates an
                // older database; the '$$$' check is the value the upgrade must replace.
                db.Database.ExecuteSqlRaw("ALTER TABLE Visitors DROP COLUMN ImagingTests");
                db.Database.ExecuteSqlRaw("INSERT INTO Visitors (PatientId, RequiredCheck, DateOfVisiting) VALUES ({0}, '$$$', '2020-01-01')", db.PatientInformation.Single().Id);
                db.Database.ExecuteSqlRaw("INSERT INTO DatabaseInforamtion (Version, CutomFields) VALUES (38, '<C></C>')");
            }
            Launch();

            using (var db = new DoctorDatabaseContext(path))
            {
                Visitors visit = db.Visitors.Single();
                // After the upgrade, the placeholder check is replaced, ImagingTests is readable
                // again with no value, and the version reads 42.
                Assert.Equal("Does not need any investigation", visit.RequiredCheck);
                Assert.Null(visit.ImagingTests);
                Assert.Equal(42, db.DatabaseInforamtion.Single().Version);
                Assert.Equal("Old Patient", db.PatientInformation.Single().Name);
            }
        }

        // An upgrade that fails adds no second record: the old version stays for the next start to
        // try again, and each start goes on to its page.
        [Fact]
        public void AStartWhoseUpgradeFailsKeepsTheOneRecordAndStarts()
        {
            string folder = TestDevice.NewDevice();
            string path = Path.Combine(folder, "DoctorDatabase.db");
            using (var db = new DoctorDatabaseContext(path))
            {
                // With RequiredCheck renamed, the upgrade from 38 cannot complete.
                db.Database.ExecuteSqlRaw("ALTER TABLE Visitors RENAME COLUMN RequiredCheck TO Checks");
                db.Database.ExecuteSqlRaw("INSERT INTO DatabaseInforamtion (Version, CutomFields) VALUES (38, '<C></C>')");
            }
            // Two starts in a row, each ending on the activation page (the device holds no
            // activation), show that a failed upgrade doesn't stop the next start.
            for (int start = 0; start < 2; start++)
            {
                Launch();
                Assert.IsType<Activation>(Screen.Page);
                StandInPlatform.StopActivity();
            }
            using (var db = new DoctorDatabaseContext(path))
                Assert.Equal(38, db.DatabaseInforamtion.Single().Version);
        }

        [Fact]
        public void PropertiesWrittenInOneStartAreReadInTheNext()
        {
            string folder = TestDevice.NewDevice();
            Launch();
            Application.Current.Properties["DoctorName"] = "Dr Samir Haddad";
            Application.Current.Properties["DateFormat"] = "dd/MM/yyyy";
            // Stopping the activity ends the first start before the second one reads the
            // Properties back.
            StandInPlatform.StopActivity();

            Launch();

            // The name typed into Properties in the first start fills the activation page's name
            // field in the second.
            Assert.Equal("Dr Samir Haddad", new Screen().Find<Entry>("NameTB").Text);
            Assert.Equal("dd/MM/yyyy", Application.Current.Properties["DateFormat"]);
            Assert.Equal(folder, Application.Current.Properties["AttachmentPath"]);
        }
    }
}
