// Starts the stand-in servers (licence server, cloud backup service, the clinic's desktop
// program) on loopback and keeps them running until the process is ended.
using System;
using System.IO;
using System.Threading;

namespace StandIn.Servers
{
    static class Program
    {
        static void Main(string[] args)
        {
            string Option(string name, string fallback)
            {
                int at = Array.IndexOf(args, "--" + name);
                return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
            }
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DrareTorServers");

            var licence = new LicenceServer(int.Parse(Option("licence-port", LicenceServer.DefaultPort.ToString()))).Start();
            var cloud = new CloudBackupServer(Option("cloud-folder", Path.Combine(home, "Cloud")),
                                              int.Parse(Option("cloud-port", CloudBackupServer.DefaultPort.ToString())));
            cloud.Start();
            var desktop = new ClinicDesktop(Option("photo-folder", Path.Combine(home, "Photos")),
                                            int.Parse(Option("broadcast-port", ClinicDesktop.DefaultBroadcastPort.ToString())),
                                            int.Parse(Option("connection-port", ClinicDesktop.DefaultConnectionPort.ToString())),
                                            Option("desktop-address", "127.0.0.2")).Start();

            Console.WriteLine($"Licence server on 127.0.0.1:{licence.Port}");
            Console.WriteLine($"Cloud backup service on 127.0.0.1:{cloud.Port}, backups in {cloud.Folder}");
            Console.WriteLine($"Clinic's desktop program on 127.0.0.2:{desktop.ConnectionPort}, photos in {desktop.Folder}");
            Console.WriteLine($"DRARETOR_HOSTS=www.activation-server.example=127.0.0.1:{licence.Port};" +
                              $"backup.example=127.0.0.1:{cloud.Port};www.vendor.example=127.0.0.1:{cloud.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
