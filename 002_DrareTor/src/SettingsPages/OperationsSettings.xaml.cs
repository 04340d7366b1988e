/*
 * Lets the user choose which of ten operation fields are required, each stored as a boolean under
 * a "Need..." key in the application's persisted properties. The constructor loads each checkbox
 * from those keys, and tapping a label toggles its checkbox. Saving writes all ten back, persists
 * them and returns to the root page. The main page's menu pane is closed while this page shows and
 * reopened when it disappears.
 */
using DrareTor.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OperationsSettings : ContentPage
	{
		public OperationsSettings ()
		{
			InitializeComponent ();

            // Each key here must match the key written in SaveSettings_Click, or that setting will
            // not carry over between visits.
            AssistantNameCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedAssistantName");
            AnesthetistNameCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedAnesthetistName");
            SurgeryTypeCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedSurgeryType");
            SurgerySiteCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedSurgerySite");
            SurgeryLocationCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedSurgeryLocation");
            AnesthesiaTypeCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedAnesthesiaType");
            OperationPlaceCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedOperationPlace");
            HPExamCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedHPExam");
            OperationFollowUpCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedOperationFollowUp");
            OperationCostCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedOperationCost");

            // Closes the menu pane while this page is shown; OnDisappearing opens it again.
            ApplicationSettings.MainPage.IsPresented = false;
        }


        protected override void OnDisappearing()
        {
            ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        void SetField(object sender, EventArgs args)
        {
             // Assumes the tapped label sits in a StackLayout whose second child, at index 1, is
             // the checkbox it labels.
             var c = ((sender as Label).Parent as StackLayout).Children[1] as CheckBox;
            c.IsChecked = !c.IsChecked;
        }
        public async void SaveSettings_Click(object sender, EventArgs e)
        {
                // These assignments only change the in-memory dictionary; nothing reaches storage
                // until SavePropertiesAsync runs.
                Application.Current.Properties["NeedAssistantName"] = AssistantNameCB.IsChecked;
                Application.Current.Properties["NeedAnesthetistName"] = AnesthetistNameCB.IsChecked;
                Application.Current.Properties["NeedSurgeryType"] = SurgeryTypeCB.IsChecked;
                Application.Current.Properties["NeedSurgerySite"] = SurgerySiteCB.IsChecked;
                Application.Current.Properties["NeedSurgeryLocation"] = SurgeryLocationCB.IsChecked;
                Application.Current.Properties["NeedAnesthesiaType"] = AnesthesiaTypeCB.IsChecked;
                Application.Current.Properties["NeedOperationPlace"] = OperationPlaceCB.IsChecked;
                Application.Current.Properties["NeedHPExam"] = HPExamCB.IsChecked;
                Application.Current.Properties["NeedOperationFollowUp"] = OperationFollowUpCB.IsChecked;
                Application.Current.Properties["NeedOperationCost"] = OperationCostCB.IsChecked;
               await Application.Current.SavePropertiesAsync();
               // Runs only after the save completes, and leaving the page triggers OnDisappearing,
               // which reopens the menu.
               await Navigation.PopToRootAsync();
        }
    }
}
