/*
 * Shows an info page that clears the shared ApplicationSettings.MainPage IsPresented flag when
 * built and sets it again when the page disappears.
 */
using DrareTor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace DrareTor.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommonInfoPage : ContentPage
    {
        public CommonInfoPage()
        {
            InitializeComponent();

            // This runs once per new instance, not on each appearance.
            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnDisappearing()
        {
            // Set to true on every disappearance, whatever its earlier value.
            ApplicationSettings.MainPage.IsPresented = true;

            base.OnDisappearing();
        }

        public class CommonInfoNames
        {
            public long Id { get; set;}
            public string Name { get; set; }
        }
    }
}
