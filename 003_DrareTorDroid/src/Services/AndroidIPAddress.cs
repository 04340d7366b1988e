/*
 * Finds a local IPv4 address by resolving this host's own name; IPv6 entries are skipped.
 */
using DrareTor.Services;
using System.Net;
using System.Net.Sockets;

namespace DrareTor.Droid.Services
{
    public class AndroidIPAddress : DeviceIPAddress
    {
        public IPAddress GetIPAddress()
        {
            IPAddress[] allHostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress address in allHostAddresses)
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    return address;
            // Reached when no IPv4 address was resolved, giving 127.0.0.1.
            return IPAddress.Loopback;
        }
    }
}
