// Stand-in for Android.Graphics' bitmaps (no Android here): Bitmap and BitmapFactory hand on to
// SixLabors.ImageSharp, which decodes, scales and encodes for real.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Android.Graphics
{
    public class Bitmap
    {
        internal Bitmap(Image<Rgba32> image) => Image = image;

        internal Image<Rgba32> Image { get; }

        public int Width => Image.Width;
        public int Height => Image.Height;

        public sealed class CompressFormat
        {
            internal CompressFormat(Func<int, IImageEncoder> encoder) => Encoder = encoder;

            internal Func<int, IImageEncoder> Encoder { get; }

            public static CompressFormat Jpeg { get; } = new CompressFormat(quality => new JpegEncoder { Quality = quality });
            public static CompressFormat Png { get; } = new CompressFormat(quality => new PngEncoder());
        }

        /// <summary>Scales to dstWidth x dstHeight; filter chooses bilinear over nearest-neighbour sampling.</summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0)
                throw new ArgumentException("width and height must be > 0");
            return new Bitmap(src.Image.Clone(x => x.Resize(dstWidth, dstHeight, filter ? KnownResamplers.Triangle : KnownResamplers.NearestNeighbor)));
        }

        /// <summary>Frees the bitmap's pixels; it is not to be drawn or written after this.</summary>
        public void Recycle() => Image.Dispose();

        /// <summary>Writes the bitmap to the stream in the format; quality (0-100) counts for JPEG.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            Image.Save(stream, format.Encoder(Math.Max(1, Math.Min(100, quality))));
            return true;
        }
    }

    public static class BitmapFactory
    {
        /// <summary>Decodes an image; null when the bytes hold none, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            try
            {
                return new Bitmap(SixLabors.ImageSharp.Image.Load<Rgba32>(new ReadOnlySpan<byte>(data, offset, length)));
            }
            catch (Exception e) when (e is UnknownImageFormatException || e is InvalidImageContentException)
            {
                return null;
            }
        }
    }
}
