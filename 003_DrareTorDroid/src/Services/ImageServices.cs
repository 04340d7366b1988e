/*
 * Scales a decoded image so its longer side matches a requested bound, keeping the aspect ratio,
 * and re-encodes it as JPEG at the given quality. Every overload decodes the whole input into a
 * Bitmap, computes one scale factor, scales, compresses, then recycles both bitmaps. They differ
 * only in input (stream or file path) and output (byte array, new file, or rewound stream).
 */
using System.IO;
using Android.Graphics;
using DrareTor.Services;
namespace DrareTor.Droid.Services
{
    public class ImageServices : PhotoResizer
    {
        public byte[] ResizeImage(Stream ImageStream, float width, float height, int quality)
        {
            // The input is read fully into memory first so BitmapFactory can decode it from the
            // byte array.
            byte[] Imagedata = BytingServices.StreamToBytes(ImageStream);
            Bitmap originalImage = BitmapFactory.DecodeByteArray(Imagedata, 0, Imagedata.Length);
            float imageWidth = originalImage.Width;
            float imageHeight = originalImage.Height;

            float scaleFactor = 0;
            // Only the longer side is fitted and the other bound is not checked: 4000x3000 with
            // 800x600 gives factor 0.2 and 800x600, but 4000x1000 with 800x100 gives 800x200; a
            // square image takes the height branch.
            if (imageWidth > imageHeight)
            {
                scaleFactor = width / imageWidth;
            }
            else
            {
                scaleFactor = height / imageHeight;
            }

            float newHeight = imageHeight * scaleFactor;
            float newWidth = imageWidth * scaleFactor;
            // The casts truncate, so 1000x750 fitted to width 333 gives 333x249 rather than 250.
            // Filtering is off, so speed is favored over smoothness.
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)newWidth, (int)newHeight, false);
            using (MemoryStream MS = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, quality, MS);
                // Both bitmaps' pixels are freed once the JPEG is written.
                originalImage.Recycle();
                resizedImage.Recycle();
                return MS.ToArray();
            }


        }
        public string ResizeImage(string FilePath, float width, float height, int quality)
        {

            byte[] Imagedata;
            using (var imageFile = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                Imagedata = BytingServices.StreamToBytes(imageFile);

            Bitmap originalImage = BitmapFactory.DecodeByteArray(Imagedata, 0, Imagedata.Length);
            float imageWidth = originalImage.Width;
            float imageHeight = originalImage.Height;

            float scaleFactor = 0;
            if (imageWidth > imageHeight)
            {
                scaleFactor = width / imageWidth;
            }
            else
            {
                scaleFactor = height / imageHeight;
            }

            float newHeight = imageHeight * scaleFactor;
            float newWidth = imageWidth * scaleFactor;
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)newWidth, (int)newHeight, false);
            var DirectoryPath = Path.GetDirectoryName(FilePath);
            var ImageFileName = Path.GetFileName(FilePath);
            // The JPEG is written next to the source with a Min prefix, e.g. /x/photo.png becomes
            // /x/Minphoto.png, and FileMode.Create replaces any file already there; the name keeps
            // its extension even though the content is JPEG.
            string NewFilePath = Path.Combine(DirectoryPath, @"Min" + ImageFileName);
            using (MemoryStream MS = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, quality, MS);
                originalImage.Recycle();
                resizedImage.Recycle();
                // Compress leaves the position at the end and CopyTo copies from the current
                // position, so without this rewind an empty file would be written.
                MS.Position = 0;
                using (FileStream fs = new FileStream(NewFilePath, FileMode.Create, FileAccess.Write)) {
                    MS.CopyTo(fs);
                    
                    return NewFilePath;
                }
              
            }

        }
        public byte[] ResizeImage(string FilePath, int quality)
        {
            byte[] Imagedata;
            using (var imageFile = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                Imagedata = BytingServices.StreamToBytes(imageFile);

            Bitmap originalImage = BitmapFactory.DecodeByteArray(Imagedata, 0, Imagedata.Length);
            // The bounds come from the image itself, 10 pixels under the original, so it shrinks
            // slightly: 1000x500 gives factor 0.99 and 990x495.
            float width = originalImage.Width - 10;
            float height = originalImage.Height - 10;
            float imageWidth = originalImage.Width;
            float imageHeight = originalImage.Height;

            float scaleFactor = 0;
            if (imageWidth > imageHeight)
            {
                scaleFactor = width / imageWidth;
            }
            else
            {
                scaleFactor = height / imageHeight;
            }

            float newHeight = imageHeight * scaleFactor;
            float newWidth = imageWidth * scaleFactor;
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)newWidth, (int)newHeight, false);
            using (MemoryStream MS = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, quality, MS);
                originalImage.Recycle();
                resizedImage.Recycle();
                return MS.ToArray();
            }

        }
        public Stream ResizeImageAsMemoryStream(Stream ImageStream, float width, float height, int quality)
        {
            byte[] Imagedata = BytingServices.StreamToBytes(ImageStream);
            Bitmap originalImage = BitmapFactory.DecodeByteArray(Imagedata, 0, Imagedata.Length);
            float imageWidth = originalImage.Width;
            float imageHeight = originalImage.Height;

            float scaleFactor = 0;
            if (imageWidth > imageHeight)
            {
                scaleFactor = width / imageWidth;
            }
            else
            {
                scaleFactor = height / imageHeight;
            }

            float newHeight = imageHeight * scaleFactor;
            float newWidth = imageWidth * scaleFactor;
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)newWidth, (int)newHeight, false);
            // This stream is not disposed here. The caller owns it, and it is rewound to 0 so it
            // can be read from the start.
            MemoryStream MS = new MemoryStream();
            resizedImage.Compress(Bitmap.CompressFormat.Jpeg, quality, MS);
            originalImage.Recycle();
            resizedImage.Recycle();
            MS.Position = 0;
            return MS;


        }
    }
}
