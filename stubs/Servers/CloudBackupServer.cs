// Stands in for the vendor's cloud backup service: backup.example/Cloud (CheckIfUploadingAllowed,
// SaveUserBackup), called by Pages/UploadBackupToCloudPage.xaml.cs, and
// www.vendor.example/Cloud/GetBackFileInServer, called by Pages/RestoreBackupFromCloud.xaml.cs.
// It stores each uploaded backup in its folder, one per DoctorKey, and serves it back. Its
// subscription check (billing) answers unpaid for every key unless a test calls SetPaid.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;

namespace StandIn.Servers
{
    public class CloudBackupServer : HttpStub
    {
        public const int DefaultPort = 5081;

        readonly ConcurrentDictionary<string, bool> paidKeys = new ConcurrentDictionary<string, bool>();

        /// <summary>Where the uploaded backups are kept, one file per key.</summary>
        public string Folder { get; }

        public CloudBackupServer(string folder, int port = DefaultPort) : base(port)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>For tests only: the subscription of this key is paid (or not) from now on.</summary>
        public void SetPaid(string key, bool paid = true) => paidKeys[key] = paid;

        bool IsPaid(string key) => key != null && paidKeys.TryGetValue(key, out var paid) && paid;

        static string EndDate(bool paid) => (paid ? DateTime.Today.AddYears(1) : DateTime.Today.AddDays(-1)).ToString("yyyy-MM-ddT00:00:00");

        /// <summary>The file that holds the backup stored for this key.</summary>
        public string BackupPath(string key)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                key = key.Replace(c, '_');
            return Path.Combine(Folder, key + ".zip");
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string key = request.QueryString["key"];
            string path = request.Url.AbsolutePath;
            if (path == "/Cloud/CheckIfUploadingAllowed")
            {
                Reply(response, $"{{\"Message\":\"{(IsPaid(key) ? "Ok" : "End")}\",\"BackupEndDate\":\"{EndDate(IsPaid(key))}\"}}");
            }
            else if (path == "/Cloud/SaveUserBackup" && request.HttpMethod == "POST")
            {
                string doctorKey = null;
                byte[] file = null;
                string boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
                foreach (var (name, content) in MultipartParts(ReadBody(request), boundary))
                {
                    if (name == "DoctorKey") doctorKey = Uri.UnescapeDataString(Encoding.UTF8.GetString(content));
                    if (name == "uplTheFile") file = content;
                }
                if (file == null || !IsPaid(doctorKey))
                {
                    Reply(response, "false");
                    return;
                }
                File.WriteAllBytes(BackupPath(doctorKey), file);
                Reply(response, "true");
            }
            else if (path == "/Cloud/GetBackFileInServer")
            {
                if (!IsPaid(key))
                    Reply(response, $"{{\"Message\":\"End\",\"BackupEndDate\":\"{EndDate(false)}\"}}");
                else if (!File.Exists(BackupPath(key)))
                    Reply(response, "{\"Message\":\"NotFound\"}");
                else
                    Reply(response, $"{{\"Message\":\"OK\",\"CreationTime\":\"{File.GetLastWriteTime(BackupPath(key)):yyyy-MM-dd HH:mm:ss}\"," +
                                    $"\"Url\":\"http://127.0.0.1:{Port}/Cloud/Files/{Uri.EscapeDataString(key)}\"}}");
            }
            else if (path.StartsWith("/Cloud/Files/") && File.Exists(BackupPath(Uri.UnescapeDataString(path.Substring(13)))))
            {
                Reply(response, File.ReadAllBytes(BackupPath(Uri.UnescapeDataString(path.Substring(13)))), "application/zip");
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        /// <summary>
        /// The parts of a multipart/form-data body as the app writes it: each part follows
        /// CRLF + "--" + boundary + CRLF, has its headers up to a blank line, then its content.
        /// </summary>
        static System.Collections.Generic.IEnumerable<(string name, byte[] content)> MultipartParts(byte[] body, string boundary)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length;
                if (partStart + 2 > body.Length || body[partStart] == '-') yield break;
                partStart += 2;
                int next = IndexOf(body, delimiter, partStart);
                if (next < 0) yield break;
                int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                string headers = Encoding.UTF8.GetString(body, partStart, headersEnd - partStart);
                int nameAt = headers.IndexOf("name=\"") + 6;
                string name = headers.Substring(nameAt, headers.IndexOf('"', nameAt) - nameAt);
                byte[] content = new byte[next - headersEnd - 4];
                Array.Copy(body, headersEnd + 4, content, 0, content.Length);
                yield return (name, content);
                start = next;
            }
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
