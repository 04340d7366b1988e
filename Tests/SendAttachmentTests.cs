/*
 * End-to-end tests that send photos from the phone to the clinic's computer, plus a round trip of
 * the models the two sides share as bytes. Each network test launches an activated device and
 * writes a JPEG, which Plugin.Media.CrossMedia.ImageFile then hands out as the camera's photo. The
 * broadcast port comes from a UDP socket bound to port 0 and released again, and the connection
 * port comes from TestDevice.FreePort on 127.0.0.2. The first test talks to ClinicDesktop. The
 * second plays the computer by hand and checks the exchange byte by byte: the phone sends 100,100
 * and the photo, the computer answers 200 with a four-byte count, the phone sends 100,102, and the
 * computer's final 101 completes the send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Launcher;
using DrareTor.Droid.Services;
using DrareTor.Pages;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandIn.Servers;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The shared "App" collection keeps these tests from running alongside others that use the
    /// same application and device state.
    /// </summary>
    [Collection("App")]
    public class SendAttachmentTests
    {
        // From the side menu of an activated device: the ports set in Application settings are the
        // ones used; with no computer the page waits and leaving it frees the broadcast port; with the
        // computer announcing it connects, sends the camera's photo resized, then a second photo,
        // resends the full photo and opens it.
        [Fact]
        public async Task SendsThePhotoToTheClinicsComputer()
        {
            string folder = TestDevice.LaunchActivated();
            string camera = Path.Combine(folder, "camera.jpg");
            // A seeded Random fills every pixel with noise, which keeps the JPEG large. The
            // resized photo must exceed 450000 bytes, which makes the phone send it in more than
            // one chunk.
            var random = new Random(12);
            using (var image = new Image<Rgb24>(1000, 800))
            {
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                        image[x, y] = new Rgb24((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
                image.SaveAsJpeg(camera);
            }
            Plugin.Media.CrossMedia.ImageFile = camera;
            // Only connectionPort is assigned here; broadcastPort is filled by the UDP socket
            // below.
            int broadcastPort, connectionPort = TestDevice.FreePort("127.0.0.2");
            // Binding to port 0 lets the operating system pick a free UDP port, and disposing the
            // client frees it again for the app to listen on.
            using (var client = new UdpClient(0))
                broadcastPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;

            var screen = new Screen();
            TestDevice.OpenFromMenu("Application Settings");
            // The ports are typed into the settings screen, so the send page must pick them up
            // from what that screen saves.
            screen.Type("BroadcastPortTB", broadcastPort.ToString());
            screen.Type("ConnectionPortTB", connectionPort.ToString());
            screen.Tap("SaveAll");
            await TestDevice.UntilAsync(() => TestDevice.CurrentPage is DrareTor.MainPage, "the main page");

            screen.Tap("Send attachment to computer");
            Assert.IsType<SendAttachmentToComputer>(TestDevice.CurrentPage);
            Label network = screen.Find<Label>("NetworkStatusLabel");
            Button cameraButton = screen.Find<Button>("TakePhotoBtn");
            // Checks the operating system's active UDP listeners for the broadcast port, which
            // shows when the page starts and stops listening.
            Func<bool> listening = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == broadcastPort);
            await TestDevice.UntilAsync(listening, "the listening");
            Assert.Equal("Waiting for connection..", network.Text);
            Assert.False(cameraButton.IsEnabled);
            screen.Pick("PhotoSizeCB", "Large");
            Screen.Back();
            Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            // Leaving the page must close its UDP listener. The chosen size is kept as index 2
            // under "PhotoSize".
            await TestDevice.UntilAsync(() => !listening(), "the listening to end");
            Assert.Equal(2, Xamarin.Forms.Application.Current.Properties["PhotoSize"]);

            // ClinicDesktop announces itself on the broadcast port and accepts the phone's
            // connection on the connection port.
            var desktop = new ClinicDesktop(Path.Combine(folder, "Computer"), broadcastPort, connectionPort).Start();
            try
            {
                screen.Tap("Send attachment to computer");
                network = screen.Find<Label>("NetworkStatusLabel");
                cameraButton = screen.Find<Button>("TakePhotoBtn");
                // The picker reopens at the saved size.
                Assert.Equal(2, screen.Find<Picker>("PhotoSizeCB").SelectedIndex);
                await TestDevice.UntilAsync(() => network.Text == "✓ Connected" && cameraButton.IsEnabled, "the connection");

                var shown = new List<string>();
                Label photo = ((Page)TestDevice.CurrentPage).FindByName<Label>("PhotoStatusLabel");
                // Records every text the status label takes, under a lock because the handler adds
                // entries while the test reads the list later.
                photo.PropertyChanged += (sender, e) => { if (e.PropertyName == "Text") lock (shown) shown.Add(photo.Text); };
                screen.Tap("Open Camera");
                await TestDevice.UntilAsync(() => photo.Text == "✓ Photo sent successfully", "the photo to be sent");
                var shownImage = screen.Find<Xamarin.Forms.Image>("SendingImg");
                // The first photo taken is saved as 1.jpg under Pictures/Attachments for Computer
                // and shown on the page.
                string taken = Path.Combine(folder, "Pictures", "Attachments for Computer", "1.jpg");
                Assert.True(shownImage.IsVisible, "photo shown");
                Assert.Equal(taken, ((FileImageSource)shownImage.Source).File);
                // The computer must receive exactly the bytes that ImageServices.ResizeImage
                // returns for the taken file with 80.
                byte[] resized = new ImageServices().ResizeImage(taken, 80);
                Assert.True(resized.Length > 450000, "more than a chunk");
                Assert.Equal(resized, File.ReadAllBytes(desktop.LastPhoto));
                lock (shown)
                    Assert.Contains($"450000 bytes sent  From {resized.Length} bytes", shown);

                // A second photo in the same visit of the page is kept beside the first and sent too.
                string first = desktop.LastPhoto;
                screen.Tap("Open Camera");
                await TestDevice.UntilAsync(() => desktop.LastPhoto != first && photo.Text == "✓ Photo sent successfully", "the second photo to be sent");
                Assert.Equal(2, Directory.GetFiles(desktop.Folder).Length);
                // The second photo of the same visit to the page is named 1_1.jpg, so the first is
                // kept, and the computer's folder then holds two files.
                taken = Path.Combine(folder, "Pictures", "Attachments for Computer", "1_1.jpg");
                Assert.Equal(taken, ((FileImageSource)shownImage.Source).File);
                Assert.Equal(new ImageServices().ResizeImage(taken, 80), File.ReadAllBytes(desktop.LastPhoto));

                first = desktop.LastPhoto;
                Assert.True(screen.Find<Button>("ReSendPhotoBtn").IsVisible, "resend offered");
                // Resend sends the full taken file rather than the resized one, as the raw byte
                // comparison shows.
                screen.Tap("Resend photo");
                await TestDevice.UntilAsync(() => desktop.LastPhoto != first && photo.Text == "✓ Photo sent successfully", "the photo to be resent");
                Assert.Equal(File.ReadAllBytes(taken), File.ReadAllBytes(desktop.LastPhoto));

                // Tapping the shown image opens it through one intent, whose data ends with the
                // photo's path.
                screen.Tap("SendingImg");
                Assert.EndsWith(taken, TestDevice.Intents.Single().Data.ToString());
                Screen.Back();
                Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            }
            finally
            {
                // Stopped in finally so a failed assertion does not leave the desktop's sockets
                // open for the tests that follow.
                desktop.Stop();
            }
        }

        // A computer that announces itself before it takes connections: the phone tells the failed
        // connection and listens again. Its acknowledgement of the photo then comes in one read with
        // its answer to a keep-alive: the phone takes the count from the first four bytes and
        // finishes the photo.
        [Fact]
        public async Task AFailedConnectionIsTriedAgainAndAnAcknowledgementReadWithTheNextMessageCounts()
        {
            string folder = TestDevice.LaunchActivated();
            string camera = Path.Combine(folder, "camera.jpg");
            // A small blank image keeps the photo short enough to be read back in one go.
            using (var image = new Image<Rgb24>(200, 150))
                image.SaveAsJpeg(camera);
            Plugin.Media.CrossMedia.ImageFile = camera;
            byte[] photo = new ImageServices().ResizeImage(camera, 80);
            int broadcastPort, connectionPort = TestDevice.FreePort("127.0.0.2");
            using (var client = new UdpClient(0))
                broadcastPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            // The ports are put straight into the properties under the keys the app reads, spelled
            // as the app spells them.
            Xamarin.Forms.Application.Current.Properties["BrodcastPort"] = broadcastPort;
            Xamarin.Forms.Application.Current.Properties["ConnectionPort"] = connectionPort;

            // The listener is created but not started, so the phone's first attempt after an
            // announcement fails.
            var computer = new TcpListener(IPAddress.Parse("127.0.0.2"), connectionPort);
            var announcer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            bool Announced(bool done)
            {
                announcer.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, broadcastPort));
                return done;
            }
            try
            {
                var screen = new Screen();
                TestDevice.OpenFromMenu("Send attachment to computer");
                Label network = screen.Find<Label>("NetworkStatusLabel");
                await TestDevice.UntilAsync(() => Announced(network.Text == "Connection faild .."), "the failed connection");
                // Listening starts only after the failure is shown, and further announcements must
                // make the phone try again.
                computer.Start();
                Task<TcpClient> accepted = computer.AcceptTcpClientAsync();
                await TestDevice.UntilAsync(() => Announced(accepted.IsCompleted), "the connection again");
                await TestDevice.UntilAsync(() => network.Text == "✓ Connected", "the connection");
                Socket phone = (await accepted).Client;
                // Reads this many of the phone's bytes, keep-alives ([10]) before them apart.
                async Task<List<byte>> Read(int count)
                {
                    // Reads one byte at a time so keep-alives can be told apart. A 10 arriving
                    // before the first wanted byte is dropped, while one arriving after it counts
                    // as data.
                    var buffer = new byte[1];
                    var read = new List<byte>();
                    while (read.Count < count)
                        if (await Task.Run(() => phone.Receive(buffer)) == 1 && (read.Count > 0 || buffer[0] != 10))
                            read.Add(buffer[0]);
                    return read;
                }
                screen.Tap("Open Camera");
                // The phone's message is 100,100 followed by the resized photo's bytes.
                Assert.Equal(new byte[] { 100, 100 }.Concat(photo), await Read(2 + photo.Length));
                // The acknowledgement is 200 followed by the photo's length in BitConverter byte
                // order, sent in the same write as a keep-alive answer of 10. The phone must take
                // its count from the four bytes after 200 and not be thrown off by the extra byte.
                phone.Send(new byte[] { 200 }.Concat(BitConverter.GetBytes(photo.Length)).Concat(new byte[] { 10 }).ToArray());
                // Once the count matches, the phone sends 100,102, and the computer's 101
                // completes the send.
                Assert.Equal(new byte[] { 100, 102 }, await Read(2));
                phone.Send(new byte[] { 101 });
                Label status = screen.Find<Label>("PhotoStatusLabel");
                await TestDevice.UntilAsync(() => status.Text == "✓ Photo sent successfully", "the photo to be sent");
                Screen.Back();
            }
            finally
            {
                // The announcer and listener are released even when the test fails, so their ports
                // are free for later tests.
                announcer.Close();
                computer.Stop();
            }
        }

        // The models shared with the clinic's computer come back from their bytes with their lists;
        // bytes that name another type are refused before that type is built.
        [Fact]
        public void TheSharedModelsComeBackFromTheirBytesAndNoOtherTypeIsBuilt()
        {
            // The model carries nested lists and nullable and byte array fields, so the round trip
            // checks each of these.
            var sent = new E_ClinicCommonFiles.PatientCompleteInfoModel
            {
                PatientInformation = new E_ClinicCommonFiles.PatientInformation { Name = "Omar", BirthDate = new DateTime(1990, 5, 1), Smoking = 2 },
                Visits = new List<E_ClinicCommonFiles.Visitors> { new E_ClinicCommonFiles.Visitors { Id = 7, Weight = 71.5 } },
                VisitsAttachments = new List<E_ClinicCommonFiles.VisitsAttachments> { new E_ClinicCommonFiles.VisitsAttachments { FileName = "1.jpg", File = new byte[] { 1, 2, 3 } } },
                InfoType = 3,
            };
            // Turns the model into bytes and back through the shared BytingServices.
            var received = E_ClinicCommonFiles.BytingServices.FromByteArray<E_ClinicCommonFiles.PatientCompleteInfoModel>(E_ClinicCommonFiles.BytingServices.ToByteArray(sent));
            Assert.Equal("Omar", received.PatientInformation.Name);
            Assert.Equal((short?)2, received.PatientInformation.Smoking);
            Assert.Equal(71.5, received.Visits.Single().Weight);
            Assert.Equal(new byte[] { 1, 2, 3 }, received.VisitsAttachments.Single().File);

            // These bytes describe a StringBuilder. Reading them as the model must throw
            // SerializationException before any StringBuilder is built.
            byte[] other = E_ClinicCommonFiles.BytingServices.ToByteArray(new System.Text.StringBuilder("not a model"));
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => E_ClinicCommonFiles.BytingServices.FromByteArray<E_ClinicCommonFiles.PatientCompleteInfoModel>(other));
        }
    }
}
