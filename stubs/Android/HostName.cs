// Stands in for the stand-in phone's own name lookup (System.Net.Dns as the Android head calls it
// in AndroidIPAddress): its host name is "localhost", as an Android phone's is, and its only
// network is loopback, so the address the phone finds for itself is 127.0.0.1 and not the
// machine's own network address. In the global namespace, so that the head's `using System.Net`
// finds it first.
using System.Net;

public static class Dns
{
    public static string GetHostName() => "localhost";

    public static IPAddress[] GetHostAddresses(string hostNameOrAddress) => System.Net.Dns.GetHostAddresses(hostNameOrAddress);
}
