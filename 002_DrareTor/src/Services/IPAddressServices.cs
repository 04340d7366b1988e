/*
 * Gets the device's IPv4 address through a platform service, then derives its subnet broadcast
 * address from the mask of the interface holding that address. GetBroadcastAddress relies on
 * GetSubnetMask, which throws when no interface matches.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xamarin.Forms;

namespace DrareTor.Services
{
    public static class IPAddressServices
    {


        public static IPAddress GetLocalIpAddress()
        {
            // DependencyService resolves the platform-registered DeviceIPAddress implementation.
            return DependencyService.Get<DeviceIPAddress>().GetIPAddress();
        }

        public static IPAddress GetBroadcastAddress(IPAddress address)
        {
            IPAddress mask = GetSubnetMask(address);

            byte[] broadcastAddressBytes = new byte[address.GetAddressBytes().Length];
            byte[] subnetMaskBytes = mask.GetAddressBytes();

            if (broadcastAddressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            for (int i = 0; i < broadcastAddressBytes.Length; i++)
            {
                broadcastAddressBytes[i] = (byte)(address.GetAddressBytes()[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddressBytes);
        }


        static IPAddress GetSubnetMask(IPAddress address)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 entries are compared, so an IPv6 address never matches and ends in
                    // the exception below.
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (address.Equals(unicastIPAddressInformation.Address))
                        {
                            return unicastIPAddressInformation.IPv4Mask;
                        }
                    }
                }
            }
            throw new ArgumentException(string.Format("Can't find subnetmask for IP address '{0}'", address));
        }
    }
}
