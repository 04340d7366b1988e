using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.StandIn;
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
    public class SendAttachmentTests
    {
        static int FreePort(bool udp)
        {
            if (udp)
                using (var client = new UdpClient(0))
                    return ((IPEndPoint)client.Client.LocalEndPoint).Port;
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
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

        static IEnumerable<Element> All(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        /// <summary>Taps the row or image whose tap the view (or the label with this text) belongs to.</summary>
        static void Tap(Element root, string text)
        {
            Element view = All(root).First(e => e is Label label && label.Text == text);
            while (!((View)view).GestureRecognizers.Any())
                view = view.Parent;
            ((View)view).GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped((View)view);
        }

        static void Tap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view);

        // From the side menu of an activated device: the ports set in Application settings are the
        // ones used; with no computer the page waits and leaving it frees the broadcast port; with the
        // computer announcing it connects, sends the camera's photo resized, resends the full photo
        // and opens it.
        [Fact]
        public async Task SendsThePhotoToTheClinicsComputer()
        {
            string folder = TestDevice.Start();
            HostRouting.Route("www.activation-server.example", "127.0.0.1:" + FreePort(false));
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
            var shell = (MasterDetailPage)Xamarin.Forms.Application.Current.MainPage;
            Tap(shell.Master, "Application Settings");
            var settings = (DrareTor.SettingsPages.ApplicationSetting)TestDevice.CurrentPage;
            settings.FindByName<Entry>("BrodcastPortTB").Text = broadcastPort.ToString();
            settings.FindByName<Entry>("ConnectionPortTB").Text = connectionPort.ToString();
            ((IButtonController)settings.FindByName<Button>("SaveAll")).SendClicked();
            await Until(() => TestDevice.CurrentPage is DrareTor.MainPage, "the main page");

            Tap(shell.Master, "Send attachment to computer");
            var page = (SendAttachmentToComputer)TestDevice.CurrentPage;
            Label network = page.FindByName<Label>("NetworkStatusLabel");
            Button cameraButton = page.FindByName<Button>("TakePhotoBtn");
            Func<bool> listening = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == broadcastPort);
            await Until(listening, "the listening");
            Assert.Equal("Waiting for connection..", network.Text);
            Assert.False(cameraButton.IsEnabled);
            page.FindByName<Picker>("PhotoSizeCB").SelectedIndex = 2;
            shell.SendBackButtonPressed();
            Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            await Until(() => !listening(), "the listening to end");
            Assert.Equal(2, Xamarin.Forms.Application.Current.Properties["PhotoSize"]);

            var desktop = new ClinicDesktop(Path.Combine(folder, "Computer"), broadcastPort, connectionPort).Start();
            try
            {
                Tap(shell.Master, "Send attachment to computer");
                page = (SendAttachmentToComputer)TestDevice.CurrentPage;
                network = page.FindByName<Label>("NetworkStatusLabel");
                Label photo = page.FindByName<Label>("PhotoStatusLabel");
                cameraButton = page.FindByName<Button>("TakePhotoBtn");
                Assert.Equal(2, page.FindByName<Picker>("PhotoSizeCB").SelectedIndex);
                await Until(() => network.Text == "✓ Connected" && cameraButton.IsEnabled, "the connection");

                var shown = new List<string>();
                photo.PropertyChanged += (sender, e) => { if (e.PropertyName == "Text") lock (shown) shown.Add(photo.Text); };
                ((IButtonController)cameraButton).SendClicked();
                await Until(() => photo.Text == "✓ Photo sent successfully", "the photo to be sent");
                var shownImage = page.FindByName<Xamarin.Forms.Image>("SendingImg");
                string taken = Path.Combine(folder, "Pictures", "Attachments for Computer", "1.jpg");
                Assert.True(shownImage.IsVisible, "photo shown");
                Assert.Equal(taken, ((FileImageSource)shownImage.Source).File);
                byte[] resized = new ImageServices().ResizeImage(taken, 80);
                Assert.True(resized.Length > 450000, "more than a chunk");
                Assert.Equal(resized, File.ReadAllBytes(desktop.LastPhoto));
                lock (shown)
                    Assert.Contains($"450000 bytes sent  From {resized.Length} bytes", shown);

                string first = desktop.LastPhoto;
                Button resend = page.FindByName<Button>("ReSendPhotoBtn");
                Assert.True(resend.IsVisible, "resend offered");
                ((IButtonController)resend).SendClicked();
                await Until(() => desktop.LastPhoto != first && photo.Text == "✓ Photo sent successfully", "the photo to be resent");
                Assert.Equal(File.ReadAllBytes(taken), File.ReadAllBytes(desktop.LastPhoto));

                Tap(shownImage);
                Assert.EndsWith(taken, TestDevice.Intents.Single().Data.ToString());
                shell.SendBackButtonPressed();
                Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            }
            finally
            {
                desktop.Stop();
            }
        }
    }
}
