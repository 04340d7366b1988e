/*
 * Checks with a remote service whether the stored program key may upload backups, then zips the
 * local DoctorDatabase.db into a timestamped archive and posts it as a multipart form to that
 * service. The check button sends a GET whose JSON Message field picks the text shown and whether
 * the upload button appears. The upload runs a fixed sequence: compress on one task, close the
 * archive, wait for BackupCreated, upload on another task, wait for UploadingFinished, then return
 * to the navigation root. Fields are the shared state between these worker tasks and two polling
 * loops that animate progress bars: CopyCount against FilesCount for compression, and
 * BufferedBytes against FileLength for reading the archive into the request body.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UploadBackupToCloudPage : ContentPage
    {
        /// <summary>
        /// Compression progress is CopyCount / FilesCount. FilesCount is never changed from 1, so
        /// the ratio is 0 until CopyCount becomes 1, and starting at 1 keeps the division from
        /// giving NaN.
        /// </summary>
        private double FilesCount = 1;
        private double CopyCount;
        /// <summary>
        /// Set together by ZipDatabaseFile. CreateAndUploadBackup polls BackupCreated before it
        /// passes ZipFileName to the upload.
        /// </summary>
        private string ZipFileName;
        private bool BackupCreated;
        /// <summary>
        /// Upload progress is BufferedBytes / FileLength, filled in by UploadFilesToRemoteUrl as
        /// the archive is read. Starting at 1 makes the ratio 0 / 1 = 0, not NaN, before the real
        /// length is known.
        /// </summary>
        private long FileLength = 1;
        private double BufferedBytes;
        /// <summary>
        /// Holds the count from the latest Read in UploadFilesToRemoteUrl; a zero ends its read
        /// loop.
        /// </summary>
        int bytesRead;
        /// <summary>
        /// Set by UploadBackup after its result alert is queued, whether or not the upload worked.
        /// CreateAndUploadBackup waits for it before leaving the page.
        /// </summary>
        private bool UploadingFinished;

        public UploadBackupToCloudPage()
        {
            InitializeComponent();
            Services.ApplicationSettings.MainPage.IsPresented = false;

        }
        protected override void OnDisappearing()
        {
            // Restores the IsPresented value that the constructor cleared, so the two calls
            // bracket the time the page is shown.
            Services.ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        /// <summary>
        /// Asks the service whether the stored ProgramKey may upload and shows the outcome. The
        /// request runs in Task.Run so the blocking GetResponse stays off the UI thread. The
        /// exception is caught if the key is missing from App.Current.Properties, if the request
        /// fails or if the reply is not JSON. Result then stays an empty JObject, Message reads as
        /// null, and the final else branch shows the connection message.
        /// </summary>
        private async void CheckCloudButton_Clicked(object sender, EventArgs e)
        {
            CheckCloudButton.IsVisible = false;
            MessageLabel.Text = "Please wait, we are checking your cloud subscription ......";

            Newtonsoft.Json.Linq.JObject Result = new Newtonsoft.Json.Linq.JObject();
            await Task.Run(() =>
            {

                try
                {

                    System.Net.WebRequest request = System.Net.WebRequest.Create(
                    "https://backup.example/Cloud/CheckIfUploadingAllowed?key=" + App.Current.Properties["ProgramKey"].ToString());
                    request.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    using System.Net.WebResponse response = request.GetResponse();
                    using System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream());
                    string responseFromServer = reader.ReadToEnd();

                    Result = Newtonsoft.Json.Linq.JObject.Parse(responseFromServer);
                    
                    reader.Close();
                    response.Close();
                }
                catch
                {
                    // This runs on a worker thread, so the label is changed on the UI thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MessageLabel.Text = "An error occured. Please check the Internet connection";
                        MessageLabel.TextColor = Color.DarkRed;
                    });
                }

           });

            string CheckResult = (string)Result["Message"];
            // Once the reply is in, the check can be made again unless uploading is allowed.
            CheckCloudButton.IsVisible = CheckResult != "Ok";

            if (CheckResult == "Ok")
            {
                // Only the Ok and End replies read BackupEndDate, casting it to DateTime and
                // showing it as yyyy-MM-dd.
                MessageLabel.Text = "Uploading to cloud is allowed.\nYou can still upload your data untill " +((DateTime)Result["BackupEndDate"]).ToString("yyyy-MM-dd");
                MessageLabel.TextColor = Color.DarkGreen;
                UploadBackupButton.IsVisible = true;
            }
            else if (CheckResult == "End")
            {
                MessageLabel.Text = "Uploading is not allowed because your subscription is ended at " + ((DateTime)Result["BackupEndDate"]).ToString("yyyy-MM-dd")+
                    ".\nPleae contact us to renew your subscription.\nPhone:000-000-0000 (Viber, Whatsapp, Telegram are available.)";
                MessageLabel.TextColor = Color.DarkRed;

            }
            else if (CheckResult == "No")
            {
                MessageLabel.Text = "An error occured, please contact us.\nPhone:000-000-0000 (Viber, Whatsapp, Telegram are available.)";

                MessageLabel.TextColor = Color.DarkRed;

            }
            else
            {
                MessageLabel.Text = "An error occured. Please check the Internet connection";
                MessageLabel.TextColor = Color.DarkRed;

            }


        }

        /// <summary>
        /// Zips the folder returned by the database context's GetSavingPath into a file named
        /// Mobile plus a yyyyMMddHHmmss timestamp, placed in the folder from
        /// ISaveAndLoad.GetSavingPath. CreateAndUploadBackup is async void and returns to this
        /// caller at its first pending await, so this catch only sees exceptions raised before that
        /// point.
        /// </summary>
        private void UploadToCloud_Clicked(object sender, EventArgs e)
        {
            using (Database.DoctorDatabaseContext dataBaseContext = new Database.DoctorDatabaseContext())
            {
                try
                {
                    string MyFolderToZip = System.IO.Path.Combine(dataBaseContext.GetSavingPath());

                    CreateAndUploadBackup(System.IO.Path.Combine(DependencyService.Get<Services.ISaveAndLoad>().GetSavingPath(), "Mobile" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip"),
                                 MyFolderToZip);
                }
                catch
                {
                }
            }
        }

       /// <summary>
       /// Runs the whole backup: it builds the archive, uploads it, then pops back to the
       /// navigation root. Each stage starts a polling progress-bar task beside the work task.
       /// </summary>
       public async void CreateAndUploadBackup(string outPathname, string folderName)
        {

            UploadBackupButton.IsEnabled = false;
            UploadBackupButton.Text = "Please wait ...";
            System.IO.FileStream fsOut = System.IO.File.Create(outPathname);
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(fsOut);

            // Level 3 on SharpZipLib's 0 to 9 scale, with no password on the entries.
            zipStream.SetLevel(3);
            zipStream.Password = null;
            // folderOffset strips the folder prefix from entry paths. For folder /data/app (9
            // characters) the offset is 10, and /data/app/DoctorDatabase.db becomes
            // DoctorDatabase.db.
            int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);
            CreateBackupProgress.IsVisible = ProgressText.IsVisible = true;

            // CheckProgressbar is async void, so this Task only wraps its start. The Task
            // completes at the method's first await, and awaiting it does not wait for the bar,
            // whose loop keeps polling until CopyCount equals FilesCount.
            Task progressBarTask = new Task(CheckProgressbar);
            progressBarTask.Start();



           // ZipDatabaseFile is synchronous, so awaiting zipTask waits for the zip entry to be
           // fully written before the stream is closed.
           Task zipTask= new Task(() => ZipDatabaseFile(outPathname, folderName, zipStream, folderOffset));
            zipTask.Start();

            await progressBarTask;
            await zipTask;

            // With IsStreamOwner true, closing the zip stream finishes the archive and also closes
            // fsOut, so the file is complete on disk before the upload reads it.
            zipStream.IsStreamOwner = true;
            zipStream.Close();

            // Both bars and loops stop once CopyCount equals FilesCount. FilesCount stays 1, so
            // copying it here ends the compression loop in CheckProgressbar even if
            // ZipDatabaseFile never set CopyCount.
            CopyCount = FilesCount;

            // Polls every 100 ms until ZipDatabaseFile has stored ZipFileName, because the
            // upload step reads it.
            while (!BackupCreated)
                await Task.Run(() => { System.Threading.Thread.Sleep(100); });


            CreateBackupProgress2.IsVisible = true;
            // As with the first bar, this task ends as soon as CheckProgressbar2 first awaits. Its
            // loop runs on until BufferedBytes equals FileLength.
            Task progressBarTask2 = new Task(CheckProgressbar2);
            progressBarTask2.Start();

            Task uploadTask = new Task(() => UploadBackup(ZipFileName));
            uploadTask.Start();

            await progressBarTask2;
            // UploadBackup runs synchronously inside uploadTask, so this await already covers the
            // whole upload. The UploadingFinished loop below then finds the flag set on its first
            // check.
            await uploadTask;

            while (!UploadingFinished)
                await Task.Run(() => { System.Threading.Thread.Sleep(100); });

            
            // Leaves the page only after the upload result alert has been queued on the UI thread.
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Writes DoctorDatabase.db from path into the open zip stream as a single entry, then
        /// signals completion through CopyCount, the ZipFileName field and BackupCreated. The first
        /// parameter shadows the field, hence this.ZipFileName.
        /// </summary>
        private void ZipDatabaseFile(string ZipFileName, string path, ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream, int folderOffset)
        {
            string entryName = System.IO.Path.Combine(path, "DoctorDatabase.db");

            System.IO.FileInfo fi = new System.IO.FileInfo(entryName);
            // CleanName turns the relative path into zip entry form, with forward slashes and no
            // leading slash or drive.
            var newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(ICSharpCode.SharpZipLib.Zip.ZipEntry.CleanName(entryName.Substring(folderOffset)))
            {
                DateTime = fi.LastWriteTime,

                Size = fi.Length
            };

            zipStream.PutNextEntry(newEntry);
            byte[] buffer = new byte[4096];
            using (System.IO.FileStream streamReader = System.IO.File.OpenRead(entryName))
            {
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(streamReader, zipStream, buffer);
            }
            zipStream.CloseEntry();


            // These are set only after CloseEntry, so the compression bar cannot reach full before
            // the entry data is written.
            CopyCount = 1;
            this.ZipFileName = ZipFileName;
            BackupCreated = true;
        }



        /// <summary>
        /// Every ~100 ms this animates CreateBackupProgress over 100 ms toward CopyCount /
        /// FilesCount. With FilesCount 1 the target stays 0 until CopyCount becomes 1, so the bar
        /// goes from empty to full in one step, and the last call leaves it full.
        /// </summary>
        private async void CheckProgressbar()
        {
            while (CopyCount != FilesCount)
            {
                await Task.Run(() => { System.Threading.Thread.Sleep(100); });
                await CreateBackupProgress.ProgressTo(CopyCount / FilesCount, 100, Easing.Linear);
            }
            await CreateBackupProgress.ProgressTo(1, 100, Easing.Linear);



        }

        private void CreateBackupProgress_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            // Runs on any property change of the bar and truncates the ratio to a whole percent:
            // CopyCount 0 gives 0%, 1 gives 100%.
            ProgressText.Text = ((int)((CopyCount / FilesCount) * 100)).ToString() + "%";

        }

        /// <summary>
        /// The escaped key goes into a NameValueCollection from ParseQueryString(string.Empty) and
        /// is sent as the DoctorKey form field of the multipart body.
        /// </summary>
        public void UploadBackup(string FileToUpload)
        {


            System.Collections.Specialized.NameValueCollection data = System.Web.HttpUtility.ParseQueryString(string.Empty);
            data["DoctorKey"] = Uri.EscapeDataString(App.Current.Properties["ProgramKey"].ToString()); ;

            string Result = UploadFilesToRemoteUrl("https://backup.example/Cloud/SaveUserBackup", FileToUpload, data);
            // Only the exact reply text true counts as success. Any other text, whether a server
            // reply or an exception message from UploadFilesToRemoteUrl, goes into the error
            // alert.
            if (Result =="true")
            {
          
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert("Upload backup", "Uploading backup to cloud is completed successfully.", "Ok");
                    });
             
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () => {
                    await DisplayAlert("Upload backup", "An error has occured while uploading backup.\nThe error message is:" + Result, "Ok");
                });
            }
            UploadingFinished = true;
        }



        /// <summary>
        /// Builds the whole multipart/form-data body in a MemoryStream before sending: one part per
        /// form field, then the file part named uplTheFile, then the closing boundary. The full
        /// path in file is sent as the filename. BufferedBytes therefore tracks the file being read
        /// into memory, not bytes going over the network. The method returns the response body as
        /// text.
        /// </summary>
        public string UploadFilesToRemoteUrl(string url, string file, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            // Reset on each call so that CheckProgressbar2 measures only this file.
            BufferedBytes = 0;
            bytesRead = 0;
            // The first line of the body must begin with a '--' then the boundary value
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = true;
            // Memory to save the file request
            System.IO.Stream memStream = new System.IO.MemoryStream();

            // 1st boundary
            // CRLF+'--boundary'+CRLF
            byte[] boundarybytes = Encoding.ASCII.GetBytes((
                                                        "\r\n--"
                                                        + boundary + "\r\n"));
            // last boundary
            // CRLF + '--boundary' + "--"
            byte[] trailer = Encoding.ASCII.GetBytes("\r\n--"
                                                    + boundary + "--");
            // the Content-Disposition header format is constant
            string dispositionHeader =
                                    "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";

            // DATA
            if (formFields != null)
            {
                foreach (string key in formFields.Keys)
                {
                    // dispositionHeader begins with CRLF and the boundary, so each field becomes
                    // its own part. For key DoctorKey the part holds name="DoctorKey", a blank
                    // line, then the value.
                    string postData = string.Format(dispositionHeader, key, formFields[key]);
                    byte[] postBytes = Encoding.UTF8.GetBytes(postData);
                    memStream.Write(postBytes, 0, postBytes.Length);
                }
            }

            // File HEADER
            // ----boundary<CR><LF>
            // Content-Disposition: form-data; name="uplTheFile"; filename="filename.txt"<CR><LF>
            // Content-Type: application/octet-stream<CR><LF>
            // <CR><LF>
            string fileHeader = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            string header = string.Format(fileHeader, "uplTheFile", file);
            byte[] headerbytes = Encoding.UTF8.GetBytes(header);
            memStream.Write(headerbytes, 0, headerbytes.Length);
            // Selected File
            using (System.IO.FileStream fileStream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // FileLength is set before any bytes are counted, so CheckProgressbar2 compares
                // against the real length.
                FileLength = fileStream.Length;
                byte[] buffer = new byte[1024];



                // Reads 1024 bytes at a time. The final Read returns 0, writes nothing and ends
                // the loop, which leaves BufferedBytes equal to FileLength.
                do
                {
                    bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    memStream.Write(buffer, 0, bytesRead);
                    BufferedBytes += bytesRead;
                    
                }
                while (bytesRead != 0);
            }

            // Trailing Boundary
            memStream.Write(trailer, 0, trailer.Length);
            // ContentLength has to be set before GetRequestStream. It is the full buffered body:
            // field parts, file header, file bytes and trailer.
            request.ContentLength = memStream.Length;

            try
            {
                // Write out our post data
                using (System.IO.Stream requestStream = request.GetRequestStream())
                {
                    memStream.Position = 0;
                    // The whole body is copied into one array and sent with a single Write.
                    byte[] tempBuffer = new byte[memStream.Length];
                    memStream.Read(tempBuffer, 0, tempBuffer.Length);
                    memStream.Close();
                    requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                }

                using (System.Net.WebResponse response = request.GetResponse())
                {

                    return (new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd());
                }

            }
            catch (Exception ex)
            {
                // On any failure, sending included, the exception text is returned in place of the
                // server reply. UploadBackup then shows it as the error message.
                return (ex.Message);


            }
        }
        private async void CheckProgressbar2()
        {
            // Ends once the whole file has been buffered, when BufferedBytes equals FileLength. A
            // double divided by a long gives a fractional ratio. For example, 512000 / 2048000
            // gives 0.25.
            while (BufferedBytes != FileLength)
            {
                await Task.Run(() => { System.Threading.Thread.Sleep(100); });
                await CreateBackupProgress2.ProgressTo(BufferedBytes / FileLength, 100, Easing.Linear);
            }
            await CreateBackupProgress2.ProgressTo(1, 100, Easing.Linear);


        }

        private void CreateBackupProgress2_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            // Shares ProgressText with the compression bar. For example, 1536 of 4096 bytes gives
            // 0.375, shown as 37%.
            ProgressText.Text = ((int)((BufferedBytes / FileLength) * 100)).ToString() + "%";

        }
    }
}
