/*
 * Zips the app's database and the patients' attachment folders into one backup file, moving a
 * progress bar while it works. The button handler gets the database folder from the database
 * context and a backup folder from the platform's ISaveAndLoad service. It then starts two tasks:
 * ZipToFile writes the entries and raises CopyCount, and CheckProgressbar compares CopyCount with
 * FilesCount to move the bar. The two tasks share only these two counters, and ZipToFile sets
 * FilesCount before it copies anything. Once both tasks are awaited, an alert names the zip and
 * the app returns to the root page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrareTor.Database;
using DrareTor.Services;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateBackup : ContentPage
    {
        /// <summary>
        /// Files copied into the zip so far. It is a double so that CopyCount / FilesCount divides
        /// without a cast.
        /// </summary>
        private double CopyCount = 0;
        /// <summary>
        /// Starts at 1, not 0, so the ratio reads 0/1 = 0 rather than NaN until ZipToFile sets the
        /// real count.
        /// </summary>
        private double FilesCount = 1;
        public CreateBackup()
        {
            InitializeComponent();
            // Closes the side menu while this page is shown; OnDisappearing opens it again.
            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnDisappearing()
        {
            ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        async void CreateBackupButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                string FolderToZip;
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    FolderToZip = db.GetSavingPath();
                }
                // The backup folder is the one Fast Restore searches for the newest .zip.
                string BackupPath = DependencyService.Get<ISaveAndLoad>().GetSavingPath();
                Directory.CreateDirectory(BackupPath);
                // The stamp has fourteen digits, from year down to second, so later backups sort
                // after earlier ones by name.
                string ZipFileName = Path.Combine(BackupPath, "Mobile" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip");
                // The button stays hidden for the rest of this page's life, since the page is
                // popped once the backup is done.
                CreateBackupProgress.IsVisible = ProgressText.IsVisible = true;
                CreateBackupButton.IsVisible = false;

                // The poller starts first, so the bar is already being updated while the files are
                // copied.
                Task Check = new Task(CheckProgressbar);
                Check.Start();
                Task Zip = new Task(() => { ZipToFile(ZipFileName, FolderToZip); });
                Zip.Start();
                await Check;
                await Zip;
                await DisplayAlert("Creating Backup", "Backup is created successfully in:\n" + ZipFileName, "Ok");

                await ApplicationSettings.MainPage.Detail.Navigation.PopToRootAsync();
            }
            catch (Exception)
            {
                return;
            }
        }

        async void CheckProgressbar()
        {
            while (CopyCount != FilesCount)
            {
                await Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(100);
                });
                await CreateBackupProgress.ProgressTo(CopyCount / FilesCount, 100, Easing.Linear);
            }
            await CreateBackupProgress.ProgressTo(1, 100, Easing.Linear);
        }

        /// <summary>
        /// Zips DoctorDatabase.db and each patient's attachment folder (named by the patient id)
        /// with entry names relative to the database folder, the layout UnzipFromStream restores.
        /// </summary>
        public void ZipToFile(string outPathname, string folderName)
        {
            // Only subfolders whose name parses as a long, the patient ids, are taken, with every
            // file below them at any depth.
            var files = Directory.GetDirectories(folderName).Where(x => long.TryParse(Path.GetFileName(x), out _))
                .SelectMany(x => Directory.GetFiles(x, "*", SearchOption.AllDirectories)).ToList();
            // The database goes first and counts in FilesCount, so a database with no attachment
            // folders still gives FilesCount 1.
            files.Insert(0, Path.Combine(folderName, "DoctorDatabase.db"));
            FilesCount = files.Count;
            // Entry names are paths relative to folderName. For example, "/data/files" (11
            // characters) gives offset 12, and "/data/files/5/a.jpg" becomes the entry "5/a.jpg".
            int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(outPathname)))
            {
                // SharpZipLib's levels run from 0 (store) to 9 (smallest); 3 trades size for
                // speed.
                zipStream.SetLevel(3);
                // Disposing the zip stream then also closes the file made by File.Create.
                zipStream.IsStreamOwner = true;
                byte[] buffer = new byte[4096];
                foreach (string file in files)
                {
                    FileInfo fi = new FileInfo(file);
                    zipStream.PutNextEntry(new ZipEntry(ZipEntry.CleanName(file.Substring(folderOffset))) { DateTime = fi.LastWriteTime, Size = fi.Length });
                    using (FileStream streamReader = File.OpenRead(file))
                    {
                        StreamUtils.Copy(streamReader, zipStream, buffer);
                    }
                    zipStream.CloseEntry();
                    CopyCount++;
                }
            }
        }

        private void CreateBackupProgress_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // For example, 3 of 4 files gives (int)(0.75 * 100) = 75, shown as "75%(3 from 4)".
            ProgressText.Text = ((int)(CopyCount / FilesCount * 100)).ToString() + "%(" + CopyCount.ToString() + " from " + FilesCount.ToString() + ")";
        }
    }
}
