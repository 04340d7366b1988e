/*
 * Backs a modal page whose XAML-wired handlers either close it or pass URIs to the device, which
 * opens a web page, the phone dialer or a map search.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HowToGetKey : ContentPage
	{

		public HowToGetKey()
		{
			InitializeComponent();
		}

        private async void GoToActivationPage(object sender, EventArgs e)
        {
            // Closes this page, which must have been pushed modally.
            await Navigation.PopModalAsync();
        }

		void OpenFacebook(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("https://www.facebook.com/example.page"));
        }

        void CallPhoneNumber(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("tel:00000000000000"));
        }

		void OpenMap(object sender, EventArgs e)
		{
			Device.OpenUri(new Uri("https://www.google.com/maps/search/?api=1&query=Example+Street+1"));

		}
	}
}
