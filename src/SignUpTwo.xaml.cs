/*
 * Checks the email, password and confirmation fields in order, shows an alert for the first
 * problem found, and otherwise stores both values in static properties before pushing SignUpThree
 * without animation. Cancel pushes MainPage and then removes pages from the navigation stack.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorleNia
{
    /// <summary>
    /// The second sign-up step: the new user's email and password, kept for SignUpThree.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUpTwo : ContentPage
    {
        /// <summary>
        /// Static, so the values outlive this page instance and another page can read them.
        /// </summary>
        public static string EmailAddress { get; set; }
        public static string NewPassword { get; set; }

        public SignUpTwo()
        {
            InitializeComponent();
        }

        private async void OnNext(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(Email.Text))
            {
                await DisplayAlert("Alert", "Email address is missing!", "Ok");
            }
            else if (string.IsNullOrEmpty(Password.Text))
            {
                await DisplayAlert("Alert", "Password is missing!", "Ok");
            }
            else if (Password.Text != Confirm.Text)
            {
                await DisplayAlert("Alert", "Passwords do not match!", "Ok");
            }
            else
            {
                // Stored only after every check passed.
                EmailAddress = Email.Text;
                NewPassword = Password.Text;
                await Navigation.PushAsync(new SignUpThree(), false);
            }
        }

        private async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MainPage(), false);
            // ToList takes a snapshot, so RemovePage does not change the collection being looped
            // over.
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(page);
            }
        }
    }
}
