/*
 * Copies a stream, from its current position, into a byte array or a file, leaving the input
 * stream open for the caller.
 */
using System.IO;
using Xamarin.Forms;

namespace DrareTor.Services
{
    public static class BytingServices
    {

        public static byte[] StreamToBytes(Stream input)
        {
            // Reads 16 KB chunks until Read returns 0, so short reads only add more passes.
            var buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;

                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        // this function is target to save the streaming of data into real file
        public static void SaveStreamAsFile(string filePath, Stream inputStream)
        {
            // FileMode.Create overwrites any existing file at the path.
            using (FileStream outputFileStream = new FileStream(filePath, FileMode.Create))
            {
                inputStream.CopyTo(outputFileStream);
            }
        }

    }
}
