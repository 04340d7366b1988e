/*
 * Keeps one TCP link to a peer found on the local network and sends photos over it, updating
 * Xamarin.Forms labels, a button and a progress bar as it goes. ListenToRemoteBroadcasting waits
 * for a UDP datagram from another address, connects to that sender's TCP port, starts a chain of
 * asynchronous receives through MessageCallBack and then awaits MonitorConnection.
 * CheckIfConnectionIsDone does the same for clients accepted through Listener. SendFile and
 * SendFileBytes cut the data into chunks and, after each one, wait for MessageCallBack to set
 * FileAck and ReceivedBytes from the peer's reply. The EndConnection overloads tear down the
 * sockets and, by their flags, either start listening again or mark the object closed through
 * UserWantToClose.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Net;
using System.Net.Sockets;
using E_ClinicCommonFiles;

namespace DrareTor.Services
{
    public class TcpConnectionServices : ContentPage
    {
        bool Broadcasting;
        /// <summary>
        /// Once true, receives, monitoring and listening return instead of reconnecting;
        /// EndConnection(false, false) sets it and nothing shown clears it.
        /// </summary>
        public bool UserWantToClose;
        /// <summary>
        /// Set by ListenToRemoteBroadcasting; failure handlers read it to choose the EndConnection
        /// overload, so that a link made from this side goes back to listening.
        /// </summary>
        public bool IsListening;
        public bool StopListening;
        EndPoint epRemote;
        int ConnectionPortNumber;
        int BroadcastingPortNumber;
        int BufferSize;
        TcpListener Listener;
        TcpClient Client;
        /// <summary>
        /// Set on connect and on each handled receive; MonitorConnection ends the link once it is
        /// more than 9 seconds old.
        /// </summary>
        DateTime LastPacketDate;
        UdpClient UdpListener;
        Label ConnectionState;
        Label FileStatus;
        Button CameraBtn;
        ProgressBar SendingProgress;
        /// <summary>
        /// Written by MessageCallBack on the receive side and polled by the send loops, which clear
        /// it after each chunk.
        /// </summary>
        bool FileAck;
        /// <summary>
        /// The peer's reported byte count, taken from a 200 reply; the send loops use it as the
        /// offset of the next chunk.
        /// </summary>
        int ReceivedBytes;
        /// <summary>
        /// Counts attempts across the self-restarting send methods, retries included; the fourth
        /// attempt gives up and resets it to 0.
        /// </summary>
        public int SendingCount;

        public TcpConnectionServices(Label ConnectionState,Label FileStatus, Button CameraBtn, ProgressBar SendingProgress, int ConnectionPortNumber, int BroadcastingPortNumber,int BufferSize)
        {
            this.ConnectionState = ConnectionState;
            this.FileStatus = FileStatus;
            this.CameraBtn = CameraBtn;
            this.SendingProgress = SendingProgress;
            this.ConnectionPortNumber = ConnectionPortNumber;
            this.BroadcastingPortNumber = BroadcastingPortNumber;
            this.BufferSize = BufferSize;
            IsListening = false;
            FileAck = false;
        }

        /// <summary>
        /// Does nothing without a connected client. A send error shows the failure text and ends
        /// the link: it restarts listening if this side listens, otherwise it tears down through
        /// the two-flag overload.
        /// </summary>
        public void SendData(byte[] Data)
        {
            try
            {
                if (Client != null && Client.Connected)
                    Client.Client.Send(Data);
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ConnectionState.Text = "Connection faild ..";
                    ConnectionState.TextColor = Color.Red;
                });
                if (IsListening)
                    EndConnection(true);
                else
                    EndConnection(false,true);
            }
        }

        /// <summary>
        /// Sends the file in chunks of up to 450000 bytes, each prefixed by 100 and then 100 for
        /// the first chunk or 101 for later ones, written to a file beside the original and sent
        /// with Socket.SendFile. After each chunk it polls FileAck, and ReceivedBytes decides where
        /// the next chunk starts. Example: with a 1,000,000 byte file and acknowledgements of
        /// 450000 and 900000, the chunks are 450000, 450000 and 100000 bytes.
        /// </summary>
        public async void SendFile(string FilePath)
        {
            // Calls 1 to 3 try to send; the fourth ends the connection.
            SendingCount++;
            try
            {
                if (SendingCount <= 3)
                {
                    // The offset restarts at 0, so a retry sends the whole file again from its
                    // first chunk.
                    ReceivedBytes = 0;
                    byte[] SentData = File.ReadAllBytes(FilePath);
                    // Every chunk is written under this same name, so each one replaces the
                    // previous chunk on disk before it is sent.
                    int FilePortion = 2;
                    if (Client != null && Client.Connected)
                    {
                        FileStatus.TextColor = Color.Default;
                        FileStatus.Text = "Sending photo ..";
                        SendingProgress.IsVisible = true;
                        await SendingProgress.ProgressTo(0, 100, Easing.Linear);
                        // Ends once the acknowledged count reaches or passes the data length; an
                        // empty file sends no chunk, only the closing 100, 102 message.
                        while (SentData.Length != ReceivedBytes && SentData.Length > ReceivedBytes)
                        {
                            var SendingTime = DateTime.Now;
                            Client.Client.SendFile(SaveFileAndGetPath(FilePath, FilePortion.ToString(), new byte[] { 100, (byte)(ReceivedBytes == 0 ? 100 : 101) }.Concat(SentData.Skip(ReceivedBytes).Take(450000)).ToArray()));
                            // Waits in 5 ms steps for the acknowledgement; after 8 seconds without
                            // one, the whole send starts over as a new attempt and this call
                            // returns.
                            while (!FileAck)
                            {
                                await Task.Run(() => { Thread.Sleep(5); });
                                if (DateTime.Now.Subtract(SendingTime).TotalSeconds > 8)
                                {
                                    SendFile(FilePath);
                                    return;
                                }
                            }
                            // Cleared so the next chunk waits for its own acknowledgement.
                            FileAck = false;
                            FileStatus.Text = $"{ReceivedBytes} bytes sent  From {SentData.Length} bytes";
                            await SendingProgress.ProgressTo((double)ReceivedBytes / SentData.Length, 100, Easing.CubicIn);
                        }
                        Client.Client.Send(new byte[] { 100, 102 });
                    }
                    else
                    {
                        FileStatus.TextColor = Color.Default;
                        FileStatus.Text = "Network error duing sending photo, we will try agin.";
                        SendingProgress.IsVisible = true;
                        await SendingProgress.ProgressTo(0, 100, Easing.Linear);
                        // Waits 3 seconds and tries again, which counts as another attempt.
                        await Task.Run(() => { Thread.Sleep(3000); });
                        SendFile(FilePath);
                    }
                }
                else
                {
                    // After three attempts the link is dropped and listening starts again, and the
                    // count resets so a later send gets three more attempts.
                    EndConnection(true);
                    SendingCount = 0;
                    FileStatus.Text = "Sending photo falid, please check network connection and try again.";
                    FileStatus.TextColor = Color.Red;
                    SendingProgress.IsVisible = false;
                }
            }
            catch
            {
                // Any error, from reading the file or from the socket, waits 3 seconds and retries
                // as a new attempt.
                FileStatus.TextColor = Color.Default;
                FileStatus.Text = "Network error duing sending photo, we will try agin.";
                await Task.Run(() => { Thread.Sleep(3000); });
                SendFile(FilePath);
            }
        }

        /// <summary>
        /// Same chunked exchange as SendFile, but from bytes in memory sent with Socket.Send, with
        /// no file involved; it shares SendingCount, FileAck and ReceivedBytes with SendFile.
        /// </summary>
        public async void SendFileBytes(byte[] SentData)
        {
            SendingCount++;
            try
            {
                if (SendingCount <= 3)
                {
                    ReceivedBytes = 0;
                    if (Client != null && Client.Connected)
                    {
                        FileStatus.TextColor = Color.Default;
                        FileStatus.Text = "Sending photo ..";
                        SendingProgress.IsVisible = true;
                        await SendingProgress.ProgressTo(0, 100, Easing.Linear);
                        while (SentData.Length != ReceivedBytes && SentData.Length > ReceivedBytes)
                        {
                            var SendingTime = DateTime.Now;
                            Client.Client.Send(new byte[] { 100, (byte)(ReceivedBytes == 0 ? 100 : 101) }.Concat(SentData.Skip(ReceivedBytes).Take(450000)).ToArray());
                            while (!FileAck)
                            {
                                await Task.Run(() => { Thread.Sleep(5); });
                                if (DateTime.Now.Subtract(SendingTime).TotalSeconds > 8)
                                {
                                    SendFileBytes(SentData);
                                    return;
                                }
                            }
                            FileAck = false;
                            FileStatus.Text = $"{ReceivedBytes} bytes sent  From {SentData.Length} bytes";
                            await SendingProgress.ProgressTo((double)ReceivedBytes / SentData.Length, 100, Easing.CubicIn);
                        }
                        Client.Client.Send(new byte[] { 100, 102 });
                    }
                    else
                    {
                        FileStatus.TextColor = Color.Default;
                        FileStatus.Text = "Network error duing sending photo, we will try agin.";
                        SendingProgress.IsVisible = true;
                        await SendingProgress.ProgressTo(0, 100, Easing.Linear);
                        await Task.Run(() => { Thread.Sleep(3000); });
                        SendFileBytes(SentData);
                    }
                }
                else
                {
                    EndConnection(true);
                    SendingCount = 0;
                    FileStatus.Text = "Sending photo falid, please check network connection and try again.";
                    FileStatus.TextColor = Color.Red;
                    SendingProgress.IsVisible = false;
                }
            }
            catch
            {
                
                FileStatus.TextColor = Color.Default;
                FileStatus.Text = "Network error duing sending photo, we will try agin.";
                await Task.Run(() => { Thread.Sleep(3000); });
                SendFileBytes(SentData);
            }
        }

        /// <summary>
        /// Writes the bytes to a file named FileName in FilePath's directory and returns that path
        /// for Socket.SendFile.
        /// </summary>
        private string SaveFileAndGetPath(string FilePath, string FileName,byte[] FileBytes)
        {
            string NewFilePath = Path.Combine(Path.GetDirectoryName(FilePath), FileName);
            E_ClinicCommonFiles.BytingServices.ByteArrayToFile(NewFilePath, FileBytes);
            return NewFilePath;
        }

        public bool IsConnected()
        {
            if (Client  != null && Client.Connected)
                return true;
            return false;
        }
 
        /// <summary>
        /// Accepts clients from Listener one at a time. Each client gets the same receive chain and
        /// UI update as in ListenToRemoteBroadcasting, and the loop awaits MonitorConnection before
        /// accepting the next. Errors are swallowed and the loop goes on while Listener is set.
        /// </summary>
        async void CheckIfConnectionIsDone()
        {
            // Ends once EndConnection has stopped and cleared the listener.
            while (Listener != null)
            {
                try
                {
                    // Blocks this thread until a peer connects.
                    Client = Listener.AcceptTcpClient();
                    // Polls every 3 seconds until the socket reports connected, leaving early if
                    // closing was requested.
                    while (!Client.Connected)
                    {
                        if (UserWantToClose)
                            return;
                        Thread.Sleep(3000);
                    }
                    if (UserWantToClose)
                        break;
                    epRemote = Client.Client.RemoteEndPoint;
                    byte[] buffer = new byte[BufferSize];
                    // The buffer is passed as state so MessageCallBack can read the bytes that
                    // filled it.
                    Client.Client.BeginReceiveFrom(buffer, 0, buffer.Length,
                                    SocketFlags.None, ref epRemote,
                                    new AsyncCallback(MessageCallBack), buffer);
                    LastPacketDate = DateTime.Now;
                    Broadcasting = false;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ConnectionState.Text = $"✓ Connected";
                        ConnectionState.TextColor = Color.Green;
                        CameraBtn.IsEnabled = true;
                    });
                    try
                    {
                        // Kept in cts so the monitor's token can be reached while it runs; cleared
                        // when the monitor ends.
                        cts = new CancellationTokenSource();
                        Task task = new Task(() => MonitorConnection(cts.Token));
                        task.Start();
                        // Awaiting keeps the loop from accepting another client while the current
                        // link is monitored.
                        await task;
                    }
                    catch (OperationCanceledException)
                    {
                        continue;
                    }
                    finally
                    {
                        cts = null;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Completes one receive, starts the next before handling the data, and dispatches on the
        /// first byte of the trimmed message. Any error ends the link as described in the catch
        /// below.
        /// </summary>
        void MessageCallBack(IAsyncResult aResult)
        {
            if (UserWantToClose)
                return;
            try
            {
                if (Client == null || Client.Connected == false)
                    return;
                // The finished receive is ended first: its errors reach the catch below, and a
                // connection the computer closed reads no bytes and starts no further receive.
                if (Client.Client.EndReceiveFrom(aResult, ref epRemote) == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                // A new buffer for each receive, because the finished buffer is still read below
                // through AsyncState.
                byte[] ReceivedData = new byte[BufferSize];
                Client.Client.BeginReceiveFrom(ReceivedData, 0, ReceivedData.Length,
                            SocketFlags.None, ref epRemote,
                            new AsyncCallback(MessageCallBack), ReceivedData);
                // Cuts the trailing zeros of the fixed-size buffer, so only the bytes that were
                // filled remain.
                byte[] RealData = TrimBytes((byte[])aResult.AsyncState);
                if (RealData == null)
                    return;
                LastPacketDate = DateTime.Now;
                // A first byte of 10 only refreshes LastPacketDate, 101 shows the photo as sent,
                // and 200 carries the peer's byte count for the send loops; other values only
                // refresh the date.
                switch (RealData[0])
                {
                    case 10:
                        //Connected                      
                        break;
                    case 101:
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            FileStatus.Text = $"✓ Photo sent successfully";
                            SendingProgress.IsVisible = false;
                            FileStatus.TextColor = Color.Green;
                            CameraBtn.IsEnabled = true;
                        });
                        break;
                    case 200:
                        RealData = E_ClinicCommonFiles.BytingServices.RemoveAt(RealData, 0);
                        var list = RealData.ToList();
                        // Trimming may have cut zero high bytes, so the count is padded back to
                        // the 4 bytes BitConverter needs. Example: D0 DD 06 becomes D0 DD 06 00,
                        // which reads as 450000 on a little-endian device.
                        while (list.Count < 4)
                            list.Add(0);
                        ReceivedBytes = BitConverter.ToInt32(list.ToArray(), 0);
                        FileAck = true;
                        break;
                }
            }
            catch (Exception)
            {
                // A close the user asked for is not treated as a lost link.
                if (UserWantToClose)
                    return;
                if (IPAddressServices.GetLocalIpAddress().ToString() == "127.0.0.1")
                {
                    if (IsListening == true)
                        EndConnection(false);
                    else
                        EndConnection(true,false);
                }
                else
                {
                    if (IsListening == true)
                        EndConnection(true);
                    else
                        EndConnection(false,true);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread. Every 4 seconds it checks the client, honours a close request and
        /// sends a one-byte 10 message. It leaves the loop when the last packet is more than 9
        /// seconds old and then ends the link by the same rules as MessageCallBack. All exceptions,
        /// cancellation included, are swallowed here.
        /// </summary>
        void MonitorConnection(CancellationToken token)
        {
            try
            {
                do
                {
                    token.ThrowIfCancellationRequested();
                    Thread.Sleep(4000);
                    // A missing or closed client ends the link and restarts listening.
                    if (Client == null || Client.Connected == false)
                    {
                        EndConnection(true);
                        return;
                    }
                    if (UserWantToClose)
                    {
                        // EndConnection(false, false) also sets UserWantToClose.
                        if (IsListening == true)
                            EndConnection(false);
                        else
                            EndConnection(false, false);
                        return;
                    }
                    SendData(new byte[] { 10 });
                }
                while (!(DateTime.Now.Subtract(LastPacketDate).TotalSeconds > 9));
                if (UserWantToClose)
                    return;
                if (IPAddressServices.GetLocalIpAddress().ToString() == "127.0.0.1")
                {
                    if (IsListening == true)
                        EndConnection(false);
                    else
                        EndConnection(true, false);
                }
                else
                {
                    if (IsListening == true)
                        EndConnection(true);
                    else
                        EndConnection(false, true);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Closes and clears the client, the listener and the UDP socket and shows the waiting
        /// text, without starting to listen. Only when both flags are false does it set
        /// UserWantToClose, which makes the loops and callbacks stop instead of reconnecting.
        /// </summary>
        public void EndConnection(bool ShowNoNetworkMessage,bool StartHandShaking)
        {
            if (Client != null)
            {
                Client.Close();
                Client = null;
            }
            if (Listener != null)
            {
                Listener.Stop();
                Listener = null;
            }
            if (UdpListener != null)
            {
                UdpListener.Close();
                UdpListener = null;
            }
            Broadcasting = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                ConnectionState.Text = "Waiting for connection..";
                ConnectionState.TextColor = Color.Default;
            });
            if(ShowNoNetworkMessage == false && StartHandShaking == false)
                UserWantToClose = true;
        }

        /// <summary>
        /// Shows the lost text. With StartListening it closes the client and begins listening
        /// again; without it the client stays open. With no client it returns after the text.
        /// </summary>
        public void EndConnection(bool StartListening)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ConnectionState.Text = "Connection lost" + (StartListening ? ", waiting new connection.." : "");
                ConnectionState.TextColor = Color.Red;
            });
            if (Client == null)
                return;
            if (StartListening)
            {
                // The lost connection is closed before a new one takes its place; a later call for
                // the same loss then finds no client and returns.
                Client.Close();
                Client = null;
                ListenToRemoteBroadcasting();
            }
        }

        /// <summary>
        /// Shared by both connect paths; each path sets it before starting MonitorConnection and
        /// clears it afterwards.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Waits on the broadcast port for a datagram from another address, connects by TCP to that
        /// sender on ConnectionPortNumber and awaits the monitor. On any error it closes the
        /// half-made client, shows the failure and calls itself again after 3 seconds unless
        /// closing was requested.
        /// </summary>
        public async void ListenToRemoteBroadcasting()
        {
            TcpClient TcpClient = null;
            try
            {
                IsListening = true;
                StopListening = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    ConnectionState.Text = $"Waiting for connection..";
                    ConnectionState.TextColor = Color.Default;
                });
                // Reused if an earlier attempt left it open; the port stays bound until a
                // connection succeeds or EndConnection closes it.
                if (UdpListener == null)
                    UdpListener = new UdpClient(BroadcastingPortNumber);
                // Receive overwrites this endpoint with each sender's address.
                IPEndPoint groupEP = new IPEndPoint(IPAddressServices.GetBroadcastAddress(IPAddressServices.GetLocalIpAddress()), BroadcastingPortNumber);
                do
                {
                    // Blocks until a datagram arrives; only its sender is used, not its content.
                    UdpListener.Receive(ref groupEP);
                }
                while (groupEP.Address.ToString() == IPAddressServices.GetLocalIpAddress().ToString());
                if (UserWantToClose)
                    return;
                Device.BeginInvokeOnMainThread(() =>
                {
                    ConnectionState.Text = $"Start Connection";
                    ConnectionState.TextColor = Color.Blue;
                });
                // The timeouts are ten minutes, in milliseconds, for blocking sends and receives.
                TcpClient = new TcpClient() { SendBufferSize = BufferSize, ReceiveTimeout = 10 * 60 * 1000, SendTimeout = 10 * 60 * 1000 };
                IPEndPoint TcpserverEP = new IPEndPoint(groupEP.Address, ConnectionPortNumber);
                // Connect blocks, and a refusal throws into the catch below, which retries.
                TcpClient.Connect(TcpserverEP);
                Client = TcpClient;
                epRemote = Client.Client.RemoteEndPoint;
                byte[] buffer = new byte[BufferSize];
                Client.Client.BeginReceiveFrom(buffer, 0, buffer.Length,
                                SocketFlags.None, ref epRemote,
                                new AsyncCallback(MessageCallBack), buffer);
                LastPacketDate = DateTime.Now;
                Device.BeginInvokeOnMainThread(() =>
                {
                    ConnectionState.Text = $"✓ Connected";
                    ConnectionState.TextColor = Color.Green;
                    CameraBtn.IsEnabled = true;
                });
                // The UDP port is freed only after the TCP link is up.
                UdpListener.Close();
                UdpListener = null;
                // Start Monitoring
                try
                {
                    cts = new CancellationTokenSource();
                    Task task = new Task(() => MonitorConnection(cts.Token));
                    task.Start();
                    // The method stays suspended here until the monitor ends; any reconnect after
                    // that comes from the EndConnection calls.
                    await task;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    cts = null;
                }
                return;
            }
            catch (Exception)
            {
                // A connection that could not be made is closed and told, and the listening starts
                // again a little later, unless the page was left.
                TcpClient?.Close();
                if (UserWantToClose)
                    return;
                Device.BeginInvokeOnMainThread(() =>
                {
                    ConnectionState.Text = "Connection faild ..";
                    ConnectionState.TextColor = Color.Red;
                });
                await Task.Run(() => { Thread.Sleep(3000); });
                if (!UserWantToClose)
                    ListenToRemoteBroadcasting();
            }
        }

        /// <summary>
        /// Drops trailing zero bytes, so 200, 5, 0, 0 becomes 200, 5. An all-zero buffer gives
        /// index -1 and therefore an empty array.
        /// </summary>
        byte[] TrimBytes(byte[] array)
        {
            var lastIndex = Array.FindLastIndex(array, b => b != 0);
            Array.Resize(ref array, lastIndex + 1);
            return array;
        }

    }
}
