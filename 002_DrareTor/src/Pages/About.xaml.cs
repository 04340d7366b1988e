/*
 * Clears the main page's IsPresented flag when this page is built and sets it again when the page
 * disappears, which presumably hides and reopens its menu. Each event handler clears
 * NeedToShowMenu before handing a URI to the device, so leaving for an external app skips the
 * reopen.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class About : ContentPage
    {
        private bool NeedToShowMenu = true;

        public About()
        {
            InitializeComponent();
            Services.ApplicationSettings.MainPage.IsPresented = false;
        }


        protected override void OnAppearing()
        {
            // Reset on every appearance, so returning from an external app restores the default of
            // showing the menu when this page is later left.
            NeedToShowMenu = true;
        }

        protected override void OnDisappearing()
        {
            if (NeedToShowMenu)
            {
                Services.ApplicationSettings.MainPage.IsPresented = true;
            }

            base.OnDisappearing();
        }

        private void OpenWebsite(object sender, EventArgs e)
        {
            // Cleared first, so the OnDisappearing triggered by opening the URI does not set
            // IsPresented.
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("http://www.medical-guide.example"));
        }

        private void OpenFacebook(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("https://www.facebook.com/ExampleMedicalPage"));
        }

        private void CallPhoneNumber(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("tel:0015550100"));
        }

        private void OpenMap(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            Device.OpenUri(new Uri("https://maps.example/place/example-office"));
        }
    }
}
