namespace DrareTor.Services
{
    /// <summary>
    /// The interface that represents device identifier that has to be implemented per platform.
    /// </summary>
    public interface MyDevice
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <returns>The identifier.</returns>
        string GetIdentifier();
    }
}
