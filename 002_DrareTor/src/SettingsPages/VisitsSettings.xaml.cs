/*
 * Shows one checkbox per visit field and keeps each in step with a boolean entry in
 * Application.Current.Properties. The constructor sets every box from its stored key, and toggles
 * made through a box or its label stay on screen only. The save handler writes every box back
 * under the same key, persists the dictionary and returns to the root page.
 * ApplicationSettings.MainPage.IsPresented is cleared while the page is built and set again when
 * it disappears.
 */
using System;
using DrareTor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VisitsSettings : ContentPage
    {
        public VisitsSettings()
        {
            InitializeComponent();

            // Each key here must match the one written in SaveVisitsSettings_Click, or a saved
            // choice is not shown when the page opens again.
            OSystemsCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedOSystems");
            PresureCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedPresure");
            PulseRateCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedPulseRate");
            TemperatureCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedTemperature");
            RespiratoryRateCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedRespiratoryRate");
            HydrationCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedHydration");
            Spo2CB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedSpo2");
            WeightCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedWeight");
            HeightCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedHeight");
            BMICB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedBodyMassIndex");
            FreeVisitCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedVisitFree");
            VisitReviewCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedVisitReview");
            ReferredFromCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedReferredFrom");
            VisitCostCB.IsChecked = ApplicationProperties.IsPropertyChecked("NeedVisitCost");

            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnDisappearing()
        {
            // This runs however the page is left, by saving or by back navigation, so IsPresented
            // is restored even when nothing was saved.
            ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        void SetField(object sender, EventArgs args)
        {
            // Lets a tap on a label toggle its box. The sender must be a Label whose parent is a
            // StackLayout with the CheckBox as its second child, otherwise an exception is thrown
            // before the toggle.
            var b = ((sender as Label).Parent as StackLayout).Children[1] as CheckBox;
            b.IsChecked = !b.IsChecked;
        }

        public async void SaveVisitsSettings_Click(object sender, EventArgs e)
        {
            Application.Current.Properties["NeedOSystems"] = OSystemsCB.IsChecked;
            Application.Current.Properties["NeedPresure"] = PresureCB.IsChecked;
            Application.Current.Properties["NeedPulseRate"] = PulseRateCB.IsChecked;
            Application.Current.Properties["NeedTemperature"] = TemperatureCB.IsChecked;
            Application.Current.Properties["NeedRespiratoryRate"] = RespiratoryRateCB.IsChecked;
            Application.Current.Properties["NeedHydration"] = HydrationCB.IsChecked;
            Application.Current.Properties["NeedSpo2"] = Spo2CB.IsChecked;
            Application.Current.Properties["NeedWeight"] = WeightCB.IsChecked;
            Application.Current.Properties["NeedHeight"] = HeightCB.IsChecked;
            Application.Current.Properties["NeedBodyMassIndex"] = BMICB.IsChecked;
            Application.Current.Properties["NeedVisitFree"] = FreeVisitCB.IsChecked;
            Application.Current.Properties["NeedVisitReview"] = VisitReviewCB.IsChecked;
            Application.Current.Properties["NeedReferredFrom"] = ReferredFromCB.IsChecked;
            Application.Current.Properties["NeedVisitCost"] = VisitCostCB.IsChecked;

            // Until this completes the new values live only in the in-memory dictionary; the page
            // is popped only after it returns.
            await Application.Current.SavePropertiesAsync();

            await Navigation.PopToRootAsync();
        }
    }
}
