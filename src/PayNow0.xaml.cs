/*
 * Runs the first step of a payment. On load it reads the account state from NewDashBoard static
 * values and SecureStorage to build a balance message, or leaves the page when a non-prepaid
 * disconnected account may not pay in the app. When Next is tapped, the typed amount is checked,
 * kept in the static PaymentAmount, and posted with a platform code and the "cc" tag to the
 * VarCode.SEDCFee service. A usable ConvenienceFee is saved in SecureStorage under "Fee" and
 * PayNow1 is pushed; a failed request, status "500", unreadable JSON or a missing fee shows an
 * alert and swaps this page for MenuPage. The SEDCID fields carry values from SEDCCallSelection to
 * SEDCConnection, so they must be set before the request is built.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using System.Linq;
using System.Globalization;
using NorleNia.Helpers;

namespace NorleNia
{
    public partial class PayNow0 : ContentPage
    {
        public string appid { get; set; }

        public bool result { get; set; }

        public string UserName { get; set; }
        public string paymentText { get; set; }

        /// <summary>
        /// Set only when the account owes money, the past due amount is above zero and draftFlag is
        /// "N"; PastDue is made visible in the same step.
        /// </summary>
        public string pastDueText { get; set; }
        public string urlPart;
        public decimal totalAmount;

        /// <summary>
        /// Written by SEDCCallSelection and read by SEDCConnection to build the request body.
        /// </summary>
        private string SEDCID1;
        private string SEDCID2;
        private string SEDCID3;

        /// <summary>
        /// Static, so it outlives this page instance; it holds the amount as the user typed it, not
        /// the parsed decimal.
        /// </summary>
        public static string PaymentAmount { get; set; }

        public string One { get; set; }

        /// <summary>
        /// Number style accepts signs, a decimal point and group separators but no currency symbol,
        /// so "$50" fails TryParse in OnNext.
        /// </summary>
        public NumberStyles style = NumberStyles.Number;

        /// <summary>
        /// StartPayment and UpdateInfo are async void and not awaited, so BindingContext is set
        /// before their SecureStorage reads finish; only One is assigned before the constructor
        /// returns.
        /// </summary>
        public PayNow0()
        {
            InitializeComponent();
            StartPayment();
            UpdateInfo();
            BindingContext = this;
        }

        async void OnMenu(object sender, EventArgs e)
        {
            // Both casts assume the app's main page is a NavigationPage whose current page is a
            // MasterDetailPage; IsPresented = true opens its menu.
            var parentNavigationPage = Application.Current.MainPage as NavigationPage;
            var currentPage = parentNavigationPage.CurrentPage as MasterDetailPage;

            currentPage.IsPresented = true;           
        }

        async void OnNext(object sender, EventArgs e)
        {
            // Currency style allows a currency symbol and group separators in the dashboard
            // strings; both values are parsed before any check on the typed amount.
            var minimumPayment = decimal.Parse(NewDashBoard.minPrepayPaymentAmountDEC, NumberStyles.Currency);
            var prepaidBalance = decimal.Parse(NewDashBoard.prepaidBalanceDEC, NumberStyles.Currency);

            // The limits are checked in this order: empty, not a number or below 1, above VarCode.MaxPayment, then
            // the prepaid minimum. The first failure shows an alert and stops without calling the
            // fee service.
            if (String.IsNullOrEmpty(Total.Text))
            {
                await DisplayAlert("Error", "Payment amount must be greater than $1 and less than $3000.", "Ok");
                return;
            }

            else if(!decimal.TryParse(Total.Text, style, CultureInfo.CurrentCulture, out decimal typed) || typed < 1)
            {
                await DisplayAlert("Error", "Payment amount must be greater than $1 and less than $3000.", "Ok");
                return;
            }

            else if (typed > VarCode.MaxPayment)
            {
                await DisplayAlert("Error", "Payment amount must be greater than $1 and less than $3000.", "Ok");
                return;
            }

            else if (NewDashBoard.isPrepaidYN == "Y")
            {
                // Prepaid accounts must also meet the dashboard minimum: with a minimum of 25,
                // typing 20 shows the minimum alert while 30 is accepted.
                if (decimal.Parse(Total.Text, NumberStyles.Currency) < minimumPayment)
                {
                    await DisplayAlert("Error", "Payment amount must be greater than the required mimimum payment of:  $" + minimumPayment.ToString() + ".", "Ok");
                    return;
                }
                else
                {
                    PaymentAmount = Total.Text;
                }
            }
            else
            {
                PaymentAmount = Total.Text;
            }

            // The spinner stays up while the fee request runs; CallSEDC hides it in each of its
            // branches.
            popupActivityView.IsVisible = true;
            activityIndicator.IsVisible = true;
            // Called without awaiting, so OnNext returns while the fee request is still in flight.
            SEDCCallSelection();
        }

        async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MenuPage(), false);
            // ToList copies the stack first, so removing pages does not change the collection
            // being looped over.
            foreach (var p in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(p);
            }
        }

        private async void UpdateInfo()
        {
            One = "Press \"Next\" to proceed with your payment.";
            // UserName arrives only after the SecureStorage read completes, after the constructor
            // has already returned.
            UserName = await SecureStorage.GetAsync("UserName");
        }

        /// <summary>
        /// The sign of TotalAmount means different things per account type: for prepaid accounts a
        /// negative total is money owed and a positive one is credit, while for other accounts it
        /// is the reverse.
        /// </summary>
        private async void StartPayment()
        {
            string UtilityPhone = await SecureStorage.GetAsync("UtilityPhone");

            if (NewDashBoard.isPrepaidYN == "Y")
            {
                string Number = await SecureStorage.GetAsync("Identifier0");
                totalAmount = decimal.Parse(NewDashBoard.TotalAmount, style);

                if (NewDashBoard.disconnectFlag == "Y" && NewDashBoard.isPrepaidYN != "Y")
                {
                    paymentText = "Your account is in a disconnected state, please contact our office at " + UtilityPhone.ToString() + " to get your current balance and to proceed with your payment.";
                }
                else
                {
                    // The three checks are mutually exclusive, so one message is chosen; a prepaid
                    // total of -12.50 gives the "owe" message with the minus sign kept in the
                    // text.
                    if (totalAmount < 0)
                    {
                        paymentText = "You currently owe $" + totalAmount.ToString() + " on account " + Number + ".";
                    }

                    if (totalAmount == 0)
                    {
                        paymentText = "You currently have a zero balance on account " + Number + ".";
                    }

                    if (totalAmount > 0)
                    {
                        paymentText = "You currently have a credit of $" + totalAmount.ToString() + " on account " + Number + ".";
                    }
                }
            }
            else
            {
                // When AllowIVRCutoffPayment is "N", a disconnected or cutoff-listed account is
                // told to call the office and the page is popped instead of showing a balance.
                if (NewDashBoard.AllowIVRCutoffPayment == "N" && NewDashBoard.disconnectFlag == "Y")
                {
                    await DisplayAlert("Error", "Your account is disconnected and you are unable to make a payment through the app at this time, please contact our office at " + UtilityPhone.ToString() + " in order to make a payment on your account.", "Ok");
                    await Navigation.PopAsync();
                }
                else if (NewDashBoard.AllowIVRCutoffPayment == "N" && NewDashBoard.cutoffListYN == "Y")
                {
                    await DisplayAlert("Error", "Your account is on the disconnect list and you are unable to make a payment through the app at this time, please contact our office at " + UtilityPhone.ToString() + " in order to make a payment on your account.", "Ok");
                    await Navigation.PopAsync();
                }
                else
                {


                    string Number = await SecureStorage.GetAsync("Identifier0");
                    totalAmount = decimal.Parse(NewDashBoard.TotalAmount, style);

                    // A disconnected account that is still allowed to pay gets the call-the-office
                    // message rather than an amount.
                    if (NewDashBoard.disconnectFlag == "Y")
                    {
                        paymentText = "Your account is in a disconnected state, please contact our office at " + UtilityPhone.ToString() + " to get your current balance and to proceed with your payment.";
                    }
                    else
                    {
                        // For these accounts a total of -12.50 is shown as a credit and 80.00 as
                        // an amount owed.
                        if (totalAmount < 0)
                        {
                            paymentText = "You currently have a credit of $" + totalAmount.ToString() + " on account " + Number + ".";
                        }

                        if (totalAmount == 0)
                        {
                            paymentText = "You currently have a zero balance on account " + Number + ".";
                        }

                        if (totalAmount > 0)
                        {
                            paymentText = "You currently owe $" + totalAmount.ToString() + " on account " + Number + ".";

                            // PastDueAmount is parsed only when the account owes something.
                            decimal pastDue = decimal.Parse(NewDashBoard.PastDueAmount, style);
                            if (pastDue > 0 && NewDashBoard.draftFlag == "N")
                            {
                                pastDueText = "You have a past due amount of $" + pastDue.ToString() + " that must be paid by 5pm on your cutoff date to avoid disconnection.";
                                PastDue.IsVisible = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whatever the day and hour, it sets "DialogEnabled" to "1" in SecureStorage and asks
        /// Launcher to open VarCode.ContactNumber, ignoring whether that succeeds.
        /// </summary>
        async void OnCall(object sender, EventArgs e)
        {
            DayOfWeek today = DateTime.Today.DayOfWeek;

            if (today == DayOfWeek.Monday || today == DayOfWeek.Tuesday || today == DayOfWeek.Wednesday || today == DayOfWeek.Thursday || today == DayOfWeek.Friday)
            {

                TimeSpan start = new TimeSpan(8, 0, 0); //8 o'clock
                TimeSpan end = new TimeSpan(17, 0, 0); //5 o'clock
                TimeSpan now = DateTime.Now.TimeOfDay;

                if ((now > start) && (now < end))
                {
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Launcher.TryOpenAsync(VarCode.ContactNumber);
                    return;
                }
                else
                {
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Launcher.TryOpenAsync(VarCode.ContactNumber);
                    return;
                }
            }
            else
            {
                await SecureStorage.SetAsync("DialogEnabled", "1");
                await Launcher.TryOpenAsync(VarCode.ContactNumber);
                return;
            }

        }

        async void OnContact(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EmailPage(), false);
        }

        async void OnHome(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MenuPage(), false);
            foreach (var p in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(p);
            }
        }

        private async void SEDCCallSelection()
        {
            string HubID1 = "";
            // The platform code sent as ATSkey1 is "12" on Android and "10" on any other platform.
            if (DeviceInfo.Platform.ToString() != "Android")
            {
                HubID1 = "10";
            }
            else
            {
                HubID1 = "12";
            }

            SEDCID1 = HubID1;
            SEDCID2 = PaymentAmount;
            SEDCID3 = "cc";

            // The returned body is discarded; CallSEDC has already acted on it inside
            // SEDCConnection.
            _ = await SEDCConnection();
        }

        private async Task<string> SEDCConnection()
        {
            // Built by string concatenation; on Android with PaymentAmount "50.00" it yields
            // {"ATSkey1":"12","ATSkey2":"50.00","ATSkey3":"cc"}.
            var SEDCInfo = "{\"ATSkey1\":\"" + SEDCID1 + "\"" + "," + "\"ATSkey2\":\"" + SEDCID2 + "\"" + "," + "\"ATSkey3\":\"" + SEDCID3 + "\"" + "}";

            var SEDCUrl = VarCode.SEDCFee;
            string content = null;

            using (var client = new HttpClient())
            {
                try
                {
                    var response = await client.PostAsync(SEDCUrl,
                        new StringContent(SEDCInfo, Encoding.UTF8,
                        "application/json"));

                    // A non-success HTTP status throws here and lands in the catch block, so
                    // CallSEDC is only reached with a 2xx body.
                    response.EnsureSuccessStatusCode();

                    content = await response.Content.ReadAsStringAsync();

                    // CallSEDC is async void and not awaited, so its alerts and navigation can
                    // still be running when this method returns.
                    CallSEDC(content);

                    client.Dispose();

                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "There was an issue connecting to the payment processor.  Please try your payment again in a few minutes.", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    Navigation.RemovePage(this);
                    client.Dispose();
                    content = null;
                }
            }
            // Set false on both the success and the failure path.
            IsBusy = false;
            return content;


        }

        private async void CallSEDC(string content)
        {
            try
            {
                var json = JObject.Parse(content);
                // The status code is read as a string and compared with "500"; any other value,
                // including a missing token, falls through to the fee check.
                var SEDCResponseType = (string)json.SelectToken("statuscode");

                if (SEDCResponseType == "500")
                {
                    popupActivityView.IsVisible = false;
                    activityIndicator.IsVisible = false;

                    await DisplayAlert("Error", "There was an issue connecting to the payment processor.  Please try your payment again in a few minutes.", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    Navigation.RemovePage(this);
                    content = null;
                }
                else
                {
                    // SelectToken returns null when "ConvenienceFee" is absent, and the string
                    // cast then gives null, which is caught by the empty check below.
                    var convenienceFee = (string)json.SelectToken("ConvenienceFee");

                    if (String.IsNullOrEmpty(convenienceFee))
                    {
                        popupActivityView.IsVisible = false;
                        activityIndicator.IsVisible = false;

                        await DisplayAlert("Error", "There was an issue connecting to the payment processor.  Please try your payment again in a few minutes.", "Ok");
                        await Navigation.PushAsync(new MenuPage(), false);
                        Navigation.RemovePage(this);
                        content = null;
                    }
                    else
                    {
                        // The fee is stored before PayNow1 is pushed, so it is in SecureStorage by
                        // the time that page is created.
                        await SecureStorage.SetAsync("Fee", convenienceFee);

                        popupActivityView.IsVisible = false;
                        activityIndicator.IsVisible = false;

                        await Navigation.PushAsync(new PayNow1(), false);
                        content = null;
                    }
                }
            }

            catch (JsonReaderException)
            {
                popupActivityView.IsVisible = false;
                activityIndicator.IsVisible = false;

                await DisplayAlert("Error", "There was an issue connecting to the payment processor.  Please try your payment again in a few minutes.", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                Navigation.RemovePage(this);
            }
        }

        /// <summary>
        /// Declares one member that takes a URI string and returns a Task&lt;bool&gt;.
        /// </summary>
        public interface IAppHandler
        {
            Task<bool> LaunchApp(string uri);
        }

    }
}
