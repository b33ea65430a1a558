/*
 * The sign-in screen. It shows the utility name through a binding to itself. Once both fields are
 * filled, it stores the email, password and a live flag in SecureStorage and pushes LoadingPage1,
 * which reads them back. A second button pushes the first sign-up page.
 */
using System;
using NorleNia.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorleNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        public string UserName { get; set; }

        public MainPage()
        {
            InitializeComponent();
            UserName = VarCode.UtilityName;
            // Binding to the page itself exposes UserName to the XAML. UserName is set first so
            // the first binding reads the name.
            BindingContext = this;
        }

        private async void OnSignIn(object sender, EventArgs e)
        {
            // The email is checked before the password, so with both empty only the email alert
            // shows.
            if (string.IsNullOrEmpty(Email.Text))
            {
                await DisplayAlert("Alert", "Email address is missing!", "Ok");
            }
            else if (string.IsNullOrEmpty(Password.Text))
            {
                await DisplayAlert("Alert", "Password is missing!", "Ok");
            }
            else
            {
                // LoadingPage1 and the pages after it read the sign-in from SecureStorage.
                await SecureStorage.SetAsync("UserName", Email.Text);
                await SecureStorage.SetAsync("PassWord", Password.Text);
                // This screen always stores "live"; LoadingPage1 sends it as ATSkey13.
                await SecureStorage.SetAsync("TestorLive", "live");
                await Navigation.PushAsync(new LoadingPage1(), false);
            }
        }

        private async void OnSignUp(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SignUpOne(), false);
        }
    }
}
