/*
 * Restores the app's database from a zip backup, picked either through a file picker or as the
 * newest zip in the backup folder. Both button handlers read the target folder from the database
 * context and open the backup as a stream. They then start two tasks: one extracts the archive
 * into that folder and upgrades the restored database, the other animates the progress bar. The
 * two tasks share CopyCount and FilesCount: extraction raises both for each entry and at the end
 * makes them equal, which is what the progress loop waits for. NeedToShowMenu decides whether
 * leaving the page reopens the side menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrareTor.Database;
using DrareTor.Services;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using Plugin.FilePicker;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RestoreBackupPage : ContentPage
    {
        
        /// <summary>
        /// CopyCount and FilesCount start 100 apart, and each entry raises both, so the ratio
        /// creeps toward 1 without reaching it: after 3 entries it is 3/103, about 2.9%. Only
        /// setting them equal fills the bar.
        /// </summary>
        private double CopyCount = 0;
        private double FilesCount = 100;
        bool NeedToShowMenu = true;
        public RestoreBackupPage()
        {
            InitializeComponent();
            // The side menu is closed while this page is shown; OnDisappearing reopens it unless a
            // restore has begun.
            ApplicationSettings.MainPage.IsPresented = false;
        }
        protected override void OnAppearing()
        {
            NeedToShowMenu = true;
        }

        protected override void OnDisappearing()
        {
            if (NeedToShowMenu)
            {
                ApplicationSettings.MainPage.IsPresented = true;
            }
            base.OnDisappearing();
        }
        async void RestoreBackupButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                string TargetPath;
                Stream data;
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    TargetPath = db.GetSavingPath();
                }
                // Cleared before the picker opens so that the page disappearing during picking or
                // the final navigation does not present the menu; OnAppearing sets it back.
                NeedToShowMenu = false;
               var file = await CrossFilePicker.Current.PickFile();
                // A cancelled pick returns null and leaves the page as it was.
                if (file != null)
                {
                    RestoreBackupProgress.IsVisible = ProgressText.IsVisible= true;
                    RestoreBackupButton.IsVisible = false;
                    // Opens a readable stream on the picked file's path, which the extraction task
                    // consumes.
                    data = new System.Net.WebClient().OpenRead(file.FilePath);

                    Task Check = new Task(CheckProgressbar);
                    Check.Start();
                    // Extraction runs off the UI thread, so the page stays responsive while files
                    // are written.
                    Task UnZip = new Task(()=> {  UnzipFromStream(data, TargetPath); });
                    UnZip.Start();
                    await Check;
                    await UnZip;
                    await DisplayAlert("Restoring Backup", "Backup is restored successfully.", "Ok");
                    
                    // Returns to the root of the detail navigation once the user dismisses the
                    // alert.
                    await ApplicationSettings.MainPage.Detail.Navigation.PopToRootAsync();
                }
            }
            catch (Exception ex)
            {
                await ShowRestoreError(ex);
            }
            
        }
        async void FastRestoreBackupButton_Clicked(object sender, EventArgs e)
        {
            Stream data;
            string TargetPath;
            string BackupPath = DependencyService.Get<ISaveAndLoad>().GetSavingPath();
            await DisplayAlert("Restoring backup",
                "Please ensure that there is a backup in the following path:\n" + BackupPath, "Ok");
            DirectoryInfo info = new DirectoryInfo(BackupPath);
            // Only files whose extension is exactly ".zip" are found; the comparison is
            // case-sensitive, so ".ZIP" files are ignored.
            var zipFiles = info.GetFiles().Where(x => x.Extension == ".zip").ToList();
            if (zipFiles.Count() == 0)
            {
                await DisplayAlert("No backup",
                    "No backup found in the path:\n" + BackupPath, "Ok");
                return;
            }
            // The most recently written zip is the one restored.
            var last = zipFiles.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            try
            {
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    TargetPath = db.GetSavingPath();
                }
                NeedToShowMenu = false;
                RestoreBackupProgress.IsVisible = ProgressText.IsVisible = true;
                RestoreBackupButton.IsVisible = false;
                data = new System.Net.WebClient().OpenRead(Path.Combine(BackupPath,last.Name));

                Task Check = new Task(CheckProgressbar);
                Check.Start();
                Task UnZip = new Task(() => { UnzipFromStream(data, TargetPath); });
                UnZip.Start();
                await Check;
                await UnZip;
                await DisplayAlert("Restoring Backup", "Backup is restored successfully.", "Ok");

                await ApplicationSettings.MainPage.Detail.Navigation.PopToRootAsync();
            }
            catch (Exception ex)
            {
                await ShowRestoreError(ex);
            }

        }

        /// <summary>
        /// Ends a restore that failed: the progress loop stops, the page is shown as before it began
        /// and the error is told.
        /// </summary>
        async Task ShowRestoreError(Exception ex)
        {
            CopyCount = FilesCount;
            RestoreBackupProgress.IsVisible = ProgressText.IsVisible = false;
            // Shows the restore button again and lets leaving the page reopen the menu.
            RestoreBackupButton.IsVisible = NeedToShowMenu = true;
            await DisplayAlert("Restoring Backup", "An error has occured while restoring backup.\nThe error message is:" + ex.Message, "Ok");
        }

        async void CheckProgressbar()
        {
            // Runs until UnzipFromStream sets CopyCount equal to FilesCount after extracting and
            // upgrading the database, or a failed restore does.
            while (CopyCount != FilesCount)
            {
                await Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(100);
                });
                // Animates over 100 ms to the current ratio; the bar's property changes trigger
                // RestoreBackupProgress_PropertyChanged, which refreshes the percentage text.
                await RestoreBackupProgress.ProgressTo(CopyCount / FilesCount, 100, Easing.Linear);
            }
            // Fills the bar once the counters meet, whether the restore ended in success or
            // failure.
            await RestoreBackupProgress.ProgressTo(1, 100, Easing.Linear);
        }

        public void UnzipFromStream(Stream zipStream, string outFolder)
        {
            ZipInputStream zipInputStream = new ZipInputStream(zipStream);
            ZipEntry zipEntry = zipInputStream.GetNextEntry();
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                // The existing database is removed before extraction so the archive's files take
                // its place, once the first entry has shown the file to be a zip.
                db.DeleteDatabase();
            }
            while (zipEntry != null)
            {
                String entryFileName = zipEntry.Name;
                byte[] buffer = new byte[4096];          
                String fullZipToPath = Path.Combine(outFolder, entryFileName);
                string directoryName = Path.GetDirectoryName(fullZipToPath);
                try
                {
                    // Entries whose combined path resolves outside outFolder, such as "../x", are
                    // skipped without being written.
                    if (!IsInsideFolder(fullZipToPath, outFolder))
                    {
                        zipEntry = zipInputStream.GetNextEntry();
                        continue;
                    }
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);
                    
                    // An entry that names a directory has no file name; its folder was just
                    // created, so nothing is written.
                    if (Path.GetFileName(fullZipToPath).Length == 0)
                    {

                        zipEntry = zipInputStream.GetNextEntry();
                        continue;
                    }
                    // File.Create overwrites a file already at that path.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {

                        StreamUtils.Copy(zipInputStream, streamWriter, buffer);
                    }
                    FilesCount++;
                    CopyCount++;
                    zipEntry = zipInputStream.GetNextEntry();
                }
                catch 
                {

                    // A failing entry is still counted so the bar keeps moving, and extraction
                    // goes on with the next entry.
                    FilesCount++;
                    CopyCount++;
                    zipEntry = zipInputStream.GetNextEntry();
                }
            }
            // Closing the zip stream closes the opened backup too.
            zipInputStream.Close();
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                var databaseInfo = db.DatabaseInforamtion.FirstOrDefault();
                // A backup from an older app version has its schema upgraded in place; an equal or
                // newer version is left unchanged.
                if (databaseInfo.Version < ApplicationProperties.ApplicationVersion())
                {
                    UpgradeDatabase(db, databaseInfo.Version);
                }
            }
            // Making the counters equal ends CheckProgressbar's loop.
            CopyCount= FilesCount;
        }
        
        /// <summary>Upgrades a restored database from its stored version and stores the app's version.</summary>
        public static void UpgradeDatabase(DoctorDatabaseContext db, long version)
        {
            db.UpdateDatabase(version);
            // EF Core turns the {0} placeholder into a SQL parameter rather than splicing the
            // value into the text.
            db.Database.ExecuteSqlCommand("update DatabaseInforamtion set Version={0}", ApplicationProperties.ApplicationVersion());
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            // With folder "/data/app" the root becomes "/data/app/", so "/data/app/x" matches by
            // prefix but "/data/app2/x" does not; an empty folder means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        public  int GetFilesCountInBackUp(Stream zipStream)
        {
            // With N entries the first is read before the loop, and each pass reads the next one
            // and adds one, including the last read that returns null, so the result is N.
            int Count=0;
            ZipInputStream zipInputStream = new ZipInputStream(zipStream);
            ZipEntry zipEntry = zipInputStream.GetNextEntry();
            while (zipEntry != null)
            {
                try
                {
                    zipEntry = zipInputStream.GetNextEntry();
                    Count++;
                }
                catch (Exception)
                {

                }
            }
            return Count;
        }

        private void RestoreBackupProgress_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The cast truncates: 3 of 103 shows "2%(103 from 3)", with the total first and the
            // copied count second.
            ProgressText.Text = ((int)(CopyCount / FilesCount * 100)).ToString() + "%(" + FilesCount.ToString() + " from " + CopyCount.ToString() + ")";
        }
    }
}
