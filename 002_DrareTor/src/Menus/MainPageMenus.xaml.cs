/*
 * Menu page of a master-detail layout whose event handlers mostly open one screen each: medical
 * history settings, visits settings, adding or listing custom fields, common info, backup
 * creation, local or cloud restore, and statistics. Each of these handlers builds a new page
 * instance on every call and pushes it onto this page's navigation stack.
 */
using DrareTor.Pages;
using DrareTor.SettingsPages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Menus
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageMenus : MasterDetailPage
    {
        /// <summary>
        /// InitializeComponent loads the compiled XAML layout and must run before any element
        /// declared there is used.
        /// </summary>
        public MainPageMenus()
        {
            InitializeComponent();
        }

        public async void GoToApplicationSettingsPage(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// The handlers are async void to fit the event-handler signature, so callers cannot await
        /// the PushAsync call. Nothing checks whether a page is already open, so each click pushes
        /// another copy.
        /// </summary>
        public async void GoToHxSettingsPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MedicalHistorySettings());
        }

        public async void GoToVisitsSettingsPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new VisitsSettings());
        }

        public async void GoToAddCustomFieldsPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AddCustomFields());
        }

        public async void GoToCustomFieldsPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DisplayCustomFields());
        }

        public async void GoToAddCommonInfoPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CommonInfoPage());
        }

        public async void GoToBackupPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CreateBackup());
        }

        public async void GoToRestoreBackupPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RestoreBackupPage());
        }

        public async void GoToRestoreBackupFromCloudPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RestoreBackupFromCloud());
        }

        public async void GoToStatisticsPage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Statistics());
        }
    }
}
