using System.IO;
using System.Linq;

namespace DrareTor.Services
{
    public static class FileServices
    {
        public static bool IsFileImage(string FilePath)
        {

            using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // each img type has these bytes at the starting of it,
                byte[] imgPattern = new byte[4];
                // here we read the first 4 bytes to check if the file its img or not 
                fs.Read(imgPattern, 0, 4);
                // if one of the declared functions gool then the file is img type
                bool iffileimage = false;

                // check if the file has the documented header of one of the img formats,
                byte[] jpgPattern1 = { 0xFF, 0xD8, 0xFF, 0xE0 };
                byte[] jpgPattern2 = { 0xFF, 0xD8, 0xFF, 0xE1 };
                byte[] gifPattern = { 0x47, 0x49, 0x46, 0x38 };
                byte[] pngPattern = { 0x89, 0x50, 0x4E, 0x47 };

                if (jpgPattern1.SequenceEqual(imgPattern) || jpgPattern2.SequenceEqual(imgPattern) || gifPattern.SequenceEqual(imgPattern) || pngPattern.SequenceEqual(imgPattern))
                {
                    iffileimage = true;
                }

                return iffileimage;
            }
        }
    }
}
