// Stands in for the stand-in device's network: requests the app makes to the vendor hosts it
// names (licence server, cloud backup service) go to the loopback stand-ins of stubs/Servers
// instead, without changing the URLs in the app. It catches WebRequest.Create, and so
// HttpWebRequest and WebClient, by WebRequest.RegisterPrefix. Nothing leaves the machine: a
// routed host that has no server answers with a refused connection.
using System;
using System.Collections.Generic;
using System.Net;

namespace Android.StandIn
{
    public static class HostRouting
    {
        /// <summary>The vendor hosts the app names, routed to the default ports of stubs/Servers.</summary>
        static readonly Dictionary<string, string> routes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["www.activation-server.example"] = "127.0.0.1:5080",
            ["backup.example"] = "127.0.0.1:5081",
            ["www.vendor.example"] = "127.0.0.1:5081",
        };
        static readonly HashSet<string> registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Routes the vendor hosts, overridden by the setting DRARETOR_HOSTS, a list of
        /// host=127.0.0.1:port pairs separated by ';' (for example
        /// "backup.example=127.0.0.1:6001;www.vendor.example=127.0.0.1:6001").
        /// </summary>
        public static void Apply()
        {
            foreach (string pair in (Environment.GetEnvironmentVariable("DRARETOR_HOSTS") ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=');
                routes[parts[0].Trim()] = parts[1].Trim();
            }
            foreach (string host in new List<string>(routes.Keys))
                Route(host, routes[host]);
        }

        /// <summary>Sends the requests for this host to the loopback endpoint ("127.0.0.1:port").</summary>
        public static void Route(string host, string endpoint)
        {
            lock (routes)
            {
                routes[host] = endpoint;
                if (!registered.Add(host))
                    return;
            }
            WebRequest.RegisterPrefix("http://" + host + "/", Creator.Instance);
            WebRequest.RegisterPrefix("https://" + host + "/", Creator.Instance);
        }

        class Creator : IWebRequestCreate
        {
            public static readonly Creator Instance = new Creator();

            public WebRequest Create(Uri uri)
            {
                string endpoint;
                lock (routes)
                    endpoint = routes[uri.Host];
                return WebRequest.CreateHttp("http://" + endpoint + uri.PathAndQuery);
            }
        }
    }
}
