// Stands in for the clinic's desktop program that receives photos from the phone
// (Pages/SendAttachmentToComputer.xaml.cs with Services/TcpConnectionServices.cs). It announces
// itself by UDP datagrams to the phone's broadcast port, sent from a loopback address other than the
// phone's own, accepts the phone's TCP connection on the connection port, answers each
// keep-alive [10] with [10], acknowledges each data chunk ([100,100] or [100,101] followed by up
// to 450000 bytes) with [200] and the bytes received so far as a little-endian Int32, and on
// [100,102] writes the photo into its folder and answers [101].
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIn.Servers
{
    public class ClinicDesktop
    {
        public const int DefaultBroadcastPort = 11010, DefaultConnectionPort = 9010;
        const int ChunkSize = 450000;
        // The phone sends no length: a chunk shorter than ChunkSize ends when no more data comes.
        const int ChunkEndGapMs = 500;

        readonly IPAddress address, phoneAddress;
        readonly int broadcastPort;
        TcpListener listener;
        UdpClient announcer;
        readonly ConcurrentBag<TcpClient> clients = new ConcurrentBag<TcpClient>();
        volatile bool stopped;
        int photoNumber;

        public string Folder { get; }
        public int ConnectionPort { get; private set; }
        /// <summary>The path of the last photo written, or null.</summary>
        public string LastPhoto { get; private set; }

        public ClinicDesktop(string folder, int broadcastPort = DefaultBroadcastPort, int connectionPort = DefaultConnectionPort,
                             string address = "127.0.0.2", string phoneAddress = "127.0.0.1")
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            this.broadcastPort = broadcastPort;
            ConnectionPort = connectionPort;
            this.address = IPAddress.Parse(address);
            this.phoneAddress = IPAddress.Parse(phoneAddress);
        }

        public ClinicDesktop Start()
        {
            listener = new TcpListener(address, ConnectionPort);
            listener.Start();
            ConnectionPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            announcer = new UdpClient(new IPEndPoint(address, 0));
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(Announce) { IsBackground = true }.Start();
            return this;
        }

        public void Stop()
        {
            stopped = true;
            listener.Stop();
            announcer.Close();
            foreach (TcpClient client in clients)
                client.Close();
        }

        void Announce()
        {
            byte[] hello = { 1 };
            var phone = new IPEndPoint(phoneAddress, broadcastPort);
            while (!stopped)
            {
                try { announcer.Send(hello, hello.Length, phone); }
                catch { }
                Thread.Sleep(500);
            }
        }

        void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { return; }
                clients.Add(client);
                Console.WriteLine($"ClinicDesktop: phone connected from {client.Client.RemoteEndPoint}");
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
            }
        }

        void Receive(TcpClient client)
        {
            Socket socket = client.Client;
            byte[] buffer = new byte[1000000];
            var photo = new MemoryStream();
            bool afterHeaderByte = false, inChunk = false;
            int chunkBytes = 0;
            DateTime lastData = DateTime.MinValue;
            var outgoing = new BlockingCollection<byte[]>();
            new Thread(() =>
            {
                try
                {
                    // Spaced apart so that the phone, which takes each receive as one message,
                    // gets them one by one; sent off the receiving thread so that it keeps up.
                    foreach (byte[] message in outgoing.GetConsumingEnumerable())
                    {
                        socket.Send(message);
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();

            void Send(params byte[] data) => outgoing.Add(data);
            // One keep-alive answer waiting to go out is enough.
            void KeepAlive() { if (outgoing.Count == 0) Send(10); }
            void Acknowledge()
            {
                inChunk = false;
                // A keep-alive read together with the end of a photo (a JPEG ends with FF D9) is
                // not part of it.
                byte[] data = photo.GetBuffer();
                int end = (int)photo.Length;
                while (end > 0 && data[end - 1] == 10) end--;
                if (end < photo.Length && end >= 2 && data[end - 2] == 0xFF && data[end - 1] == 0xD9)
                    photo.SetLength(end);
                byte[] count = BitConverter.GetBytes((int)photo.Length);
                Send(200, count[0], count[1], count[2], count[3]);
            }

            try
            {
                while (!stopped)
                {
                    int gapLeft = ChunkEndGapMs - (int)(DateTime.Now - lastData).TotalMilliseconds;
                    if (inChunk && (gapLeft <= 0 || !socket.Poll(gapLeft * 1000, SelectMode.SelectRead)))
                    {
                        Acknowledge();
                        continue;
                    }
                    int read = socket.Receive(buffer);
                    if (read == 0) break;
                    // Keep-alives come as receives of their own, also between the parts of a chunk.
                    if (!afterHeaderByte && read < 8 && buffer.Take(read).All(b => b == 10))
                    {
                        KeepAlive();
                        continue;
                    }
                    for (int i = 0; i < read;)
                    {
                        if (inChunk)
                        {
                            int take = Math.Min(read - i, ChunkSize - chunkBytes);
                            photo.Write(buffer, i, take);
                            chunkBytes += take;
                            i += take;
                            lastData = DateTime.Now;
                            if (chunkBytes == ChunkSize) Acknowledge();
                        }
                        else if (afterHeaderByte)
                        {
                            afterHeaderByte = false;
                            byte kind = buffer[i++];
                            if (kind == 100) photo.SetLength(0);
                            if (kind == 100 || kind == 101)
                            {
                                inChunk = true;
                                chunkBytes = 0;
                                lastData = DateTime.Now;
                            }
                            else if (kind == 102)
                            {
                                SavePhoto(photo.ToArray());
                                photo.SetLength(0);
                                Send(101);
                            }
                        }
                        else
                        {
                            byte b = buffer[i++];
                            if (b == 10) KeepAlive();
                            else if (b == 100) afterHeaderByte = true;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
            outgoing.CompleteAdding();
            client.Close();
            Console.WriteLine("ClinicDesktop: phone disconnected");
        }

        void SavePhoto(byte[] data)
        {
            string path;
            do path = Path.Combine(Folder, $"Photo{++photoNumber}.jpg");
            while (File.Exists(path));
            File.WriteAllBytes(path, data);
            LastPhoto = path;
            Console.WriteLine($"ClinicDesktop: photo of {data.Length} bytes written to {path}");
        }
    }
}
