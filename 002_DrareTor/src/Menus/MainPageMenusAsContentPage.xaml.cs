/*
 * Serves as the app's settings and tools menu. The constructor shows either the activation row or
 * the backup rows, depending on whether the app runs as the free version. Every other method is an
 * event handler that builds a new page and pushes it onto the navigation stack of the Detail of
 * the page held in Services.ApplicationSettings.MainPage. That MainPage must be assigned before
 * any handler fires.
 */
using DrareTor.Pages;
using DrareTor.SettingsPages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Menus
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageMenusAsContentPage : ContentPage
    {
        public MainPageMenusAsContentPage()
        {
            // This must run first, because it creates ActivationStack, CreateBackupStack and
            // RestoreBackupStack from the XAML, and the next two lines read them.
            InitializeComponent();
            // The two lines always give opposite results: with IsFreeVersion() true, the
            // activation row shows and both backup rows hide, and with false the reverse.
            ActivationStack.IsVisible = Services.ApplicationSettings.IsFreeVersion();
            // The chained assignment gives both backup rows the same value. Visibility is set only
            // here, so a later change of version needs these lines to run again.
            CreateBackupStack.IsVisible = RestoreBackupStack.IsVisible = !Services.ApplicationSettings.IsFreeVersion();
        }
        /// <summary>
        /// The handlers are async void so they fit the event-handler signature the XAML wires to.
        /// Each one pushes onto Detail's stack, so the back button returns to the detail content.
        /// </summary>
        public async void GoToApplicationSettingsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new ApplicationSetting());
        }
        public async void GoToHxSettingsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new MedicalHistorySettings());
        }
        public async void GoToVisitsSettingsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new VisitsSettings());
        }
        public async void GoToOperationsSettingsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new OperationsSettings());
        }
        public async void GoToVisitsSearchPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new VisitsSearch());
        }
        public async void GoToOperationsSearchPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new OperationsSearch ());
        }
        public async void GoToAddCustomFieldsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new AddCustomFields ());
        }
        public async void GoToCustomFieldsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new DisplayCustomFields ());
        }
        public async void GoToAddCommonInfoPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new CommonInfoPage ());
        }
        public async void GoToBackupPage(object sender, EventArgs e)
        {
            // Creating and restoring a backup are reachable through rows that the constructor
            // hides in the free version.
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new CreateBackup());
        }
        public async void GoToRestoreBackupPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new RestoreBackupPage());
        }
        public async void GoToSendAttachmentToComputer(object sender, EventArgs e)
        {
            // Qualified with the Pages namespace; it resolves to the same class that the using
            // directive imports.
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new Pages.SendAttachmentToComputer());
        }
        public async void GoToUploadBackupToCloudPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new UploadBackupToCloudPage());
        }
        public async void GoToRestoreBackupFromCloudPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new RestoreBackupFromCloud());
        }
        public async void GoToStatisticsPage(object sender, EventArgs e)
        {
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new Statistics());
        }
        public async void GoToActivationPage(object sender, EventArgs e)
        {
            // The constructor argument true is passed as given; the Activation page decides what
            // it means.
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new Activation(true));
        }
        public async void GoToAboutPage(object sender, EventArgs e)
        {
            // A fresh page instance is created on every tap, so no state carries over between
            // visits.
            await Services.ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new About());
        }
    }
}
