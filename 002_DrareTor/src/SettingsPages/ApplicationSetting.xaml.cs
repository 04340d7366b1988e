/*
 * A settings page that fills its controls from ApplicationProperties when built and writes them
 * back to Application.Current.Properties on save. The constructor hides the main page's side menu,
 * and OnDisappearing shows it again. Saving persists the properties and then returns to the root
 * page.
 */
using DrareTor.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ApplicationSetting : ContentPage
    {
        public ApplicationSetting()
        {
            InitializeComponent();
            NameTB.Text = ApplicationProperties.DoctorName();
            // A stored "yyyy/MM/dd" selects "year/month/day"; any other stored value shows
            // "day/month/year".
            DateFormatCB.SelectedItem = ApplicationProperties.DateFormat() == "yyyy/MM/dd" ? "year/month/day" : "day/month/year";      
            NeedFullAgeCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked("NeedFullAge");
            NeedOperationsCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked("NeedOperations");
            BroadcastPortTB.Text = ApplicationProperties.BroadcastPort().ToString();
            ConnectionPortTB.Text = ApplicationProperties.ConnectionPort().ToString();
            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnDisappearing()
        {
            ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        void SetField(object sender, EventArgs args)
        {
            // Assumes the tapped Label sits in a StackLayout whose second child is the CheckBox,
            // so tapping the label toggles that box.
            var checkBox = ((sender as Label).Parent as StackLayout).Children[1] as CheckBox;
            checkBox.IsChecked = !checkBox.IsChecked;
        }

        private async void SaveApplicationSettings_Click(object sender, EventArgs e)
        {
            Application.Current.Properties["DoctorName"] = NameTB.Text;
            // Index 0 maps to "yyyy/MM/dd", so this relies on the year-first item being first in
            // the picker.
            Application.Current.Properties["DateFormat"] = DateFormatCB.SelectedIndex == 0 ? "yyyy/MM/dd" : "dd/MM/yyyy";
            Application.Current.Properties["NeedOperations"] = NeedOperationsCheckBox.IsChecked;
            Application.Current.Properties["NeedFullAge"] = NeedFullAgeCheckBox.IsChecked;
 
            
            // A port is written only if its text parses as an int; otherwise the previously stored
            // value stays. The raw text is stored, not the parsed number.
            if (int.TryParse(BroadcastPortTB.Text , out _))
            {
                Application.Current.Properties["BrodcastPort"] = BroadcastPortTB.Text;             
            }
            
            if (int.TryParse(ConnectionPortTB.Text, out _))
            {
                Application.Current.Properties["ConnectionPort"] = ConnectionPortTB.Text;
            }

            // Persists the properties before navigating away.
            await Application.Current.SavePropertiesAsync();
            await Navigation.PopToRootAsync();
        }
    }
}
