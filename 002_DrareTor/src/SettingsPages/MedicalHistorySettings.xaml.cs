/*
 * Shows five medical-history checkboxes, loads each from stored application properties, and on
 * save writes them back, persists them and returns to the root page. While the page is open, the
 * main page's side menu stays closed. Tapping a label toggles its paired checkbox.
 */
using System;
using DrareTor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.SettingsPages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MedicalHistorySettings : ContentPage
	{
		
		public MedicalHistorySettings ()
		{
			this.InitializeComponent ();
			HospitalCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked ("NeedHospital");
			SurgeryCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked ("NeedSurgery");
			FamilyHistoryCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked ("NeedFamilyHistory");
			FracturesCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked ("NeedFractures");
			BloodGroupCheckBox.IsChecked = ApplicationProperties.IsPropertyChecked ("NeedBloodGroup");
            // Closes the side menu while this page shows; OnDisappearing reopens it.
            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnDisappearing()
        {
            ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        public async void SaveMedicalHistorySettings_Click (object sender, EventArgs e)
        {
            // These keys must match the ones read in the constructor, or saved choices won't load
            // back.
            Application.Current.Properties["NeedHospital"] = HospitalCheckBox.IsChecked;
            Application.Current.Properties["NeedSurgery"] = SurgeryCheckBox.IsChecked;
            Application.Current.Properties["NeedFamilyHistory"] = FamilyHistoryCheckBox.IsChecked;
            Application.Current.Properties["NeedFractures"] = FracturesCheckBox.IsChecked;
            Application.Current.Properties["NeedBloodGroup"] = BloodGroupCheckBox.IsChecked;
            // Persisting is awaited before navigating away.
            await Application.Current.SavePropertiesAsync ();
			await Navigation.PopToRootAsync();
		}
        private void SetField(object sender, EventArgs args)
        {
            // Relies on the tapped Label sitting in a StackLayout whose second child, at index 1,
            // is its CheckBox.
            var box = ((sender as Label).Parent as StackLayout).Children[1] as CheckBox;
            box.IsChecked = ! box.IsChecked;
        }
    }
}
