/*
 * Collects a doctor's name, specialty, address, phone and, unless the free-version switch is on, a
 * 20-character key, then checks them locally before sending anything. The values go as an HTTP GET
 * query string to an activation or demo-version endpoint on a thread-pool thread, and the
 * plain-text reply is matched against fixed codes or a device-derived value. On success the
 * details are written to Application.Current.Properties and saved, and the app root is replaced by
 * a new master-detail page that is also stored in ApplicationSettings.MainPage. The switch decides
 * which submit path the button runs and whether the key field is shown. The constructor refills
 * the fields from saved properties, so a returning user sees their earlier entries.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net;
using Xamarin.Forms.Platform;
using XLabs.Ioc;
using System.Threading.Tasks;
using XLabs.Platform.Device;
using System.Net.NetworkInformation;
using DrareTor.Services;
using System.Web;
using Xamarin.Essentials;
using System.IO;
using DrareTor.Menus;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Activation : ContentPage
    {

        /// <summary>
        /// ShowOnlyActivation hides the free-version switch area, leaving only the key path. Only
        /// the four contact details are refilled from saved properties; the key field always starts
        /// empty.
        /// </summary>
        public Activation(bool ShowOnlyActivation)
        {
            InitializeComponent();
            UsingFreeVersionStack.IsVisible = !ShowOnlyActivation;
            // Collapses the flyout of the stored master-detail page; the null check covers the
            // case where no master-detail page has been stored yet.
            if (ApplicationSettings.MainPage != null) { ApplicationSettings.MainPage.IsPresented = false; }
            // Each field is filled only when its property key exists, so a missing key leaves that
            // entry empty instead of throwing on the dictionary lookup.
            if (ApplicationProperties.IsPropertyExist("DoctorName")) { NameTB.Text = Application.Current.Properties["DoctorName"].ToString(); }
            if (ApplicationProperties.IsPropertyExist("Specialization")) { SpecialtyTB.Text = Application.Current.Properties["Specialization"].ToString(); }
            if (ApplicationProperties.IsPropertyExist("Address")) { AddressTB.Text = Application.Current.Properties["Address"].ToString(); }
            if (ApplicationProperties.IsPropertyExist("PhoneNumber")) { PhoneTB.Text = Application.Current.Properties["PhoneNumber"].ToString(); }
        }

        /// <summary>
        /// Collapses the flyout again on leaving, as the constructor does on entry.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (ApplicationSettings.MainPage != null) { ApplicationSettings.MainPage.IsPresented = false; }
            base.OnDisappearing();
        }
        /// <summary>
        /// The switch state at click time picks the path: on sends free-version info without a key,
        /// off runs full key activation.
        /// </summary>
        private void ActivateBtn_Click(object sender, EventArgs e)
        {
            if (UsingFreeVersion.IsToggled)
                SubmitFreeVersionInfo();
            else
                SubmitDoctorCompleteInfo();
        }

        /// <summary>
        /// Checks every field before returning, so all error labels show at once rather than only
        /// the first failure.
        /// </summary>
        private async void SubmitDoctorCompleteInfo()
        {
            // Hides labels left visible by an earlier attempt.
            NameError.IsVisible = SpecialtyError.IsVisible = AddressError.IsVisible = PhoneError.IsVisible = KeyError.IsVisible = false;
            bool Error = Error = NameError.IsVisible = SpecialtyError.IsVisible = AddressError.IsVisible = PhoneError.IsVisible = false;

            // Name rule: empty gives "Required.", otherwise fewer than 5 characters fails; for
            // example "Ann" (3) shows "Name is too small.".
            if (StringServices.IsStringEmpty(NameTB.Text))
            {
                NameError.Text = "Required.";
                Error = NameError.IsVisible = true;
            }
            else if(NameTB.Text.Length<5)
            {
                NameError.Text = "Name is too small.";
                Error = NameError.IsVisible = true;
            }

            // Specialty and address both need at least 4 characters; "ENT" (3) fails and "Skin"
            // (4) passes.
            if (StringServices.IsStringEmpty(SpecialtyTB.Text))
            {
                SpecialtyError.Text = "Required.";
                Error = SpecialtyError.IsVisible = true;
            }
            else if (SpecialtyTB.Text.Length<4)
            {
                SpecialtyError.Text = "Specialty is too small.";
                Error = SpecialtyError.IsVisible = true;
            }

            if (StringServices.IsStringEmpty(AddressTB.Text))
            {
                AddressError.Text = "Required.";
                Error = AddressError.IsVisible = true ;
            }
            else if(AddressTB.Text.Length<4)
            {
                AddressError.Text = "Address is too small.";
                Error = AddressError.IsVisible = true;
            }

            if (StringServices.IsStringEmpty(PhoneTB.Text))
            {
                PhoneError.Text = "Required.";
                Error = PhoneError.IsVisible = true;
            }
            else if((PhoneTB.Text.Length>15|| PhoneTB.Text.Length<5) || !long.TryParse(PhoneTB.Text, out var _))
            {
                // A parse failure decides the message even when the length is also wrong, so
                // "12ab" gets the characters message.
                if (!long.TryParse(PhoneTB.Text, out var _)) { PhoneError.Text = "The number contains characters or symbols."; }
                else { PhoneError.Text = "The number length is incorrect."; }

                Error = PhoneError.IsVisible = true;
            }

            if (StringServices.IsStringEmpty(KeyTB.Text))
            {
                KeyError.Text = "Required.";
                Error = KeyError.IsVisible = true;
            }
            else if(KeyTB.Text.Length!=20)
            {
                KeyError.Text = "The key length must be 20 symbols.";
                Error = KeyError.IsVisible = true;
            }

            // Any failed check stops here, before the device is queried or the network is used.
            if (Error) { return; }
            // This identifier is sent as MachineCode and is also the input to the success check on
            // the reply.
            string DeviceId = DependencyService.Get<MyDevice>().GetIdentifier();
            // An empty collection from ParseQueryString whose ToString joins the entries as
            // key=value pairs with '&', giving the text appended to the request URL.
            var queryString = HttpUtility.ParseQueryString(string.Empty);

            queryString["Name"] = Uri.EscapeDataString(NameTB.Text);
            queryString["Specialty"] = Uri.EscapeDataString(SpecialtyTB.Text);
            queryString["Address"] = Uri.EscapeDataString(AddressTB.Text);
            queryString["Phone"] = Uri.EscapeDataString(PhoneTB.Text);
            queryString["Key"] = Uri.EscapeDataString(KeyTB.Text);
            queryString["MachineCode"] = Uri.EscapeDataString(DeviceId);
            queryString["Manufacturer"] = Uri.EscapeDataString(DeviceInfo.Manufacturer);
            queryString["FirmwareVersion"] = Uri.EscapeDataString(DeviceInfo.Version.ToString());
            // Platform, manufacturer, idiom and model are packed into one newline-separated value
            // under a single key.
            queryString["DoctorHardwareInfo"] = Uri.EscapeDataString($"Platform={DeviceInfo.Platform.ToString()}\nManufacturer={DeviceInfo.Manufacturer}\nIdiom={DeviceInfo.Idiom.ToString()}\nModel={DeviceInfo.Model}");
      
            string responseFromServer = string.Empty;

            // Swapping the button for the loading label keeps it from being pressed again while
            // the request runs.
            ActivationBtn.IsVisible=false;
            LoadingLabel.IsVisible = true;

            // The same local now flags a network failure; the lambda sets it and it is read after
            // the await.
            Error = false;

            // The blocking GetResponse call runs on the thread pool; the code after the await
            // changes UI controls again.
            await Task.Run(() =>
            {
                try
                {
                    WebRequest request = WebRequest.Create("http://www.activation-server.example/MobileApplication/DoctorActivation?" + queryString.ToString());
                    request.Credentials = CredentialCache.DefaultCredentials;
                    WebResponse response = request.GetResponse();
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    // Every double quote is removed, so a reply of "UsedKey" wrapped in quotes
                    // compares equal to UsedKey.
                    responseFromServer = reader.ReadToEnd().Replace("\"", "");
                    reader.Close();
                    response.Close();
                }
                catch (Exception)
                {
                    // Any exception, such as no connection, an HTTP error status or a read
                    // failure, only sets the flag, and its details are dropped.
                    Error = true;
                }

            });
            ActivationBtn.IsVisible = true;
            LoadingLabel.IsVisible = false;


            // The reply is checked in order: a transport failure, then the codes InvalidInfo,
            // KeyError and UsedKey, then success when it equals FastEncrypt of the device
            // identifier. Any other reply, including an empty one, shows the generic activation
            // error.
            if (Error)
            {
                await DisplayAlert("Error!!", "An error occurred while sending your information, please check your Internet connection and try again.", "Ok");
                return;
            }
            else if (responseFromServer == "InvalidInfo") { await DisplayAlert("Invalid Information", "Some infromation you entered are incorrect. Please use correct information.", "Ok"); }
            else if (responseFromServer == "KeyError") { await DisplayAlert("Invalid Key", "The key you entered is invalid. Please use a valid key.", "Ok"); }
            else if (responseFromServer == "UsedKey") { await DisplayAlert("Used Key", "The key you entered is used by another mobile. Please use another key", "Ok"); }
            else if (EncryptString.FastEncrypt(DeviceId) == responseFromServer)
            {
                // The alert is awaited first, so the details are saved only after the user
                // dismisses it.
                await DisplayAlert("E-Clinic Activated", "The program is activated.", "Ok");
                // The entered details, the key, the server reply as ActivationCode and
                // IsFreeVersion = false are written, then SavePropertiesAsync persists them.
                Application.Current.Properties["DoctorName"] = NameTB.Text;
                Application.Current.Properties["Specialization"] = SpecialtyTB.Text;
                Application.Current.Properties["Address"] = AddressTB.Text;
                Application.Current.Properties["PhoneNumber"] = PhoneTB.Text;
                Application.Current.Properties["ProgramKey"] = KeyTB.Text;
                Application.Current.Properties["ActivationCode"] = responseFromServer;
                Application.Current.Properties["IsFreeVersion"] = false;
                await Application.Current.SavePropertiesAsync();

                // Builds a new root with the menu as master and MainPage inside a NavigationPage.
                // Storing it in ApplicationSettings.MainPage lets this page collapse its flyout
                // later.
                MasterDetailPage masterDetailPage = new MasterDetailPage
                {
                    Master = new MainPageMenusAsContentPage(),
                    Detail = new NavigationPage(new MainPage())
                };
                ApplicationSettings.MainPage = masterDetailPage;
                Application.Current.MainPage = masterDetailPage;
            }
            else
            {
                await DisplayAlert("Activation Error!!", "An error occurred during the activation, Please try again later.", "Ok");
            }
        }

        /// <summary>
        /// Same four field checks as key activation, with no key check, then a request to the
        /// demo-version endpoint.
        /// </summary>
        private async void SubmitFreeVersionInfo()
        {
            NameError.IsVisible = SpecialtyError.IsVisible = AddressError.IsVisible = PhoneError.IsVisible = KeyError.IsVisible = false;
            bool Error = Error = NameError.IsVisible = SpecialtyError.IsVisible = AddressError.IsVisible = PhoneError.IsVisible = false;

            if (StringServices.IsStringEmpty(NameTB.Text))
            {
                NameError.Text = "Required.";
                Error = NameError.IsVisible = true;
            }
            else if (NameTB.Text.Length < 5)
            {
                NameError.Text = "Name is too small.";
                Error = NameError.IsVisible = true;
            }

            if (StringServices.IsStringEmpty(SpecialtyTB.Text))
            {
                SpecialtyError.Text = "Required.";
                Error = SpecialtyError.IsVisible = true;
            }
            else if (SpecialtyTB.Text.Length < 4)
            {
                SpecialtyError.Text = "Specialty is too small.";
                Error = SpecialtyError.IsVisible = true;
            }

            if (StringServices.IsStringEmpty(AddressTB.Text))
            {
                AddressError.Text = "Required.";
                Error = AddressError.IsVisible = true;
            }
            else if (AddressTB.Text.Length < 4)
            {
                AddressError.Text = "Address is too small.";
                Error = AddressError.IsVisible = true;
            }

            if (StringServices.IsStringEmpty(PhoneTB.Text))
            {
                PhoneError.Text = "Required.";
                Error = PhoneError.IsVisible = true;
            }
            else if ((PhoneTB.Text.Length > 15 || PhoneTB.Text.Length < 5) || !long.TryParse(PhoneTB.Text, out var _))
            {
                if (!long.TryParse(PhoneTB.Text, out var _)) { PhoneError.Text = "The number contains characters or symbols."; }
                else { PhoneError.Text = "The number length is incorrect."; }

                Error = PhoneError.IsVisible = true;
            }

            if (Error) { return; }
            // The identifier comes from the XLabs IDevice resolver. Only the exact text "unknown",
            // in any case, is replaced by the MyDevice identifier, so an empty or null id is sent
            // as it is.
            IDevice device = Resolver.Resolve<IDevice>();
            string DeviceId = device.Id;
            if (!StringServices.IsStringEmpty(DeviceId) && DeviceId.ToLower() == "unknown")
            {
                DeviceId = DependencyService.Get<MyDevice>().GetIdentifier();
            }
            var queryString = HttpUtility.ParseQueryString(string.Empty);

            queryString["Name"] = Uri.EscapeDataString(NameTB.Text);
            queryString["Specialty"] = Uri.EscapeDataString(SpecialtyTB.Text);
            queryString["Address"] = Uri.EscapeDataString(AddressTB.Text);
            queryString["Phone"] = Uri.EscapeDataString(PhoneTB.Text);
            queryString["MachineCode"] = Uri.EscapeDataString(DeviceId);
            // Manufacturer and firmware come from IDevice here, and no key or hardware summary is
            // sent.
            queryString["Manufacturer"] = Uri.EscapeDataString(device.Manufacturer);
            queryString["FirmwareVersion"] = Uri.EscapeDataString(device.FirmwareVersion);
            string responseFromServer = string.Empty;

            ActivationBtn.IsVisible = false;
            LoadingLabel.IsVisible = true;

            Error = false;

            await Task.Run(() =>
            {
                try
                {
                    WebRequest request = WebRequest.Create("http://www.activation-server.example/MobileApplication/DoctorDemoVersion?" + queryString.ToString());
                    request.Credentials = CredentialCache.DefaultCredentials;
                    WebResponse response = request.GetResponse();
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    responseFromServer = reader.ReadToEnd().Replace("\"", "");
                    reader.Close();
                    response.Close();
                }
                catch 
                {
                    Error = true;
                }

            });
            ActivationBtn.IsVisible = true;
            LoadingLabel.IsVisible = false;

            // Success here means the reply equals the raw device identifier, with no FastEncrypt
            // step, and there are no KeyError or UsedKey cases.
            if (Error)
            {
                await DisplayAlert("Error!!", "An error occurred while sending your information, please check your Internet connection and try again.", "Ok");
                return;
            }
            else if (responseFromServer == "InvalidInfo") { await DisplayAlert("Invalid Information", "Some infromation you entered are incorrect. Please use correct information.", "Ok"); }
           
            else if (DeviceId == responseFromServer)
            {
                // Only the four details and IsFreeVersion = true are written; ProgramKey and
                // ActivationCode are left as they were.
                await DisplayAlert("Information sent", "Your information has been sent. Remember that you can't add more than 10 patinets in the free version.", "Ok");
                Application.Current.Properties["DoctorName"] = NameTB.Text;
                Application.Current.Properties["Specialization"] = SpecialtyTB.Text;
                Application.Current.Properties["Address"] = AddressTB.Text;
                Application.Current.Properties["PhoneNumber"] = PhoneTB.Text;
                Application.Current.Properties["IsFreeVersion"] = true;
                await Application.Current.SavePropertiesAsync();
                
                // Same root replacement as after key activation.
                MasterDetailPage masterDetailPage = new MasterDetailPage
                {
                    Master = new MainPageMenusAsContentPage(),
                    Detail = new NavigationPage(new MainPage())
                };
                ApplicationSettings.MainPage = masterDetailPage;
                Application.Current.MainPage = masterDetailPage;
            }
            else
            {
                await DisplayAlert("Information sending error!!", "An error occurred while submitting your information, Please try again later.", "Ok");
            }
        }

        /// <summary>
        /// Opens the key help page modally on top of this page.
        /// </summary>
        private async void HowToKeyKey_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new HowToGetKey());
        }

        /// <summary>
        /// Flipping IsToggled raises the switch's Toggled event, so the key-field and button-text
        /// updates come from UsingFreeVersion_Toggled.
        /// </summary>
        private void SetFreeVersionSwitch(object sender, EventArgs args)
        {
            UsingFreeVersion.IsToggled = !UsingFreeVersion.IsToggled;
        }
        /// <summary>
        /// Shows the key area only when the switch is off and sets the button caption. The warning
        /// alert appears each time the switch is turned on.
        /// </summary>
        private async void UsingFreeVersion_Toggled(object sender, ToggledEventArgs e)
        {
            KeyStack.IsVisible = !UsingFreeVersion.IsToggled;
            if (UsingFreeVersion.IsToggled) {
                ActivationBtn.Text = "Send Information";
                await DisplayAlert("Attention!!!", "If you want to use the free version of the applicatoin, the application will stop working after adding information of 10 patients.", "Ok");
            }
            else
                ActivationBtn.Text = "Activate";
        }

        /// <summary>
        /// The Completed handlers move focus along the form: name, specialty, address, phone, key.
        /// </summary>
        private void NameTB_Completed(object sender, EventArgs e)
        {
            SpecialtyTB.Focus();
        }

        private void SpecialtyTB_Completed(object sender, EventArgs e)
        {
            AddressTB.Focus();
        }

        private void AddressTB_Completed(object sender, EventArgs e)
        {
            PhoneTB.Focus();
        }

        private void PhoneTB_Completed(object sender, EventArgs e)
        {
            KeyTB.Focus();
        }
    }
}
