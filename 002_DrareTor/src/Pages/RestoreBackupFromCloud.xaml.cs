/*
 * Restores a clinic backup from a remote server on a page that keeps the app's side menu closed
 * while it is open. Checking the cloud calls a web endpoint on a worker thread and parses its JSON
 * reply, whose Message value decides which controls are shown, and stores the download address in
 * FileUrl. Downloading clears an E-Clinic folder under the platform saving path and fetches
 * BackupFile.zip into it with WebClient. When the download completes, the archive is extracted
 * while a polling loop drives the progress bar from the CopyCount and FilesCount fields shared
 * with the extraction task. A DoctorDatabase.db found in the archive replaces the current database
 * file and is upgraded when its stored version is older than the application's, then the folder is
 * deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xamarin.Forms;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using DrareTor.Services;
using DrareTor.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.CodeDom.Compiler;
using Microsoft.EntityFrameworkCore;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RestoreBackupFromCloud : ContentPage
    {
        /// <summary>
        /// Set by CheckCloud_Clicked from the reply's Url value and read by
        /// DownloadBackupFileBtn_Click; it stays null until a check has parsed a reply.
        /// </summary>
        string FileUrl;
        /// <summary>
        /// Written by the extraction task and read by the progress loop, which runs until the two
        /// are equal.
        /// </summary>
        double CopyCount = 0,FilesCount = 100;
        /// <summary>
        /// When true, leaving the page reopens the side menu; the contact handlers and a started
        /// restore clear it, and OnAppearing sets it again on return.
        /// </summary>
        bool NeedToShowMenu = true;
        public RestoreBackupFromCloud()
        {
            InitializeComponent();
            // Closes the side menu so it does not cover this page.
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
        async void CheckCloud_Clicked(object sender, EventArgs e)
        {
            CheckCloudButton.Text = "Waiting...";
            CheckCloudButton.IsEnabled = false;
            MessageLabel.Text = "Please wait, we are checking the cloud";
            string message = string.Empty, CreationTime = string.Empty;
            JObject JsonOb = new JObject();
            await Task.Run(() =>
               {
                   try
                   {
                       // Properties throws for a missing ProgramKey entry; the catch below turns
                       // that, like any network or JSON failure, into the Error message.
                       WebRequest request = WebRequest.Create("http://www.vendor.example/Cloud/GetBackFileInServer?key=" + Application.Current.Properties["ProgramKey"]?.ToString());
                       // Bypasses caches so the reply reflects the server's current backup state.
                       request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                       request.Credentials = CredentialCache.DefaultCredentials;

                       using WebResponse response = request.GetResponse();
                       using StreamReader reader = new StreamReader(response.GetResponseStream());
                       string responseFromServer = reader.ReadToEnd();
                       JsonOb = JObject.Parse(responseFromServer);
                       CreationTime = (string)JsonOb["CreationTime"];
                       FileUrl = (string)JsonOb["Url"];
                       message = (string)JsonOb["Message"];
                       reader.Close();
                       response.Close();
                   }
                   catch (Exception)
                   {
                       message = "Error";
                   }
               });

            // The check button is hidden whatever the outcome, so each branch below only decides
            // which controls appear.
            CheckCloudButton.IsVisible = false;
            if (message == "OK")
            {
                MessageLabel.Text = "Backup is found at the cloud, Do you to want to download the database?";
                BackupCreationTime.IsVisible = true;
                BackupCreationTime.Text = "Please notice that the backup is created since " + CreationTime;
                DownloadBackupFileBtn.IsVisible = true;
            }
            else if (message == "End")
            {
                // The End reply is expected to carry BackupEndDate, which is cast to DateTime for
                // display.
                MessageLabel.Text = "Downloading is not allowed because your subscription is ended at " + ((DateTime)JsonOb["BackupEndDate"]).ToString("yyyy-MM-dd") +
                    ".\nPleae contact us to renew your subscription.";
                ContactInfoStack.IsVisible = true;
            }
            else if (message == "Error")
            {
                MessageLabel.Text = "An error occured. Please check the Internet connection";
                MessageLabel.TextColor = Color.Red;
            }
            else
            {
                // Any other Message value gets the same text as Error but keeps the default
                // colour.
                MessageLabel.Text = "An error occured. Please check the Internet connection";
            }
        }
        void DownloadBackupFileBtn_Click(object sender, EventArgs e)
        {
            DownloadBackupFileBtn.Text = "Waiting..";
            DownloadBackupFileBtn.IsEnabled = false;
            RestoreBackupProgress.IsVisible = true;
            // The same folder is rebuilt in DownloadCompleted and UnzipFromStream, so all three
            // must agree on it.
            string TargetPath = Path.Combine(DependencyService.Get<ISaveAndLoad>().GetSavingPath(), "E-Clinic");
            if (Directory.Exists(TargetPath))
            {
                Directory.Delete(TargetPath, true);
                // Polls every 500 ms on the calling thread until the deletion is visible, so
                // CreateDirectory below does not race it.
                while (Directory.Exists(TargetPath))
                {
                    Thread.Sleep(500);
                }
            }
            Directory.CreateDirectory(TargetPath);
            // Returns at once; progress and completion arrive through the WebClient events.
            DownloadFileWithProgress(FileUrl, Path.Combine(TargetPath, "BackupFile.zip"));
        }
        public void DownloadFileWithProgress(string source, string destination)
        {
            try
            {
                WebClient client = new WebClient();
                //Specify here your event handlers   
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgress);
                client.DownloadFileAsync(new Uri(source), destination);
                client.DownloadFileCompleted += DownloadCompleted;
            } catch { }
        }
        /// <summary>
        /// Runs when the WebClient download ends, with e reporting any error or cancellation.
        /// </summary>
        private async void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {

            try
            {
                // A failed or cancelled download leaves no backup to restore.
                if (e.Error != null || e.Cancelled)
                    throw e.Error ?? new OperationCanceledException();
                // Rebuilt the same way as in DownloadBackupFileBtn_Click, so it points at the
                // folder that holds BackupFile.zip.
                string TargetPath = Path.Combine(DependencyService.Get<ISaveAndLoad>().GetSavingPath(), "E-Clinic");
                // Stops OnDisappearing from reopening the menu when the page is popped after the
                // restore.
                NeedToShowMenu = false;
                RestoreBackupProgress.IsVisible = ProgressText.IsVisible = true;
                WebClient client = new WebClient();
                var data = client.OpenRead(Path.Combine(TargetPath, "BackupFile.zip"));
                // The progress loop and the extraction run side by side and exchange state only
                // through CopyCount and FilesCount.
                Task ProgressTask = new Task(CheckProgressbar);
                ProgressTask.Start();
                Task UnzipTask = new Task(() => {
                    UnzipFromStream(data, TargetPath);
                });
                UnzipTask.Start();

                await ProgressTask;
                await UnzipTask;
                // The downloaded archive and its extracted files are removed once the database
                // file has been copied out.
                Directory.Delete(TargetPath, true);
                while (Directory.Exists(TargetPath))
                {
                    await Task.Run(() =>
                    {
                        Thread.Sleep(100);
                    });
                }
                await DisplayAlert("Restoring Backup", "Backup is restored successfully.", "Ok");
                await ApplicationSettings.MainPage.Detail.Navigation.PopToRootAsync();

            }catch(Exception ex)
            {
                // The progress loop stops and the page is left as before the download, so it can
                // be tried again.
                CopyCount = FilesCount;
                RestoreBackupProgress.IsVisible = ProgressText.IsVisible = false;
                DownloadBackupFileBtn.Text = "Download Backup";
                DownloadBackupFileBtn.IsEnabled = NeedToShowMenu = true;
                await DisplayAlert("Restoring Backup", "An error has occured while restoring backup.\nThe error message is:" + ex.Message, "Ok");
            }

        }
        /// <summary>
        /// Refreshes the bar every 100 ms from the ratio CopyCount / FilesCount until the catch in
        /// DownloadCompleted or the end of UnzipFromStream makes the two equal.
        /// </summary>
        async void CheckProgressbar()
        {
            // No need to stop progress bar when it needed to ; it is ok to continue increasing
            while (CopyCount != FilesCount)
            {
                await Task.Run(() =>
                {
                    Thread.Sleep(100);
                });
                // FilesCount starts at 100 and both counters grow by one per file, so after 3
                // files the bar shows 3 / 103, about 0.03.
                await RestoreBackupProgress.ProgressTo((CopyCount / FilesCount), 100, Easing.Linear);
            }
            // finishing the progress bar 
            await RestoreBackupProgress.ProgressTo(1, 100, Easing.Linear);
        }
        /// <summary>
        /// Reads the archive entry by entry, writes each file under outFolder and then applies the
        /// database it contains, if any.
        /// </summary>
        public void UnzipFromStream(Stream zipStream, string outFolder)
        {

            ZipInputStream zipInputStream = new ZipInputStream(zipStream);
            ZipEntry zipEntry = zipInputStream.GetNextEntry();
            while (zipEntry != null)
            {
                String entryFileName = zipEntry.Name;
                // Optionally match entrynames against a selection list here to skip as desired.
                // The unpacked length is available in the zipEntry.Size property.

                byte[] buffer = new byte[4096];     // 4K is optimum

                // Manipulate the output filename here as desired.
                var fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName));

                // Skip entries that would be written outside the output folder
                if (!IsInsideFolder(outFolder, fullZipToPath))
                {
                    // For example, an entry named ../x resolves to the parent of outFolder, fails
                    // the check and is passed over.
                    zipEntry = zipInputStream.GetNextEntry();
                    continue;
                }

                var directoryName = Path.GetDirectoryName(fullZipToPath);
                // With outFolder /data/E-Clinic, entry images/a.png gives /data/E-Clinic/images,
                // which is created before the file is written.
                if (directoryName.Length > 0)
                    Directory.CreateDirectory(directoryName);

                // Skip directory entry
                if (Path.GetFileName(fullZipToPath).Length == 0)
                {
                    // A name ending in a separator, such as images/, has an empty file name, so
                    // only its folder was created above.
                    zipEntry = zipInputStream.GetNextEntry();
                    continue;
                }

                // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                // of the file, but does not waste memory.
                // The "using" will close the stream even if an exception occurs.
                using (FileStream streamWriter = File.Create(fullZipToPath))
                {
                    // Copies the entry's uncompressed bytes through the 4096-byte buffer.
                    StreamUtils.Copy(zipInputStream, streamWriter, buffer);
                }

                // To calculate the progress
                FilesCount += 1;
                CopyCount += 1;
                zipEntry = zipInputStream.GetNextEntry();
            }
            // Closing the zip stream closes the downloaded file too, before its folder is deleted.
            zipInputStream.Close();
            // Updating the database
            string PathOfDoctorDatabase = Path.Combine(outFolder, "DoctorDatabase.db");

            // Without this file the archive's contents are extracted but the current database is
            // left as it was.
            if (File.Exists(PathOfDoctorDatabase))
            {
                byte[] DoctorDatabase = File.ReadAllBytes(Path.Combine(outFolder, "DoctorDatabase.db"));
                string CurrentPath = string.Empty;
                using (DoctorDatabaseContext DbContext = new DoctorDatabaseContext())
                {
                    // The first context is used only to find and delete the current database file,
                    // and it is disposed before that path is overwritten.
                    CurrentPath = DbContext.GetDatabaseFilePath();
                    DbContext.DeleteDatabase();

                }
                // A fresh context is opened afterwards so it reads the restored file.
                File.WriteAllBytes(CurrentPath, DoctorDatabase);
                using (DoctorDatabaseContext doctorDatabaseContext = new DoctorDatabaseContext())
                {
                    // The version is read from the first DatabaseInforamtion row of the restored
                    // file; an older backup is passed with its version to
                    // RestoreBackupPage.UpgradeDatabase.
                    long DatabaseVersion = doctorDatabaseContext.DatabaseInforamtion.FirstOrDefault().Version, AppVersion = ApplicationProperties.ApplicationVersion();
                    if (DatabaseVersion < AppVersion)
                        RestoreBackupPage.UpgradeDatabase(doctorDatabaseContext, DatabaseVersion);
                }
            }

            // Making the counters equal ends the progress loop, which then fills the bar.
            CopyCount = FilesCount;
        }
        
        /// <summary>
        /// Tells whether fullPath lies under folder by comparing the normalised paths as ordinal,
        /// case-sensitive prefixes.
        /// </summary>
        private static bool IsInsideFolder(string folder, string fullPath)
        {
            string basePath = Path.GetFullPath(folder);
            // The trailing separator stops a sibling such as /data/E-Clinic2/x from matching
            // /data/E-Clinic.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }

        // to show percentage of downloading as progress bar  
        private void DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            // Maps the 0 to 100 percentage onto the bar's 0 to 1 range, so 45 becomes 0.45.
            RestoreBackupProgress.Progress = e.ProgressPercentage * 0.01;
            
        }
        void OpenWebsite(object sender, EventArgs e)
        {
            // Leaving the page for an external app must not reopen the side menu, and OnAppearing
            // sets the flag again on return.
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("http://www.vendor.example"));
        }
        void OpenFacebook(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("https://www.facebook.com/VendorPage"));
        }
        void CallPhoneNumber(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("tel:000000000000"));
        }
        void OpenMap(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("https://www.google.com/maps/search/?api=1&query=0,0"));
        }

        
    }
}
