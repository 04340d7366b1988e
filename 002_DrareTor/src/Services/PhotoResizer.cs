using System.IO;

namespace DrareTor.Services
{
    /// <summary>
    /// The interface that represents functions that have to be implemented per platform.
    /// </summary>
    public interface PhotoResizer
    {
        /// <summary>
        /// Resizes the image.
        /// </summary>
        /// <returns>The image.</returns>
        /// <param name="ImageStream">Image stream.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        /// <param name="quality">Quality.</param>
        byte[] ResizeImage(Stream ImageStream, float width, float height, int quality);


        /// <summary>
        /// Resizes the image.
        /// </summary>
        /// <returns>The image.</returns>
        /// <param name="FilePath">File path.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        /// <param name="quality">Quality.</param>
        string ResizeImage(string FilePath, float width, float height, int quality);


        /// <summary>
        /// Resizes the image.
        /// </summary>
        /// <returns>The image.</returns>
        /// <param name="FilePath">File path.</param>
        /// <param name="quality">Quality.</param>
        byte[] ResizeImage(string FilePath, int quality);

        /// <summary>
        /// Resizes the image as memory stream.
        /// </summary>
        /// <returns>The image as memory stream.</returns>
        /// <param name="ImageStream">Image stream.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        /// <param name="quality">Quality.</param>
        Stream ResizeImageAsMemoryStream(Stream ImageStream, float width, float height, int quality);
    }
}
