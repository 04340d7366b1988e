using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.StandIn;
using Launcher;
using DrareTor.Droid;
using DrareTor.Droid.Services;
using DrareTor.Pages;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandIn.Servers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class SendAttachmentTests : IDisposable
    {
        /// <summary>The app leaves the screen (sleeps into its own data folder) before the next test's device starts.</summary>
        public void Dispose() => StandInPlatform.StopActivity();

        static int FreePort(bool udp, string address = "127.0.0.2")
        {
            if (udp)
                using (var client = new UdpClient(0))
                    return ((IPEndPoint)client.Client.LocalEndPoint).Port;
            var listener = new TcpListener(IPAddress.Parse(address), 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static async Task Until(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                await Task.Delay(50);
            }
        }

        // From the side menu of an activated device: the ports set in Application settings are the
        // ones used; with no computer the page waits and leaving it frees the broadcast port; with the
        // computer announcing it connects, sends the camera's photo resized, resends the full photo
        // and opens it.
        [Fact]
        public async Task SendsThePhotoToTheClinicsComputer()
        {
            string folder = TestDevice.Start();
            // MainPage's licence check finds no server and leaves the device as it is.
            HostRouting.Route("www.activation-server.example", "127.0.0.1:" + FreePort(false, "127.0.0.1"));
            var properties = Xamarin.Forms.Application.Current.Properties;
            properties["Version"] = 14;
            properties["ActivationCode"] = "activated";
            properties["IsFreeVersion"] = false;
            foreach (string key in new[] { "DoctorName", "Specialization", "Address", "PhoneNumber", "ProgramKey" })
                properties[key] = key;
            await Xamarin.Forms.Application.Current.SavePropertiesAsync();
            string camera = Path.Combine(folder, "camera.jpg");
            var random = new Random(12);
            using (var image = new Image<Rgb24>(1000, 800))
            {
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                        image[x, y] = new Rgb24((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
                image.SaveAsJpeg(camera);
            }
            Plugin.Media.CrossMedia.ImageFile = camera;
            int broadcastPort = FreePort(true), connectionPort = FreePort(false);

            StandInPlatform.Launch(typeof(MainActivity).Assembly);
            var screen = new Screen();
            Screen.OpenMenu();
            screen.Tap("Application Settings");
            screen.Type("BrodcastPortTB", broadcastPort.ToString());
            screen.Type("ConnectionPortTB", connectionPort.ToString());
            screen.Tap("SaveAll");
            await Until(() => TestDevice.CurrentPage is DrareTor.MainPage, "the main page");

            screen.Tap("Send attachment to computer");
            Assert.IsType<SendAttachmentToComputer>(TestDevice.CurrentPage);
            Label network = screen.Find<Label>("NetworkStatusLabel");
            Button cameraButton = screen.Find<Button>("TakePhotoBtn");
            Func<bool> listening = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == broadcastPort);
            await Until(listening, "the listening");
            Assert.Equal("Waiting for connection..", network.Text);
            Assert.False(cameraButton.IsEnabled);
            screen.Pick("PhotoSizeCB", "Large");
            Screen.Back();
            Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            await Until(() => !listening(), "the listening to end");
            Assert.Equal(2, Xamarin.Forms.Application.Current.Properties["PhotoSize"]);

            var desktop = new ClinicDesktop(Path.Combine(folder, "Computer"), broadcastPort, connectionPort).Start();
            try
            {
                screen.Tap("Send attachment to computer");
                network = screen.Find<Label>("NetworkStatusLabel");
                cameraButton = screen.Find<Button>("TakePhotoBtn");
                Assert.Equal(2, screen.Find<Picker>("PhotoSizeCB").SelectedIndex);
                await Until(() => network.Text == "✓ Connected" && cameraButton.IsEnabled, "the connection");

                var shown = new List<string>();
                Label photo = ((Page)TestDevice.CurrentPage).FindByName<Label>("PhotoStatusLabel");
                photo.PropertyChanged += (sender, e) => { if (e.PropertyName == "Text") lock (shown) shown.Add(photo.Text); };
                screen.Tap("Open Camera");
                await Until(() => photo.Text == "✓ Photo sent successfully", "the photo to be sent");
                var shownImage = screen.Find<Xamarin.Forms.Image>("SendingImg");
                string taken = Path.Combine(folder, "Pictures", "Attachments for Computer", "1.jpg");
                Assert.True(shownImage.IsVisible, "photo shown");
                Assert.Equal(taken, ((FileImageSource)shownImage.Source).File);
                byte[] resized = new ImageServices().ResizeImage(taken, 80);
                Assert.True(resized.Length > 450000, "more than a chunk");
                Assert.Equal(resized, File.ReadAllBytes(desktop.LastPhoto));
                lock (shown)
                    Assert.Contains($"450000 bytes sent  From {resized.Length} bytes", shown);

                string first = desktop.LastPhoto;
                Assert.True(screen.Find<Button>("ReSendPhotoBtn").IsVisible, "resend offered");
                screen.Tap("Resend photo");
                await Until(() => desktop.LastPhoto != first && photo.Text == "✓ Photo sent successfully", "the photo to be resent");
                Assert.Equal(File.ReadAllBytes(taken), File.ReadAllBytes(desktop.LastPhoto));

                screen.Tap("SendingImg");
                Assert.EndsWith(taken, TestDevice.Intents.Single().Data.ToString());
                Screen.Back();
                Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            }
            finally
            {
                desktop.Stop();
            }
        }
    }
}
