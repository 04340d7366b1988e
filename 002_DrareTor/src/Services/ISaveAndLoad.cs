namespace DrareTor.Services
{
    /// <summary>
    /// The interface that represents file functions that has to be implemented per platform.
    /// </summary>
    public interface ISaveAndLoad
    {
        /// <summary>
        /// Gets the saving path.
        /// </summary>
        /// <returns>The saving path.</returns>
        string GetSavingPath();

        /// <summary>
        /// Opens the file.
        /// </summary>
        /// <param name="FilePath">File path.</param>
        void OpenFile(string FilePath);
    }
}
