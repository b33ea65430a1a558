/*
 * Runs the signed-in menu. Each handler builds a fresh page and hands it to Show, which wraps it
 * as the Detail and closes the menu. Signing out swaps the app's MainPage back to the sign-in
 * screen.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorleNia
{
    /// <summary>
    /// The signed-in app: the menu as Master and the chosen page, starting with LogoPage, as
    /// Detail.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : MasterDetailPage
    {
        public MenuPage()
        {
            InitializeComponent();
            Detail = new NavigationPage(new LogoPage());
        }

        private void Show(Page page)
        {
            // A new NavigationPage on each choice drops the back history of the previous Detail.
            Detail = new NavigationPage(page);
            // Closes the sliding menu after a choice.
            IsPresented = false;
        }

        private void OnHome(object sender, EventArgs e)
        {
            Show(new LogoPage());
        }

        private void OnAccounts(object sender, EventArgs e)
        {
            Show(new AccountView());
        }

        private void OnPayBill(object sender, EventArgs e)
        {
            Show(new PayAccounts());
        }

        private void OnReportOutage(object sender, EventArgs e)
        {
            Show(new OutageAccounts());
        }

        private void OnSignOut(object sender, EventArgs e)
        {
            // Replacing MainPage discards this menu and its Detail stack. This handler itself does
            // not touch SecureStorage or LoadingPage1's static lists.
            Application.Current.MainPage = new NavigationPage(new MainPage());
        }
    }
}
