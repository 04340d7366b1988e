using System.Net;

namespace DrareTor.Services
{
    /// <summary>
    /// The interface that represents IP address function that has to be implemented per platform.
    /// </summary>
    public interface DeviceIPAddress
    {
        /// <summary>
        /// Gets the IP address.
        /// </summary>
        /// <returns>The IP address.</returns>
        IPAddress GetIPAddress();
    }
}
