// Stands in for the vendor's licence server (www.activation-server.example/MobileApplication),
// called by Pages/Activation.xaml.cs and MainPage.LicenceSubmission.xaml.cs. It always refuses: "KeyError" to an
// activation, "InvalidInfo" to a free-version registration. It makes and accepts no key.
using System.Net;

namespace StandIn.Servers
{
    public class LicenceServer : HttpStub
    {
        public const int DefaultPort = 5080;

        public LicenceServer(int port = DefaultPort) : base(port) { }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The app strips the quotes of the JSON string it gets back.
            switch (request.Url.AbsolutePath)
            {
                case "/MobileApplication/DoctorActivation":
                    Reply(response, "\"KeyError\"");
                    break;
                case "/MobileApplication/DoctorDemoVersion":
                    Reply(response, "\"InvalidInfo\"");
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
    }
}
