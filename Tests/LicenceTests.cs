// The licence jobs against the refusing licence stand-in, each from the start at SplashScreenActivity:
// activation with a key, free-version registration, revocation, the help pages and the side menu.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;
using Android.StandIn;
using DrareTor.Pages;
using Launcher;
using StandIn.Servers;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// These tests run in the App collection because each one launches the app and reads the shared
    /// Application.Current properties, alerts and pages.
    /// </summary>
    [Collection("App")]
    public class LicenceTests
    {
        /// <summary>
        /// The machine code the test device reports; the activation and demo requests must carry it
        /// unchanged.
        /// </summary>
        const string DeviceId = "5f3c1a2b7d9e4068";

        /// <summary>The refusing licence server, keeping the requests it got.</summary>
        class Licence : LicenceServer
        {
            public readonly List<HttpListenerRequest> Requests = new List<HttpListenerRequest>();

            /// <summary>
            /// Starts the listener and routes the app's licence host to it on loopback, so the
            /// app's requests land here instead of leaving the machine.
            /// </summary>
            public Licence() : base(0) { Start(); HostRouting.Route(TestDevice.LicenceHost, "127.0.0.1:" + Port); }

            protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
            {
                // The listener's threads add requests here while the test thread reads them in
                // Query, hence the lock. Recording before the reply is sent means the request is
                // already stored by the time the app shows its alert.
                lock (Requests) Requests.Add(request);
                base.Handle(request, response);
            }

            public NameValueCollection Query(string path)
            {
                // Single throws unless exactly one request reached that path, so every Query also
                // asserts that the endpoint was called once.
                lock (Requests) return Requests.Single(r => r.Url.AbsolutePath == path).QueryString;
            }
        }

        readonly Screen screen = new Screen();

        static T Named<T>(string name) where T : Element => (T)TestDevice.CurrentPage.FindByName(name);

        /// <summary>Taps the element the screen shows on the line holding this text (an element with neither name nor text).</summary>
        void TapLine(string text) =>
            screen.Tap(screen.Show().Split('\n').First(l => l.Contains(text)).Split(']')[0].Trim(' ', '['));

        static List<string> AlertTitles() => TestDevice.Alerts.Select(a => a.Title).ToList();

        static void WaitForAlert(string title) => TestDevice.Until(() => AlertTitles().Contains(title), title);

        void FillDoctor()
        {
            screen.Type("NameTB", "Doctor Name");
            screen.Type("SpecialtyTB", "Surgery");
            screen.Type("AddressTB", "Main Street");
            screen.Type("PhoneTB", "0123456789");
        }

        /// <summary>
        /// A hidden label reads as null, so a null in an expected array means that field showed no
        /// error.
        /// </summary>
        static string[] Errors(params string[] labels) =>
            labels.Select(l => Named<Label>(l)).Select(l => l.IsVisible ? l.Text : null).ToArray();

        /// <summary>
        /// The order matches the order of the messages in the tests' expected arrays.
        /// </summary>
        static readonly string[] ErrorLabels = { "NameError", "SpecialtyError", "AddressError", "PhoneError", "KeyError" };

        [Fact]
        public void ActivationWithKeyIsRefusedAndNothingIsStored()
        {
            var licence = new Licence();
            TestDevice.Launch();
            Assert.IsType<Activation>(TestDevice.CurrentPage);

            screen.Tap("ActivationBtn");
            // An empty form fails every check, the key included.
            Assert.Equal(new[] { "Required.", "Required.", "Required.", "Required.", "Required." }, Errors(ErrorLabels));

            screen.Type("NameTB", "Abcd");
            screen.Type("SpecialtyTB", "Eye");
            screen.Type("AddressTB", "St.");
            screen.Type("PhoneTB", "01234a6789");
            screen.Type("KeyTB", "too-short");
            screen.Tap("ActivationBtn");
            Assert.Equal(new[] { "Name is too small.", "Specialty is too small.", "Address is too small.", "The number contains characters or symbols.", "The key length must be 20 symbols." }, Errors(ErrorLabels));
            // Input that fails these local checks sends nothing to the server.
            Assert.Empty(licence.Requests);

            FillDoctor();
            // Twenty characters pass the length check, so this key is sent and the server's
            // refusal becomes the Invalid Key alert.
            screen.Type("KeyTB", "xxxxxxxxxxxxxxxxxxxx");
            screen.Tap("ActivationBtn");
            WaitForAlert("Invalid Key");
            NameValueCollection query = licence.Query("/MobileApplication/DoctorActivation");
            Assert.Equal(DeviceId, query["MachineCode"]);
            Assert.Equal("xxxxxxxxxxxxxxxxxxxx", query["Key"]);
            Assert.Equal("StandIn", query["Manufacturer"]);
            Assert.Contains("Model", query["DoctorHardwareInfo"]);
            Assert.IsType<Activation>(TestDevice.CurrentPage);
            // A refused key leaves neither the activation code nor the free-version flag in the
            // stored properties.
            Assert.False(Application.Current.Properties.ContainsKey("ActivationCode"));
            Assert.False(Application.Current.Properties.ContainsKey("IsFreeVersion"));

            // With no server the request fails outright: the app shows Error!! and keeps the
            // button visible so the doctor can try again.
            TestDevice.NoLicenceServer();
            screen.Tap("ActivationBtn");
            WaitForAlert("Error!!");
            Assert.True(Named<Button>("ActivationBtn").IsVisible);
            Assert.IsType<Activation>(TestDevice.CurrentPage);
            licence.Stop();
        }

        [Fact]
        public void FreeVersionRegistrationIsRefused()
        {
            var licence = new Licence();
            TestDevice.Launch();
            // Tapping the label text toggles the switch, which raises a warning, hides the key
            // entry and relabels the button.
            screen.Tap("Do you want to use free version?");
            Assert.True(Named<Switch>("UsingFreeVersion").IsToggled);
            Assert.Contains("Attention!!!", AlertTitles());
            Assert.False(Named<StackLayout>("KeyStack").IsVisible);
            Assert.Equal("Send Information", Named<Button>("ActivationBtn").Text);

            screen.Tap("ActivationBtn");
            // In free mode the key is not validated, so its error label stays hidden.
            Assert.Equal(new[] { "Required.", "Required.", "Required.", "Required.", null }, Errors(ErrorLabels));

            FillDoctor();
            screen.Tap("ActivationBtn");
            WaitForAlert("Invalid Information");
            Assert.Equal(DeviceId, licence.Query("/MobileApplication/DoctorDemoVersion")["MachineCode"]);
            Assert.IsType<Activation>(TestDevice.CurrentPage);
            Assert.False(Application.Current.Properties.ContainsKey("IsFreeVersion"));
            licence.Stop();
        }

        [Fact]
        public void RefusedKeyRevokesTheActivation()
        {
            var licence = new Licence();
            // Starting with the activated properties makes the app re-check its key. The refusal
            // revokes it and returns to Activation with the doctor's details still filled in. It
            // also hides the free-version switch and marks the install as free.
            TestDevice.Launch(TestDevice.Activated);
            WaitForAlert("Activation invalid");
            Assert.Equal(DeviceId, licence.Query("/MobileApplication/DoctorActivation")["MachineCode"]);
            Assert.IsType<Activation>(TestDevice.CurrentPage);
            Assert.False(Named<StackLayout>("UsingFreeVersionStack").IsVisible);
            Assert.Equal("Doctor Name", Named<Entry>("NameTB").Text);
            Assert.True(DrareTor.Services.ApplicationSettings.IsFreeVersion());
            licence.Stop();

            // An unreachable server is not treated as a refusal: the next start keeps the
            // activation and opens the main page.
            TestDevice.NoLicenceServer();
            TestDevice.Launch(TestDevice.Activated);
            Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            // The refused connection leaves no trace to wait for: give the submission 2 s to show an alert.
            for (int i = 0; i < 100 && !AlertTitles().Any(); i++)
                Thread.Sleep(20);
            Assert.Empty(AlertTitles());
            Assert.IsType<DrareTor.MainPage>(TestDevice.CurrentPage);
            Assert.False(DrareTor.Services.ApplicationSettings.IsFreeVersion());
        }

        [Fact]
        public void HelpPagesOpenAndTheirLinksGoToThePlatform()
        {
            TestDevice.NoLicenceServer();
            TestDevice.Launch();
            Page activation = TestDevice.CurrentPage;
            screen.Tap("I don't have a key");
            // The help page is pushed modally, so it is the only page on the modal stack.
            Assert.IsType<HowToGetKey>(Assert.Single(Application.Current.NavigationProxy.ModalStack));
            foreach (string link in new[] { "00000000000000", "www.facebook.com/example.page", "Example City - Example Street 1" })
                screen.Tap(link);
            // Each tapped text reaches the platform as a URI. The number becomes tel:, the page
            // gets an https scheme, and the address becomes a maps search on the part after the
            // dash, with spaces turned into plus signs.
            Assert.Equal(new[] { "tel:00000000000000", "https://www.facebook.com/example.page", "https://www.google.com/maps/search/?api=1&query=Example+Street+1" },
                TestDevice.OpenedUris.Select(u => u.OriginalString));
            // The back button has neither name nor text, so it is found by its image on the
            // screen's text line.
            TapLine("BackButtonIcon.png");
            Assert.Empty(Application.Current.NavigationProxy.ModalStack);
            Assert.Same(activation, TestDevice.CurrentPage);

            // The check below lists only the four URIs of the About page, so it relies on this
            // launch starting a fresh list.
            TestDevice.Launch(TestDevice.FreeVersion);
            TestDevice.OpenFromMenu("About");
            Assert.IsType<About>(TestDevice.CurrentPage);
            foreach (string link in new[] { "www.medical-guide.example", "www.facebook.com/ExampleMedicalPage", "0015550100", "Example Street 1 - Example District - Example City" })
                screen.Tap(link);
            // Unlike on the help page, the About address opens a fixed maps link instead of a
            // search built from its text.
            Assert.Equal(new[] { "http://www.medical-guide.example", "https://www.facebook.com/ExampleMedicalPage", "tel:0015550100", "https://maps.example/place/example-office" },
                TestDevice.OpenedUris.Select(u => u.OriginalString));
        }

        [Fact]
        public void SideMenuOffersActivationOnlyToTheFreeVersionAndBackupsOnlyToThePaidOne()
        {
            TestDevice.NoLicenceServer();
            // Each pass relaunches with the properties of one version, so the two menus are
            // checked independently.
            foreach (bool free in new[] { true, false })
            {
                TestDevice.Launch(free ? TestDevice.FreeVersion : TestDevice.Activated);
                Screen.OpenMenu();
                string menu = screen.Show();
                // The quotes make each check match a whole label in the Show output rather than
                // part of one.
                Assert.Equal(free, menu.Contains("\"Activate the application\""));
                Assert.Equal(!free, menu.Contains("\"Create Backup\""));
                Assert.Equal(!free, menu.Contains("\"Restore Backup\""));
                // Cloud upload is offered to both versions.
                Assert.Contains("\"Upload backup to cloud\"", menu);
            }
        }
    }
}
