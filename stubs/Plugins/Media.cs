// Stand-in for Plugin.Media (not served): the camera "takes" the image file that a setting names
// (CrossMedia.ImageFile, from the DRARETOR_CAMERA_IMAGE variable unless a test sets it), copied to
// the Directory/Name the options ask for under the app's pictures folder; as a phone's camera does,
// it keeps a photo already there and writes the new one under that name with a number added
// (1_1.jpg, 1_2.jpg, ...). With no image named it returns null, as a cancelled camera does.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static string ImageFile { get; set; } = Environment.GetEnvironmentVariable("DRARETOR_CAMERA_IMAGE");

        /// <summary>Folder the taken photos are written under (the device's pictures folder).</summary>
        public static string PicturesFolder { get; set; } =
            Path.Combine(Environment.GetEnvironmentVariable("DRARETOR_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draretor"), "Pictures");

        public static IMedia Current { get; } = new Media();
    }

    class Media : IMedia
    {
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string source = CrossMedia.ImageFile;
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
                return Task.FromResult<MediaFile>(null);
            string folder = Path.Combine(CrossMedia.PicturesFolder, options?.Directory ?? "");
            Directory.CreateDirectory(folder);
            string name = string.IsNullOrEmpty(options?.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
            string path = Path.Combine(folder, name);
            for (int number = 1; File.Exists(path); number++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_" + number + Path.GetExtension(name));
            File.Copy(source, path);
            return Task.FromResult(new MediaFile(path));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<bool> Initialize();
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }

    public enum PhotoSize { Small, Medium, Large, Full }

    public class StoreCameraMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public int CompressionQuality { get; set; } = 100;
        public string Directory { get; set; }
        public string Name { get; set; }
        public bool AllowCropping { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path) => Path = path;
        public string Path { get; }
        public Stream GetStream() => File.OpenRead(Path);
        public void Dispose() { }
    }
}
