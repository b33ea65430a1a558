using System;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The next payment step: the amount chosen on PayNow0, the convenience fee the fee service
    /// returned and their total. The card charge itself belongs to the payment processor.
    /// </summary>
    public partial class PayNow1 : ContentPage
    {
        public string Amount { get; set; }
        public string Fee { get; set; }
        public string Total { get; set; }

        public PayNow1()
        {
            InitializeComponent();
            UpdateInfo();
            BindingContext = this;
        }

        private async void UpdateInfo()
        {
            decimal amount = decimal.Parse(PayNow0.PaymentAmount, NumberStyles.Number);
            decimal fee = decimal.Parse(await SecureStorage.GetAsync("Fee"), NumberStyles.Currency);
            Amount = amount.ToString("0.00");
            Fee = fee.ToString("0.00");
            Total = (amount + fee).ToString("0.00");
        }

        private async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MenuPage(), false);
            foreach (var p in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(p);
            }
        }
    }
}
