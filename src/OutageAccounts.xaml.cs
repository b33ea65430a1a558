/*
 * Shows a list of outage accounts and, when one is tapped, saves its account number to secure
 * storage and then opens the ReportOutage page.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorleNia
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class OutageAccounts : ContentPage
    {


        public OutageAccounts()
        {
            InitializeComponent();

            BindingContext = new OutageViewModel();
        }

        private async void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {

            if (e.SelectedItem == null)
            {
                //nothing has been selected yet.
                return;
            }
            // The save is awaited before navigating, so it has completed by the time ReportOutage
            // is created.
            await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as OutageItem).AccountNumber);

            // Clearing the selection afterwards raises this handler again with null, which the
            // check above ignores, and lets the same row be tapped again.
            await Navigation.PushAsync(new ReportOutage(), false);
            ((ListView)sender).SelectedItem = null;
        }
    }
}
