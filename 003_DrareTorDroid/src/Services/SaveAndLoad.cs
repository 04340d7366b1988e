using System.IO;
using Android.App;
using Android.Content;
using Android.Webkit;
using AndroidX.Core.Content;
using DrareTor.Services;

namespace DrareTor.Droid.Services
{
    public class SaveAndLoad : ISaveAndLoad
    {
        /// <summary>
        /// The device's shared storage, where backups are written and read.
        /// </summary>
        public string GetSavingPath()
        {
            return Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        }

        /// <summary>
        /// Asks Android to show the file in an app that opens its type. The file is shared through
        /// the app's FileProvider (Resources/xml/provider_paths.xml).
        /// </summary>
        public void OpenFile(string FilePath)
        {
            var file = new Java.IO.File(FilePath);
            string extension = Path.GetExtension(FilePath).TrimStart('.');
            string mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
            Context context = Application.Context;
            var uri = FileProvider.GetUriForFile(context, context.PackageName + ".provider", file);
            Intent intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, mimeType);
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);
            context.StartActivity(intent);
        }
    }
}
