/*
 * Tests the backup pages end to end by driving the app's screens on one test thread that acts as
 * the UI thread. Each test launches an activated app and opens a page from the side menu. It taps
 * named buttons, waits for alerts or labels, and then checks the database, the files and the
 * patient list. Helpers write a backup zip of a chosen patient and database version, add a patient
 * at the app's current version, and start a local cloud server that both backup hosts are routed
 * to.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.StandIn;
using DrareTor;
using DrareTor.Database;
using DrareTor.Services;
using Launcher;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using Plugin.FilePicker;
using StandIn.Servers;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>The backup jobs, each run from the side menu of a paid (activated) device.</summary>
    [Collection("App")]
    public class BackupTests
    {
        /// <summary>
        /// The app's UI thread, as Android's main looper runs it: what is posted to it runs in
        /// turn on one thread, after the handler that posted it has returned.
        /// </summary>
        sealed class UiThread : SynchronizationContext
        {
            /// <summary>
            /// Work posted by awaits made on the test thread waits here until the pump loop in Run
            /// takes it.
            /// </summary>
            readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback work, object state)
            {
                // Once CompleteAdding has been called, Add throws InvalidOperationException. Late
                // posts then go to the base context, which runs them on the thread pool.
                try { queue.Add(() => work(state)); }
                catch (InvalidOperationException) { base.Post(work, state); }
            }

            public static void Run(Func<Task> test)
            {
                var ui = new UiThread();
                Task run = null;
                // The test body starts on this thread with the context set, so its awaits resume
                // on this same thread.
                var thread = new Thread(() =>
                {
                    SetSynchronizationContext(ui);
                    // `test` runs synchronously up to its first await that does not complete at
                    // once, and then returns its task.
                    run = test();
                    // The default scheduler is used so this continuation isn't posted to the queue
                    // it is meant to close. Closing the queue ends the foreach loop below.
                    run.ContinueWith(_ => ui.queue.CompleteAdding(), TaskScheduler.Default);
                    // Runs posted work one at a time, in order, until the test task finishes.
                    foreach (Action work in ui.queue.GetConsumingEnumerable())
                        work();
                });
                thread.Start();
                // run is only read after Join, when the thread has set it.
                thread.Join();
                // Rethrows the test's exception, if any, so xUnit reports the failure.
                run.GetAwaiter().GetResult();
            }
        }

        static CloudBackupServer StartCloud(string folder)
        {
            // Port 0 here is followed by a read of cloud.Port after Start, and both host routes
            // point at that port.
            var cloud = new CloudBackupServer(Path.Combine(folder, "Cloud"), 0);
            cloud.Start();
            HostRouting.Route("backup.example", "127.0.0.1:" + cloud.Port);
            HostRouting.Route("www.vendor.example", "127.0.0.1:" + cloud.Port);
            return cloud;
        }

        static void Click(string button) => new Screen().Tap(button);

        static Task UntilAlert(string title) => TestDevice.UntilAsync(() => TestDevice.Alerts.Any(a => a.Title == title));

        /// <summary>Makes the app's database hold just this patient at this version and zips it as a backup.</summary>
        static long WriteBackup(string zipPath, string patient, long version, string attachment = null)
        {
            // Gender 1 is Male.
            var added = new PatientInformation { Name = patient, Gender = 1 };
            using (var db = new DoctorDatabaseContext())
            {
                db.Database.ExecuteSqlRaw("DELETE FROM PatientInformation");
                db.PatientInformation.Add(added);
                // The first save gives `added` its Id, which the visit below needs as PatientId.
                db.SaveChanges();
                // "$$$" is the old visit marker that AssertUpgraded expects the upgrade to
                // rewrite.
                db.Visitors.Add(new Visitors { PatientId = added.Id, DateOfVisiting = DateTime.Today, RequiredCheck = "$$$" });
                db.SaveChanges();
                // Setting an old version, such as 38, makes a restore of this backup run the
                // upgrade.
                db.Database.ExecuteSqlRaw("UPDATE DatabaseInforamtion SET Version = {0}", version);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            using (var zip = new ZipOutputStream(File.Create(zipPath)))
            {
                zip.PutNextEntry(new ZipEntry("DoctorDatabase.db"));
                // The zip takes the live database file's bytes, so the caller's database now holds
                // this patient as well.
                byte[] database = File.ReadAllBytes(FixedDatabasePath.Path);
                zip.Write(database, 0, database.Length);
                if (attachment != null)
                {
                    zip.PutNextEntry(new ZipEntry(added.Id + "/" + attachment));
                    zip.WriteByte(42);
                }
            }
            return added.Id;
        }

        static void AddPatient(string name)
        {
            using (var db = new DoctorDatabaseContext())
            {
                db.PatientInformation.Add(new PatientInformation { Name = name, Gender = 2 });
                db.SaveChanges();
                // Storing the app's own version marks this database as current, so it is not
                // upgraded.
                db.Database.ExecuteSqlRaw("UPDATE DatabaseInforamtion SET Version = {0}", ApplicationProperties.ApplicationVersion());
            }
        }

        /// <summary>The patients MainPage lists, once it is back on the screen.</summary>
        static async Task<string[]> ListedPatients()
        {
            // Waits first, because the list is only filled once MainPage is back on the screen
            // after the job.
            await TestDevice.UntilAsync(() => TestDevice.CurrentPage is MainPage);
            var list = TestDevice.CurrentPage.FindByName<ListView>("PatientsGridView");
            // Rows are read by reflection through their Name property, whatever the row type is.
            return ((System.Collections.IEnumerable)list.ItemsSource).Cast<object>()
                .Select(row => (string)row.GetType().GetProperty("Name").GetValue(row)).ToArray();
        }

        /// <summary>The restored database is upgraded: the old visit marker is rewritten and the app's version stored.</summary>
        static void AssertUpgraded()
        {
            using (var db = new DoctorDatabaseContext())
            {
                Assert.Equal(ApplicationProperties.ApplicationVersion(), db.DatabaseInforamtion.First().Version);
                // Single() also checks that the restored database holds exactly one visit.
                Assert.Equal("Does not need any investigation", db.Visitors.Single().RequiredCheck);
            }
        }

        [Fact]
        public void CreateBackupWritesTheZipIntoTheBackupFolder()
        {
            UiThread.Run(async () =>
            {
                string data = TestDevice.LaunchActivated();
                // The patient is added before the backup, so it must still be listed after the
                // page returns to the root.
                AddPatient("Kept");
                TestDevice.OpenFromMenu("Create Backup");
                Click("CreateBackupButton");
                await UntilAlert("Creating Backup");
                string backups = DependencyService.Get<ISaveAndLoad>().GetSavingPath();
                // Single() checks that exactly one zip with the Mobile prefix was written.
                string zip = Directory.GetFiles(backups, "Mobile*.zip").Single();
                Assert.Contains(zip, TestDevice.Alerts.Single().Message);
                using (var archive = new ZipFile(zip))
                    Assert.NotNull(archive.GetEntry("DoctorDatabase.db"));
                Assert.Equal(new[] { "Kept" }, await ListedPatients());
            });
        }

        [Fact]
        public void RestoreBackupReplacesDatabaseAndAttachmentsAndUpgradesAnOlderVersion()
        {
            UiThread.Run(async () =>
            {
                string data = TestDevice.LaunchActivated();
                string zip = Path.Combine(data, "Downloads", "backup.zip");
                // Backup made at version 38 with one attachment file. The live database is then
                // reset to only "Current", so a restore is visible.
                long id = WriteBackup(zip, "Restored", 38, "photo.jpg");
                using (var db = new DoctorDatabaseContext())
                    db.Database.ExecuteSqlRaw("DELETE FROM PatientInformation");
                AddPatient("Current");
                // A picked file that is no zip is told as an error and leaves the database.
                string notZip = Path.Combine(data, "Downloads", "notes.zip");
                File.WriteAllText(notZip, "not a backup");
                CrossFilePicker.FileToPick = notZip;
                Page page = TestDevice.OpenFromMenu("Restore Backup");
                Click("RestoreBackupButton");
                await UntilAlert("Restoring Backup");
                Assert.StartsWith("An error has occured while restoring backup.", TestDevice.Alerts.Single().Message);
                // After a failure the button is back and the progress bar is hidden, so the
                // restore can be tried again.
                Assert.True(page.FindByName<Button>("RestoreBackupButton").IsVisible);
                Assert.False(page.FindByName<ProgressBar>("RestoreBackupProgress").IsVisible);
                using (var db = new DoctorDatabaseContext())
                    Assert.Equal("Current", db.PatientInformation.Single().Name);

                CrossFilePicker.FileToPick = zip;
                Click("RestoreBackupButton");
                // The first alert was the error, so a second alert is the answer to the real zip.
                await TestDevice.UntilAsync(() => TestDevice.Alerts.Count == 2);
                Assert.Equal("Backup is restored successfully.", TestDevice.Alerts.Last().Message);
                Assert.Equal(new[] { "Restored" }, await ListedPatients());
                // The attachment is unpacked into the data folder under the patient id.
                Assert.True(File.Exists(Path.Combine(data, id.ToString(), "photo.jpg")));
                AssertUpgraded();
            });
        }

        [Fact]
        public void FastRestoreTakesTheNewestZipOrSaysNoBackup()
        {
            UiThread.Run(async () =>
            {
                TestDevice.LaunchActivated();
                string backups = DependencyService.Get<ISaveAndLoad>().GetSavingPath();
                AddPatient("Current");
                Page page = TestDevice.OpenFromMenu("Restore Backup");
                Click("FastRestoreBackupButton");
                // With no zip in the backup folder, the page says so and leaves the database as it
                // is.
                await UntilAlert("No backup");
                using (var db = new DoctorDatabaseContext())
                    Assert.Equal("Current", db.PatientInformation.Single().Name);

                // A newest zip that is no backup is told as an error.
                File.WriteAllText(Path.Combine(backups, "Mobile3.zip"), "not a backup");
                Click("FastRestoreBackupButton");
                await UntilAlert("Restoring Backup");
                Assert.StartsWith("An error has occured while restoring backup.", TestDevice.Alerts.Last().Message);
                Assert.True(page.FindByName<Button>("RestoreBackupButton").IsVisible);

                File.Delete(Path.Combine(backups, "Mobile3.zip"));
                WriteBackup(Path.Combine(backups, "Mobile1.zip"), "Newest", 42);
                // The "Older" backup is written last, so the live database holds "Older" before
                // the restore.
                WriteBackup(Path.Combine(backups, "Mobile2.zip"), "Older", 42);
                // Mobile2's name sorts after Mobile1, but its write time is set a day back. Seeing
                // "Newest" listed shows the choice is by write time, not by name.
                File.SetLastWriteTime(Path.Combine(backups, "Mobile2.zip"), DateTime.Now.AddDays(-1));
                Click("FastRestoreBackupButton");
                await TestDevice.UntilAsync(() => TestDevice.Alerts.Last().Message == "Backup is restored successfully.");
                Assert.Equal(new[] { "Newest" }, await ListedPatients());
            });
        }

        [Fact]
        public void UploadToCloudNeedsAPaidSubscriptionAndStoresTheDatabase()
        {
            UiThread.Run(async () =>
            {
                string data = TestDevice.LaunchActivated();
                CloudBackupServer cloud = StartCloud(data);
                try
                {
                    Page page = TestDevice.OpenFromMenu("Upload backup to cloud");
                    Click("CheckCloudButton");
                    var message = page.FindByName<Label>("MessageLabel");
                    // Before SetPaid, the server refuses, and the message holds yesterday's date.
                    await TestDevice.UntilAsync(() => message.Text.StartsWith("Uploading is not allowed"));
                    Assert.Contains(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), message.Text);
                    Assert.False(page.FindByName<Button>("UploadBackupButton").IsVisible);

                    cloud.SetPaid(TestDevice.ProgramKey);
                    Assert.True(Screen.Back());
                    // Checks with the cloud, then uploads to this address; returns the message told.
                    async Task<string> Upload(string uploadAddress)
                    {
                        // The check always goes to the cloud server. The route is changed to
                        // uploadAddress only after the check has passed, so the upload alone can
                        // be sent elsewhere.
                        HostRouting.Route("backup.example", "127.0.0.1:" + cloud.Port);
                        page = TestDevice.OpenFromMenu("Upload backup to cloud");
                        Click("CheckCloudButton");
                        message = page.FindByName<Label>("MessageLabel");
                        await TestDevice.UntilAsync(() => message.Text.StartsWith("Uploading to cloud is allowed"));
                        HostRouting.Route("backup.example", uploadAddress);
                        int told = TestDevice.Alerts.Count;
                        Click("UploadBackupButton");
                        // The job is done once a new alert appears and MainPage is back.
                        await TestDevice.UntilAsync(() => TestDevice.Alerts.Count > told && TestDevice.CurrentPage is MainPage);
                        return TestDevice.Alerts.Last().Message;
                    }
                    // The cloud out of reach once the check has passed: the upload is told as failed.
                    Assert.StartsWith("An error has occured while uploading backup.", await Upload("127.0.0.1:" + TestDevice.FreePort()));
                    Assert.Equal("Uploading backup to cloud is completed successfully.", await Upload("127.0.0.1:" + cloud.Port));
                    using (var archive = new ZipFile(cloud.BackupPath(TestDevice.ProgramKey)))
                    using (var stored = new MemoryStream())
                    {
                        archive.GetInputStream(archive.GetEntry("DoctorDatabase.db")).CopyTo(stored);
                        // The uploaded zip holds the database byte for byte.
                        Assert.Equal(File.ReadAllBytes(FixedDatabasePath.Path), stored.ToArray());
                    }
                }
                finally
                {
                    // Stops the server even when an assertion fails.
                    cloud.Stop();
                }
            });
        }

        [Fact]
        public void RestoreFromCloudNeedsAPaidSubscriptionAndUpgradesTheDownloadedDatabase()
        {
            UiThread.Run(async () =>
            {
                string data = TestDevice.LaunchActivated();
                CloudBackupServer cloud = StartCloud(data);
                try
                {
                    Page page = TestDevice.OpenFromMenu("Restore backup from Cloud");
                    Click("CheckCloudButton");
                    var message = page.FindByName<Label>("MessageLabel");
                    await TestDevice.UntilAsync(() => message.Text.StartsWith("Downloading is not allowed"));
                    Assert.Contains(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), message.Text);
                    Assert.False(page.FindByName<Button>("DownloadBackupFileBtn").IsVisible);

                    // Stores a version 38 backup in the cloud. AddPatient then leaves the live
                    // database with both "FromCloud" and "Current".
                    WriteBackup(cloud.BackupPath(TestDevice.ProgramKey), "FromCloud", 38);
                    AddPatient("Current");
                    cloud.SetPaid(TestDevice.ProgramKey);
                    Assert.True(Screen.Back());
                    page = TestDevice.OpenFromMenu("Restore backup from Cloud");
                    Click("CheckCloudButton");
                    var creationTime = page.FindByName<Label>("BackupCreationTime");
                    await TestDevice.UntilAsync(() => creationTime.IsVisible);
                    // The label ends with the stored file's write time in "yyyy-MM-dd HH:mm:ss"
                    // format.
                    Assert.EndsWith(File.GetLastWriteTime(cloud.BackupPath(TestDevice.ProgramKey)).ToString("yyyy-MM-dd HH:mm:ss"), creationTime.Text);
                    // A download that fails is told as such and can be tried again.
                    string stored = cloud.BackupPath(TestDevice.ProgramKey);
                    // With the file moved away, the server answers 404, and the alert includes
                    // that status.
                    File.Move(stored, stored + ".away");
                    Click("DownloadBackupFileBtn");
                    await UntilAlert("Restoring Backup");
                    Assert.StartsWith("An error has occured while restoring backup.", TestDevice.Alerts.Last().Message);
                    Assert.Contains("(404) Not Found", TestDevice.Alerts.Last().Message);
                    File.Move(stored + ".away", stored);
                    Click("DownloadBackupFileBtn");
                    await TestDevice.UntilAsync(() => TestDevice.Alerts.Last().Message == "Backup is restored successfully.");
                    // Only "FromCloud" is left, so the download replaced the whole database.
                    Assert.Equal(new[] { "FromCloud" }, await ListedPatients());
                    AssertUpgraded();
                }
                finally
                {
                    cloud.Stop();
                }
            });
        }
    }
}
