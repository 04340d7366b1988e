// Stand-in for the app's own folders on an Android device (no Android here): Context.FilesDir
// (internal storage, where the app keeps its database) is the app's data folder, and
// GetExternalFilesDir(type) is the folder of that name in it (Pictures is where the stand-in
// camera of stubs/Plugins writes).
using System.IO;
using Xamarin.Forms.Platform.Android;

namespace Android.Content
{
    public partial class Context
    {
        public Java.IO.File FilesDir => Folder(StandInPlatform.DataFolder);

        public Java.IO.File GetExternalFilesDir(string type) => Folder(Path.Combine(StandInPlatform.DataFolder, type ?? ""));

        static Java.IO.File Folder(string path)
        {
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.OS
{
    public static partial class Environment
    {
        public const string DirectoryPictures = "Pictures";
    }
}
