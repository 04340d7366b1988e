// Stand-in for Plugin.FilePicker (not served): PickFile returns the file that a setting names
// (CrossFilePicker.FileToPick, from the DRARETOR_PICK_FILE variable unless a test sets it), or
// null, as a cancelled picker does.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static string FileToPick { get; set; } = Environment.GetEnvironmentVariable("DRARETOR_PICK_FILE");

        public static IFilePicker Current { get; } = new FilePickerImplementation();
    }

    class FilePickerImplementation : IFilePicker
    {
        public Task<FileData> PickFile()
        {
            string path = CrossFilePicker.FileToPick;
            return Task.FromResult(string.IsNullOrEmpty(path) || !File.Exists(path) ? null : new FileData(path));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public interface IFilePicker
    {
        Task<FileData> PickFile();
    }

    public class FileData
    {
        public FileData(string filePath) => FilePath = filePath;
        public string FilePath { get; }
        public string FileName => Path.GetFileName(FilePath);
    }
}
