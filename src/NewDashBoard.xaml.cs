/*
 * Runs the account dashboard page. It loads the stored account, sends requests to a back end and
 * shows the results. Every server request follows one path. A handler writes an action name under
 * "SoapAction" in SecureStorage and calls ATSCallSelection, which fills the thirteen ATSID slots
 * for that action. ATSConnection then posts those slots as JSON to VarCode.AppUrl and passes the
 * XML reply to the Call… parser that matches the same stored action. The parsers write into static
 * fields and lists, so values persist across page instances. They then chain on: account details
 * can lead to monthly usage, which leads to UpdateObjectValues, and outage reports lead to
 * OutageReturn. Most failure paths hide the loading overlay, show an alert and push MenuPage. A
 * second path (MailCallSelection, MailConnection, CallContactEmail) posts sixteen Mail slots to
 * VarCode.Mailurl and reuses OutageReturn for its result.
 */
using System;
using NorleNia.Helpers;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.IO;
using System.Xml;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Globalization;

namespace NorleNia
{
	public partial class NewDashBoard : ContentPage
	{

        public string DialogEnabled { get; set; }

        /// <summary>
        /// Holds every BILLVIEWURL value from the latest getBillingHistory reply, in document
        /// order. ATSCallSelection clears it before that request, and UserCheckReturn opens only
        /// its first entry. Being static, it is shared by all instances of the page.
        /// </summary>
        public static List<string> Bill = new List<string>();
        /// <summary>
        /// Holds the month labels, kept parallel to Reading: every append adds one entry to each
        /// list, so index i in both describes the same month. Filler entries are labelled "XXX"
        /// until the lists reach twelve entries.
        /// </summary>
        public static List<string> Month = new List<string>();
        /// <summary>
        /// Holds the usage values plotted against Month. Real KWH readings come from
        /// CallgetMonthlyUsageByAccount, filler readings are 1 or a random value from 100 to 999,
        /// and MaxReading is taken from this list.
        /// </summary>
        public static List<float> Reading = new List<float>();

        public static string statuscode = "";


        public static Thickness Margin { get; set; }

        /// <summary>
        /// Declares a one-method contract that takes a URI string and reports through a bool
        /// whether launching succeeded.
        /// </summary>
        public interface IAppHandler
        {
            Task<bool> LaunchApp(string uri);
        }

        public string appid { get; set; } 
        public bool result { get; set; }
        /// <summary>
        /// Shared scratch value for the parsers. It holds the sessionGuid in CallvalidateOALogin,
        /// the usageURL in CallgetOpenUsageURL and the full bill address in UserCheckReturn. The
        /// first two reset it to null before parsing, so their empty checks only pass on a value
        /// from the current reply.
        /// </summary>
        public string urlPart;
        /// <summary>
        /// Zero-based index of the chosen entry in VarCode.OutageLabel. ATSCallSelection sends it
        /// plus one, so the first label goes out as "1".
        /// </summary>
        public int OutageProblem { get; set; }
        /// <summary>
        /// Text picked in the outage action sheet. It is sent as the outage type, is compared with
        /// "Cancel" in OnEnter, and is checked for empty in OnSubmit.
        /// </summary>
        public string OutageString { get; set; }
        /// <summary>
        /// Balance through minPrepayPaymentAmountDEC are filled by CallaccountDetails from one
        /// reply. They are static, so another page can read them and an element missing from a
        /// reply leaves the earlier account's value in place. Several are normalized to a single
        /// space when empty.
        /// </summary>
        public static string Balance;
        public static string DueDate;
        public static string PaymentDate;
        public static string LastPayment;
        public static string CODate;
        public static string PrepaidBalance;
        public static string PastDueAmount;
        public static string TotalAmount;
        public static string IsPrepaid;
        public string Account { get; set; } 
        public static string disconnectFlag;
        /// <summary>
        /// Always set together with disconnectFlag to the same text, so both names read the same
        /// value. Only disconnectFlag gets the blank fallback when empty.
        /// </summary>
        public static string disconnectFlagYN;
        public static string sessionGuid;
        public static string delinquentFlag;
        public static string draftFlag;
        public StringBuilder sb;
        public static string timeExtensionEligibleYN;
        public static string AllowIVRCutoffPayment;
        public static string cutoffListYN;
        public static string reconnectTotalFeeDEC;
        public static string reconnectFeeDEC;
        public static string isPrepaidYN;
        public static string prepaidBalanceDEC;
        public static string cutOffAmountDEC;
        public static string LastFourOfssn;
        public static string echecksYN;
        public static string minPrepayPaymentAmountDEC;
        /// <summary>
        /// Mode flag that OnSelection compares with "Account", "Outage", "Service" and "Pay" to
        /// decide what a list tap does. UpdateObjectValues only shows the past-due alert when it is
        /// "Null" or empty, and it resets the flag to "Null" afterwards.
        /// </summary>
        public static string WasSelected;
        public string WebURL { get; set; }
        /// <summary>
        /// pastDueValue holds the last parsed past-due amount and balanceValue the last parsed balance. Both are static
        /// and live across loads.
        /// </summary>
        public static decimal pastDueValue;
        public static decimal balanceValue;
        /// <summary>
        /// Largest value in Reading after padding. Reading always has entries by the time Max runs,
        /// because every path pads the list up to twelve items first.
        /// </summary>
        public static float MaxReading;
        /// <summary>
        /// monthName and usageReading carry values between sibling elements in
        /// CallgetMonthlyUsageByAccount. readingDate sets the month, usage sets the value, and a
        /// following readingClass of "KWH" appends the pair. The reply therefore has to list those
        /// three elements in that order for each record.
        /// </summary>
        public string monthName;
        public float usageReading;
        /// <summary>
        /// Set by CallreportOutage from the reply's callId element, or by CallContactEmail from the
        /// mail reply. OutageReturn treats any non-null value, even an empty string, as a
        /// successful report.
        /// </summary>
        public string callId { get; set; }
        /// <summary>
        /// ATSID1 to ATSID13 are request slots serialized by ATSConnection as ATSkey1 to ATSkey13.
        /// In every action, slot 12 carries the action name, slot 13 the stored "TestorLive" value,
        /// and unused slots the text "None".
        /// </summary>
        private string ATSID1;
        private string ATSID2;
        private string ATSID3;
        private string ATSID4;
        private string ATSID5;
        private string ATSID6;
        private string ATSID7;
        private string ATSID8;
        private string ATSID9;
        private string ATSID10;
        private string ATSID11;
        private string ATSID12;
        private string ATSID13;
        /// <summary>
        /// MailID1 to MailID16 become Mailkey1 to Mailkey16 in MailConnection. MailCallSelection
        /// fills them mostly as label and value pairs, with the action name in slot 16.
        /// </summary>
        private string MailID1;
        private string MailID2;
        private string MailID3;
        private string MailID4;
        private string MailID5;
        private string MailID6;
        private string MailID7;
        private string MailID8;
        private string MailID9;
        private string MailID10;
        private string MailID11;
        private string MailID12;
        private string MailID13;
        private string MailID14;
        private string MailID15;
        private string MailID16;
        public string temp1 = " ";
        public string temp2 = " ";


        /// <summary>
        /// WasSelected is reset to "Null" before loading so that the first details load can raise
        /// the past-due alert. UpdateInfo is async void, so the constructor returns before any
        /// storage read or request has finished.
        /// </summary>
        public NewDashBoard ()
		{
            InitializeComponent();
            WasSelected = "Null";
                UpdateInfo();
            }




        /// <summary>
        /// Shows the outage-report button and text only when the stored account appears in
        /// LoadingPage1.OutageList. It then covers the page with the loading overlay and starts an
        /// account-details request.
        /// </summary>
        private async void UpdateInfo()
        {
            String AccountNumber = await SecureStorage.GetAsync("Identifier0");

            // Marshals the visibility changes and the request start onto the UI thread, because
            // this code runs after an await on a storage read.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (LoadingPage1.OutageList.Contains(AccountNumber))
                {
                    ReportBTN.IsVisible = true;
                    ReportTXT.IsVisible = true;
                }
                else
                {
                    ReportBTN.IsVisible = false;
                    ReportTXT.IsVisible = false;
                }

                popupAccountsView.IsVisible = true;
                activityIndicator.IsVisible = true;
                AccountA.IsVisible = false;
                // The write is awaited before ATSCallSelection runs, because ATSCallSelection
                // reads the action back from SecureStorage. Calling it earlier could send whatever
                // action was stored before. Every handler that starts a request follows this same
                // order.
                await SecureStorage.SetAsync("SoapAction", "accountDetails");
                ATSCallSelection();
            });
        }

        private async void PopupButton_Closed(object sender, EventArgs e)
        {
            popupAccountsView.IsVisible = true;
        }

        /// <summary>
        /// Handles taps in the account list. The early return on a null item is needed because each
        /// branch clears SelectedItem itself, and clearing it raises this event again with no item.
        /// </summary>
        private async void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {

            if (e.SelectedItem == null)
            {
                return;
            }
            // Switches the dashboard to the tapped account by storing it as Identifier0 and
            // reloading details in place. The overlay stays up until the reply's handlers hide it.
            if (NewDashBoard.WasSelected == "Account")
            {
                await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as AccountItemB).AccountNumber);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    activityIndicator.IsVisible = true;
                    AccountA.IsVisible = false;
                    await SecureStorage.SetAsync("SoapAction", "accountDetails");
                    ATSCallSelection();
                });
                ((ListView)sender).SelectedItem = null;
                return;
            }




            // Stores the tapped account and then opens the outage page. UpdateInfo is not awaited,
            // so the details request for the new account starts and keeps running while
            // ReportOutage is pushed. The "Service" and "Pay" branches below do the same with
            // SOPage and PayNow0.
            if (WasSelected == "Outage")
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as AccountItemB).AccountNumber);
                UpdateInfo();
                await Navigation.PushAsync(new ReportOutage(), false);
                ((ListView)sender).SelectedItem = null;
                return;
            }

            if (WasSelected == "Service")
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as AccountItemB).AccountNumber);
                UpdateInfo();
                await Navigation.PushAsync(new SOPage(), false);
                ((ListView)sender).SelectedItem = null;
                return;
            }


            if (WasSelected == "Pay")
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as AccountItemB).AccountNumber);
                UpdateInfo();
                await Navigation.PushAsync(new PayNow0(), false);
                ((ListView)sender).SelectedItem = null;
                return;
            }
        }

        /// <summary>
        /// Asks for billing history. CallgetBillingHistory collects the bill links, and
        /// UserCheckReturn opens the first one or reports that none were found.
        /// </summary>
        private async void ViewBillLink(object sender, EventArgs e)
        {
            popupAccountsView.IsVisible = true;
            activityIndicator.IsVisible = true;
            await SecureStorage.SetAsync("SoapAction", "getBillingHistory");
            ATSCallSelection();
        }
        /// <summary>
        /// Each of the three branches stores the dialog flag and opens VarCode.ContactNumber. The
        /// weekday check and the 08:00 to 17:00 window therefore lead to the same call on every
        /// path.
        /// </summary>
        private async void OnCall(object sender, EventArgs e)
        {
            DayOfWeek today = DateTime.Today.DayOfWeek;
            if (today == DayOfWeek.Monday || today == DayOfWeek.Tuesday || today == DayOfWeek.Wednesday || today == DayOfWeek.Thursday || today == DayOfWeek.Friday)
            {

                TimeSpan startTime = new TimeSpan(08, 00, 00);
                TimeSpan endTime = new TimeSpan(17, 00, 00);
                TimeSpan now = DateTime.Now.TimeOfDay;
                if (now > startTime && now < endTime)
                {
                    // "DialogEnabled" is written as "1" just before handing off to an external app
                    // or browser. Every Launcher and Browser call in this page is preceded by the
                    // same write.
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Launcher.TryOpenAsync(VarCode.ContactNumber);

                }
                else
                {
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Launcher.TryOpenAsync(VarCode.ContactNumber);
                }


            }
            else
            {
                await SecureStorage.SetAsync("DialogEnabled", "1");
                await Launcher.TryOpenAsync(VarCode.ContactNumber);
            }



        }

        private async void OnContact(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EmailPage(), false);
        }

        private async void OnMessage(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Messaging(), false);
        }

        private async void OnAccount(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AccountView(), false);
        }


        /// <summary>
        /// Refuses outage reports when LoadingPage1.OutageList is null or empty. Otherwise it
        /// offers VarCode.OutageLabel as an action sheet and submits the choice.
        /// </summary>
        private async void OnEnter(object sender, EventArgs e)
        {
            if (LoadingPage1.OutageList == null || !LoadingPage1.OutageList.Any())
            {
                await DisplayAlert("Error", "This Account Is Not Eligible For Reporting Outages.  Please Contact Our Main Office!", "Ok");
            }
            else

            {
                OutageString = await DisplayActionSheet(null, "Cancel", null, VarCode.OutageLabel.ToArray());

                // Maps the picked text back to its index. With labels A, B and C and a pick of B,
                // OutageProblem becomes 1 and reportOutage later sends "2". When duplicate labels
                // exist the last match wins. "Cancel" or a null result matches nothing, so
                // OutageProblem keeps its earlier value.
                for (int i = 0; i <= VarCode.OutageLabel.Count - 1; i++)
                {
                    if (VarCode.OutageLabel[i] == OutageString)
                    {
                        OutageProblem = i;
                    }
                }

                // A null result from the sheet does not equal "Cancel", so it still reaches
                // OnSubmit, whose empty check stops it with the pick-a-problem alert.
                if (OutageString == "Cancel")
                {
                    return;
                }
                OnSubmit();
            }
        }

        /// <summary>
        /// Asks the user to confirm the breaker statement. "Yes" sends reportOutage with the chosen
        /// label and index. "No" restores the normal view and sends nothing.
        /// </summary>
        private async void OnSubmit()
        {
            if (string.IsNullOrEmpty(OutageString))
            {
                await DisplayAlert("Error", "** Please make sure that you have picked an outage problem to continue **", "Ok");
            }
            else
            {
                if (await DisplayAlert("Breaker Check", "By submitting this outage you are stating you have checked your breakers prior to reporting an outage.  You understand that if the outage is caused by an issue on your side, fees could apply.  Submit Outage?", "Yes", "No"))
                {
                    popupAccountsView.IsVisible = true;
                    activityIndicator.IsVisible = true;
                    AccountA.IsVisible = false;
                    await SecureStorage.SetAsync("SoapAction", "reportOutage");
                    ATSCallSelection();
                }
                else
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    return;
                }

            }
        }

        /// <summary>
        /// Opens VarCode.OutageUrl in the system browser after storing the dialog flag.
        /// </summary>
        private async void OnView(object sender, EventArgs e)
        {
            string Url = VarCode.OutageUrl ?? "";
            Uri uri = new Uri(Url);
            await SecureStorage.SetAsync("DialogEnabled", "1");
            await Browser.OpenAsync(uri, new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Show,
                PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                PreferredControlColor = Xamarin.Forms.Color.Black
            });
        }

        private async void OnPay(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new PayNow0(), false);
        }

        private async void OnAlerts(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NotificationPage(), false);
        }

        /// <summary>
        /// Opens the side menu. This relies on the app's MainPage being a NavigationPage whose
        /// current page is a MasterDetailPage.
        /// </summary>
        private async void OnMenu(object sender, EventArgs e)
        {
            var masterDetailPage = (((NavigationPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage) as MasterDetailPage;
            masterDetailPage.IsPresented = true;
        }



        /// <summary>
        /// Pushes MenuPage first and then removes the pages listed in the stack. ToList takes a
        /// copy, so removing pages during the loop does not change the collection being enumerated.
        /// </summary>
        private async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MenuPage(), false);
            foreach (Page page in Navigation.NavigationStack.ToList())//remove the previous navigation pages from stack
            {
                Navigation.RemovePage(page);
            }
        }

        /// <summary>
        /// Asks for the usage portal address. CallgetOpenUsageURL opens it, or says the feature is
        /// coming when the reply has none.
        /// </summary>
        private async void OnPortal(object sender, EventArgs e)
        {
            popupAccountsView.IsVisible = true;
            activityIndicator.IsVisible = true;
            AccountA.IsVisible = false;
            await SecureStorage.SetAsync("SoapAction", "getOpenUsageURL");
            ATSCallSelection();


        }

        /// <summary>
        /// WebURL must be set before the request, because CallvalidateOALogin reads it to pick the
        /// base address. "AccountManagement" selects VarCode.LoginURL.
        /// </summary>
        private async void OnDetails(object sender, EventArgs e)
        {
            popupAccountsView.IsVisible = true;
            activityIndicator.IsVisible = true;
            AccountA.IsVisible = false;
            WebURL = "AccountManagement";
            await SecureStorage.SetAsync("SoapAction", "validateOALogin");
            ATSCallSelection();


        }

        /// <summary>
        /// Resets the tapped cell's view to a white background, when the cell has a view.
        /// </summary>
        void Cell_OnTapped(object sender, EventArgs e)
        {
            var viewCell = (ViewCell)sender;

            if (viewCell.View != null)
            {
                viewCell.View.BackgroundColor = Color.FromHex("#ffffff");
            }
        }


        async void Cell_OnTapped2(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Ends both outage paths: the ATS reply and the mail reply. It hides the overlay and shows
        /// success when callId is set, or the failure text otherwise.
        /// </summary>
        private async void OutageReturn()
        {
            if (callId != null)
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Success", "Your outage has been reported!", "Ok");

            }
            else
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                // If "CompanyPhone1" is not stored, string concatenation treats the null as empty,
                // so the message reads "You may also call  to report" with no number.
                string CompanyPhoneNumber1 = await SecureStorage.GetAsync("CompanyPhone1");
                await DisplayAlert("Error", "There was a problem reporting your outage! Please check your network connection and try reporting your outage again in a few minutes.  HOWEVER, if you have an emergency, please call your local emergency services IMMEDIATELY.  You may also call " + CompanyPhoneNumber1 + " to report your outage over the phone. Your safety is our top priority! **", "Ok");
            }

        }


        /// <summary>
        /// Turns the stored "SoapAction" into a filled set of ATSID slots and then awaits
        /// ATSConnection. Each case returns, so the alert and MenuPage fallback at the end runs
        /// only for a null or unrecognized action.
        /// </summary>
        private async void ATSCallSelection()
        {
            try
            {
                string EmailToken = await SecureStorage.GetAsync("UserName");
                string PWordToken = await SecureStorage.GetAsync("PassWord");
                String Action = await SecureStorage.GetAsync("SoapAction");
                String TestorLive = await SecureStorage.GetAsync("TestorLive");
                String Identifier0 = await SecureStorage.GetAsync("Identifier0");

                // The billing-history window runs from today (StartDate2) back one month
                // (EndDate), both as yyyy-MM-dd. The later date goes in slot 2 and the earlier in
                // slot 3. AddMonths clamps the day, so the 31st maps to the last day of a shorter
                // previous month.
                var StartDate = DateTime.Now;
                string StartDate2 = DateTime.Now.ToString("yyyy-MM-dd");
                string EndDate = StartDate.AddMonths(-1).ToString("yyyy-MM-dd");
                string AccountNumber = await SecureStorage.GetAsync("Identifier0");
                // Converts the zero-based action-sheet index to the one-based code that
                // reportOutage sends in slot 3.
                int outageCode = OutageProblem + 1;



                if (Action != null)
                {
                    switch (Action)
                    {
                        case "validateOALogin":
                            // validateOALogin sends the stored user name and password tokens in
                            // slots 1 and 2. The reply's sessionGuid is then used to build a
                            // portal address.
                            ATSID1 = EmailToken;
                            ATSID2 = PWordToken;
                            ATSID3 = "None";
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "getOpenUsageURL":
                            ATSID1 = Identifier0;
                            ATSID2 = "None";
                            ATSID3 = "None";
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "getBillingHistory":
                            // Clearing Bill here means UserCheckReturn sees only links from this
                            // reply, not from an earlier request.
                            Bill.Clear();
                            ATSID1 = Identifier0;
                            ATSID2 = StartDate2;
                            ATSID3 = EndDate;
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "accountDetails":
                            // The lists are cleared when a details load starts, because usage
                            // parsing appends to them and each padding loop counts from
                            // Month.Count. Without the clear, a second load would hold more than
                            // twelve entries and no filler would be added.
                            Reading.Clear();
                            Month.Clear();
                            ATSID1 = AccountNumber;
                            ATSID2 = "None";
                            ATSID3 = "None";
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "getMonthlyUsageByAccount":
                            ATSID1 = AccountNumber;
                            ATSID2 = "None";
                            ATSID3 = "None";
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "isMaint":
                            ATSID1 = "None";
                            ATSID2 = "None";
                            ATSID3 = "None";
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "getActiveOutageCount":
                            ATSID1 = "None";
                            ATSID2 = "None";
                            ATSID3 = "None";
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                        case "reportOutage":
                            // Slot 2 carries the outage label text and slot 3 its one-based
                            // position in VarCode.OutageLabel.
                            ATSID1 = AccountNumber;
                            ATSID2 = OutageString;    //OutageType
                            ATSID3 = outageCode.ToString();
                            ATSID4 = "None";
                            ATSID5 = "None";
                            ATSID6 = "None";
                            ATSID7 = "None";
                            ATSID8 = "None";
                            ATSID9 = "None";
                            ATSID10 = "None";
                            ATSID11 = "None";
                            ATSID12 = Action;
                            ATSID13 = TestorLive;
                            await ATSConnection();
                            return;
                    }
                }

                // Runs only when the action is null or matches no case. It hides the overlay,
                // alerts the user, and replaces this page with MenuPage.
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                Navigation.RemovePage(this);
            }
            catch (Exception)
            {
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await Navigation.PushAsync(new MenuPage(), false);
                Navigation.RemovePage(this);
            }
        }
        
        /// <summary>
        /// Serializes the thirteen ATSID slots into one JSON object, with nulls sent as empty
        /// strings, and posts it to VarCode.AppUrl. It then routes the response text by the stored
        /// action and returns that text, or null on failure.
        /// </summary>
        private async Task<String> ATSConnection()
        {
            string json = JsonConvert.SerializeObject(new Dictionary<string, string> { { "ATSkey1", ATSID1 ?? "" }, { "ATSkey2", ATSID2 ?? "" }, { "ATSkey3", ATSID3 ?? "" }, { "ATSkey4", ATSID4 ?? "" }, { "ATSkey5", ATSID5 ?? "" }, { "ATSkey6", ATSID6 ?? "" }, { "ATSkey7", ATSID7 ?? "" }, { "ATSkey8", ATSID8 ?? "" }, { "ATSkey9", ATSID9 ?? "" }, { "ATSkey10", ATSID10 ?? "" }, { "ATSkey11", ATSID11 ?? "" }, { "ATSkey12", ATSID12 ?? "" }, { "ATSkey13", ATSID13 ?? "" } });

            string Url = VarCode.AppUrl;
            // The action is read again here rather than passed in, so the parser chosen below
            // depends on what SecureStorage holds when this line runs.
            String Action = await SecureStorage.GetAsync("SoapAction");

            // POST::
            string content = null;
            using (var httpClient = new System.Net.Http.HttpClient())
            {

                try
                {
                    var response = await httpClient.PostAsync(Url,
                    new StringContent(json, Encoding.UTF8, "application/json"));

                    // A non-success HTTP status throws here and lands in the catch below, which
                    // shows the same alert and MenuPage fallback as a network failure.
                    response.EnsureSuccessStatusCode();
                    // Response:
                    content = await response.Content.ReadAsStringAsync();

                    // Each Call… parser is async void, so this switch does not wait for it. The
                    // method continues once a parser reaches its first incomplete await, and each
                    // parser handles its own errors and UI updates.
                    switch (Action)
                    {
                        case "validateOALogin":
                            CallvalidateOALogin(content);
                            break;
                        case "getOpenUsageURL":
                            CallgetOpenUsageURL(content);
                            break;
                        case "getBillingHistory":
                            CallgetBillingHistory(content);
                            break;
                        case "accountDetails":
                            CallaccountDetails(content);
                            break;
                        case "getMonthlyUsageByAccount":
                            CallgetMonthlyUsageByAccount(content);
                            break;
                        case "isMaint":
                            CallisMaint(content);
                            break;
                        case "getActiveOutageCount":
                            CallgetActiveOutageCount(content);
                            break;
                        case "reportOutage":
                            CallreportOutage(content);
                            break;
                        default:
                            popupAccountsView.IsVisible = false;
                            activityIndicator.IsVisible = false;
                            AccountA.IsVisible = true;
                            await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                            await Navigation.PushAsync(new MenuPage(), false);
                            Navigation.RemovePage(this);
                            content = null;
                            break;
                    }
                }
                catch (Exception)
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    Navigation.RemovePage(this);
                    content = null;
                }

            } //end of try/HttpClient

            this.IsBusy = false;
            return content;
        }

        /// <summary>
        /// Pulls the session value from the sessionGuid element and opens the portal with that
        /// value and "&amp;accountno=" followed by the stored account appended. "Notifications"
        /// selects VarCode.NotificationURL. "AccountManagement" and any other WebURL use
        /// VarCode.LoginURL. A missing or empty value takes the error and MenuPage path.
        /// </summary>
        private async void CallvalidateOALogin(string content)
        {
            
            try
            {
                string AccountNumber = await SecureStorage.GetAsync("Identifier0");
                await SecureStorage.GetAsync("UserURL");
                urlPart = null;
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));
                while (xmlReader.Read())
                {


                    if ((xmlReader.Name.Equals("sessionGuid")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        await SecureStorage.GetAsync("DialogEnabled");
                        // ReadString returns the element's text and advances the reader past it.
                        // If the reply has more than one sessionGuid element, the last one wins.
                        urlPart = xmlReader.ReadString();

                    }

                    if (xmlReader.EOF)
                        break;
                }

                if (string.IsNullOrEmpty(urlPart)) 
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    Navigation.RemovePage(this);
                    content = null;

                }

                else if (WebURL == "Notifications") 
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    string UserSite = VarCode.NotificationURL + urlPart + "&accountno=" + AccountNumber;
                    var UserSiteURI = new Uri(UserSite);
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Browser.OpenAsync(UserSiteURI, new BrowserLaunchOptions
                    {
                        LaunchMode = BrowserLaunchMode.SystemPreferred,
                        TitleMode = BrowserTitleMode.Show,
                        PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                        PreferredControlColor = Xamarin.Forms.Color.Black
                    });
                    content = null;
                    UserSite = null;
                    UserSiteURI = null;
                }
                else if (WebURL == "AccountManagement")
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    string UserSite = VarCode.LoginURL + urlPart + "&accountno=" + AccountNumber;
                    var UserSiteURI = new Uri(UserSite);
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Browser.OpenAsync(UserSiteURI, new BrowserLaunchOptions
                    {
                        LaunchMode = BrowserLaunchMode.SystemPreferred,
                        TitleMode = BrowserTitleMode.Show,
                        PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                        PreferredControlColor = Xamarin.Forms.Color.Black
                    });
                    content = null;
                    UserSite = null;
                    UserSiteURI = null;
                }
                else
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    string UserSite = VarCode.LoginURL + urlPart + "&accountno=" + AccountNumber;
                    var UserSiteURI = new Uri(UserSite);
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Browser.OpenAsync(UserSiteURI, new BrowserLaunchOptions
                    {
                        LaunchMode = BrowserLaunchMode.SystemPreferred,
                        TitleMode = BrowserTitleMode.Show,
                        PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                        PreferredControlColor = Xamarin.Forms.Color.Black
                    });
                    content = null;
                    UserSite = null;
                    UserSiteURI = null;
                }




                    return;
            }
            catch (XmlException)
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                Navigation.RemovePage(this);
                content = null;

            }
        }

        /// <summary>
        /// Opens the usageURL element's text directly as an absolute address. An empty or missing
        /// value, or unreadable XML, shows the coming-soon notice instead of an error, and the page
        /// stays open.
        /// </summary>
        private async void CallgetOpenUsageURL(string content)
        {

            try
            {
                urlPart = null;
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));


                while (xmlReader.Read())
                {



                    if ((xmlReader.Name.Equals("usageURL")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        urlPart = xmlReader.ReadString();
                    }




                    if (xmlReader.EOF)
                        break;
                }


                if (string.IsNullOrEmpty(urlPart))
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    await DisplayAlert("Alert", "New feature available soon that will provide you with more information regarding your usage!", "Ok");
                    content = null;
                }
                else
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    var UserSiteURI = new Uri(urlPart);
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Browser.OpenAsync(UserSiteURI, new BrowserLaunchOptions
                    {
                        LaunchMode = BrowserLaunchMode.SystemPreferred,
                        TitleMode = BrowserTitleMode.Show,
                        PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                        PreferredControlColor = Xamarin.Forms.Color.Black
                    });
                    content = null;
                }
                    
                return;
            }
            catch (XmlException)
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Alert", "New feature available soon that will provide you with more information regarding your usage!", "Ok");
                content = null;
            }

        }





        /// <summary>
        /// Collects the text of every BILLVIEWURL element into Bill and then hands off to
        /// UserCheckReturn. On an XML error it shows "No Bill Files Found". Links read before the
        /// error stay in Bill but are not opened.
        /// </summary>
        private async void CallgetBillingHistory(string content)
        {
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(content)))
                {

                    while (xmlReader.Read())
                    {

                        // IsStartElement moves to content first, so only element starts reach the
                        // switch. Elements other than BILLVIEWURL are ignored.
                        if ((xmlReader.IsStartElement()))
                        {
                            switch (xmlReader.Name)
                            {
                                case "BILLVIEWURL":

                                    string bill = xmlReader.ReadString();
                                    Bill.Add(bill);

                                    break;
                                default:

                                    break;
                            }
                        }




                        if (xmlReader.EOF)
                            break;
                    }//End of While
                }
                content = null;
                UserCheckReturn();
            }
            catch (XmlException)
            {
                content = null;
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Error", "No Bill Files Found.  Please Try Your Request Again Later!", "Ok");
            }





        }



        /// <summary>
        /// Opens the first collected bill by joining VarCode.BaseUrl and Bill[0]. On Android that
        /// joined text is appended to a hosted document viewer address as its url parameter. On
        /// other platforms the joined text is opened directly. With BaseUrl B and first link P, the
        /// result is B followed by P.
        /// </summary>
        private async void UserCheckReturn()
        {

            if (Bill == null || !Bill.Any())
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Error", "No Bill Files Found.  Please Try Your Request Again Later!", "Ok");
            }
            else
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                string PartA = VarCode.BaseUrl;
                string PartB =  Bill[0];



                if (Device.RuntimePlatform == "Android")
                {
                    urlPart = "http://docs.google.com/gview?embedded=true&url=" + PartA + PartB;
                }
                else
                {
                    urlPart = PartA + PartB;
                }
                var UserSiteURI = new Uri(urlPart);

                await SecureStorage.SetAsync("DialogEnabled", "1");
                await Browser.OpenAsync(UserSiteURI, new BrowserLaunchOptions
                {
                    LaunchMode = BrowserLaunchMode.SystemPreferred,
                    TitleMode = BrowserTitleMode.Show,
                    PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                    PreferredControlColor = Xamarin.Forms.Color.Black
                });

                UserSiteURI = null;
            }

            
        }   

        /// <summary>
        /// Runs after a maintenance check reports exactly "FALSE", and starts the account-details
        /// load.
        /// </summary>
        private async void MaintReturn()
        {
            await SecureStorage.SetAsync("SoapAction", "accountDetails");
            ATSCallSelection();
        }




        /// <summary>
        /// Finishes a details load. An empty TotalAmount counts as failure and clears the stack
        /// behind MenuPage. A pending "PayNow" request from AccountView binds fresh data and opens
        /// PayNow0. Otherwise it binds a new AccountsViewModelA and may warn about a past-due
        /// balance.
        /// </summary>
        private async void UpdateObjectValues()
        {


            if (string.IsNullOrEmpty(TotalAmount))
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                foreach (Page page in Navigation.NavigationStack.ToList())//remove the previous navigation pages from stack
                {
                    Navigation.RemovePage(page);
                }
            }
            else if (!string.IsNullOrEmpty(AccountView.WasSelected) && AccountView.WasSelected == "PayNow")
            {
                // The flag is cleared before navigating so that the PayNow0 redirect happens once
                // per request.
                AccountView.WasSelected = null;
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                BindingContext = new AccountsViewModelA();
                await Navigation.PushAsync(new PayNow0(), false);
            }
            else
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                BindingContext = new AccountsViewModelA();
                // The past-due alert only appears when no selection mode is active, the amount is
                // not "0.00", and draftFlag is "N". For example, PastDueAmount "42.50" with
                // draftFlag "N" shows "$42.50" in the message.
                if (WasSelected == "Null" || string.IsNullOrEmpty(WasSelected))
                {
                    if (PastDueAmount != "0.00")
                    {
                        if (draftFlag == "N")
                        {
                            await DisplayAlert("Past Due Payment", "You have a past due amount of $" + PastDueAmount.ToString() + " that must be paid by 5pm on your cutoff date to avoid disconnection.", "Ok");
                        }
                    }
                }
                WasSelected = "Null";
            }
        }




        /// <summary>
        /// Guards the usage path: with no months it takes the failure path, and otherwise it
        /// continues to UpdateObjectValues. CallgetMonthlyUsageByAccount pads Month to twelve
        /// before calling, so the empty branch covers lists that no parser filled.
        /// </summary>
        private async void UsageReturn()
        {
            if (Month == null || !Month.Any())
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                foreach (Page page in Navigation.NavigationStack.ToList())//remove the previous navigation pages from stack
                {
                    Navigation.RemovePage(page);
                }
            }
            else
            {
                UpdateObjectValues();
            }
        }




        /// <summary>
        /// Reads the first isMaint element, stores its text under "isMaint", and decides from the
        /// stored value. Any value other than exactly "FALSE" (case-sensitive) blocks the load. If
        /// the reply has no isMaint element, the value stored by an earlier check decides.
        /// </summary>
        private async void CallisMaint(string content)
        {
            try
            {
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));
                while (xmlReader.Read())
                {


                    if ((xmlReader.Name.Equals("isMaint")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        String maintFlag = xmlReader.ReadString();



                        await SecureStorage.SetAsync("isMaint", maintFlag);


                        // Stops at the first isMaint element, so any later duplicates are ignored.
                        break;


                    }

                    if (xmlReader.EOF)
                        break;
                }

                string storedMaintFlag = await SecureStorage.GetAsync("isMaint");
                if (string.IsNullOrEmpty(storedMaintFlag) || storedMaintFlag != "FALSE")
                {
                    content = null;
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    await DisplayAlert("Error", "Our servers are currently under maintenance!  Please try checking your account information again in a few minutes.", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    foreach (Page page in Navigation.NavigationStack.ToList())//remove the previous navigation pages from stack
                    {
                        Navigation.RemovePage(page);
                    }
                    return;

                }
                else
                {
                    content = null;
                    MaintReturn();
                }
            }
            catch (XmlException)
            {
                content = null;
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Error", "Our servers are currently under maintenance!  Please try checking your account information again in a few minutes.", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                foreach (Page page in Navigation.NavigationStack.ToList())//remove the previous navigation pages from stack
                {
                    Navigation.RemovePage(page);
                }
            }




        }

        /// <summary>
        /// Takes the last callId element in the reply as the report's identifier and lets
        /// OutageReturn report success or failure. Unreadable XML clears callId, so OutageReturn
        /// shows the failure message.
        /// </summary>
        private async void CallreportOutage(string content)
        {
            try
            {
                // An earlier report's callId must not count for this one.
                callId = null;
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));
                while (xmlReader.Read())
                {


                    if ((xmlReader.Name.Equals("callId")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        callId = xmlReader.ReadString();

                    }

                    if (xmlReader.EOF)
                        break;
                }




                popupAccountsView.IsVisible = true;
                activityIndicator.IsVisible = true;
                OutageReturn();
                return;
            }
            catch (XmlException)
            {
                callId = null;
                content = null;
                OutageReturn();
            }

        }


        /// <summary>
        /// Fills the mail slots for the "outageEmail" action and awaits MailConnection. Any other
        /// stored action shows the outage failure alert. Both EmailAddress and OutageAddress are
        /// read from the same "EmaillAddress" key.
        /// </summary>
        private async void MailCallSelection()
        {
            try
            {
                string EmailToken = await SecureStorage.GetAsync("UserName");
                String Action = await SecureStorage.GetAsync("SoapAction");
                string EmailAddress = await SecureStorage.GetAsync("EmaillAddress");
                string CompanyName = await SecureStorage.GetAsync("CompanyName");
                string CompanyPhone1 = await SecureStorage.GetAsync("CompanyPhone1");
                string OutageAddress = await SecureStorage.GetAsync("EmaillAddress");
                string AccountNumber = await SecureStorage.GetAsync("Identifier0");

                if (Action != null && Action == "outageEmail")
                {
                    // The layout is the utility name, the outage label in slot 3, and the outage
                    // address in slot 4. Slots 5 to 15 hold label and value pairs: member email,
                    // account, phone ("None"), company, email and call.
                    MailID1 = VarCode.UtilityName;
                    MailID2 = "None";
                    MailID3 = OutageString;
                    MailID4 = OutageAddress;
                    MailID5 = "Member Email";
                    MailID6 = EmailToken;
                    MailID7 = "Account Number";
                    MailID8 = AccountNumber;
                    MailID9 = "Phone Number";
                    MailID10 = "None";
                    MailID11 = CompanyName;
                    MailID12 = "Email Us";
                    MailID13 = OutageAddress;
                    MailID14 = "Call Us";
                    MailID15 = CompanyPhone1;
                    MailID16 = Action;
                    await MailConnection();
                }
                else
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                }
            }
            catch (Exception)
            {
                popupAccountsView.IsVisible = false;
                activityIndicator.IsVisible = false;
                AccountA.IsVisible = true;
                await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
            }
        }

        /// <summary>
        /// Serializes the sixteen Mail slots as Mailkey1 to Mailkey16, with nulls sent as empty
        /// strings, and posts them to VarCode.Mailurl. It rechecks the stored action before passing
        /// the reply to CallContactEmail. HTTP or network failures show the outage failure alert
        /// and return null.
        /// </summary>
        private async Task<String> MailConnection()
        {
            string json = JsonConvert.SerializeObject(new Dictionary<string, string> { { "Mailkey1", MailID1 ?? "" }, { "Mailkey2", MailID2 ?? "" }, { "Mailkey3", MailID3 ?? "" }, { "Mailkey4", MailID4 ?? "" }, { "Mailkey5", MailID5 ?? "" }, { "Mailkey6", MailID6 ?? "" }, { "Mailkey7", MailID7 ?? "" }, { "Mailkey8", MailID8 ?? "" }, { "Mailkey9", MailID9 ?? "" }, { "Mailkey10", MailID10 ?? "" }, { "Mailkey11", MailID11 ?? "" }, { "Mailkey12", MailID12 ?? "" }, { "Mailkey13", MailID13 ?? "" }, { "Mailkey14", MailID14 ?? "" }, { "Mailkey15", MailID15 ?? "" }, { "Mailkey16", MailID16 ?? "" } });

            string Url = VarCode.Mailurl;

            String Action = await SecureStorage.GetAsync("SoapAction");

            // POST::
            string content = null;
            using (var httpClient = new System.Net.Http.HttpClient())
            {

                try
                {
                    var response = await httpClient.PostAsync(Url,
                    new StringContent(json, Encoding.UTF8, "application/json"));

                    response.EnsureSuccessStatusCode();
                    // Response:
                    content = await response.Content.ReadAsStringAsync();

                    if (Action != null && Action == "outageEmail")
                    {
                        CallContactEmail(content);

                        httpClient.Dispose();
                    }
                    else
                    {
                        popupAccountsView.IsVisible = false;
                        activityIndicator.IsVisible = false;
                        AccountA.IsVisible = true;
                        await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                        httpClient.Dispose();
                        content = null;
                    }
                }
                catch (Exception)
                {
                    popupAccountsView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    AccountA.IsVisible = true;
                    await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                    httpClient.Dispose();
                    content = null;
                }
            }
            this.IsBusy = false;
            return content;
        }

        /// <summary>
        /// Reads the mail reply as a JSON object and sets callId from the value of each property in
        /// turn, so the last property's value is the one kept. For a reply of
        /// {"status":"ok","id":"17"}, callId becomes "17". An empty object leaves callId as it was.
        /// </summary>
        private void CallContactEmail(string content)
        {

            try
            {
                JObject jsonResponse = JObject.Parse(content);

                if (jsonResponse.Count > 0)
                {
                    foreach (var x in jsonResponse)
                    {

                        callId = x.Value.ToString();
                    }
                }

                OutageReturn();
            }
            catch (XmlException)
            {
                content = null;
                OutageReturn();
            }
        }




        /// <summary>
        /// Builds the twelve-month usage series from the XML reply and then continues to
        /// UsageReturn. DateTime.Parse and the month-name lookup both use the current culture.
        /// Usage text is parsed as decimal and narrowed to float.
        /// </summary>
        private async void CallgetMonthlyUsageByAccount(string content)
        {

            try
            {
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(content)))
                {

                    while (xmlReader.Read())
                    {

                        if ((xmlReader.IsStartElement()))
                        {
                            switch (xmlReader.Name)
                            {
                                case "readingDate":
                                    DateTime readingdate = DateTime.Parse(xmlReader.ReadString());
                                    monthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(readingdate.Month);
                                    break;
                                case "usage":
                                    usageReading = (float)decimal.Parse(xmlReader.ReadString());

                                    break;
                                case "readingClass":
                                    String readingClass = xmlReader.ReadString();
                                    // Only records whose readingClass is exactly "KWH" are kept.
                                    // Other records still overwrite monthName and usageReading,
                                    // but nothing is appended for them.
                                    if (readingClass == "KWH")
                                    {
                                        Month.Add(monthName);
                                        Reading.Add(usageReading);

                                    }
                                    break;
                                default:

                                    break;
                            }
                        }




                        if (xmlReader.EOF)
                            break;
                    }//End of While
                    // Both branches pad the same way, up to twelve entries with reading 1 and
                    // label "XXX". With nine KWH records, i runs from 10 to 12 and three filler
                    // entries are added. With twelve or more records the loop adds nothing.
                    if (Month == null || !Month.Any())
                    {
                        for (int i = Month.Count + 1; i <= 12; i++)
                        {
                            Reading.Add(1);
                            Month.Add("XXX");
                        }
                    }
                    else if (Month.Count < 12)
                    {
                        for (int i = Month.Count + 1; i <= 12; i++)
                        {
                            Reading.Add(1);
                            Month.Add("XXX");
                        }
                    }
                    MaxReading = Reading.Max();
                    content = null;
                    UsageReturn();
                }

            }
            catch (XmlException)
            {
                // On unreadable XML, the entries parsed before the error are kept and padded to
                // twelve, so the chart still gets a full series.
                for (int i = Month.Count + 1; i <= 12; i++)
                {
                    Reading.Add(1);
                    Month.Add("XXX");
                }
                MaxReading = Reading.Max();

                UsageReturn();
                content = null;
            }


        }


        /// <summary>
        /// Copies each known element of the account reply into the static fields, then normalizes
        /// empties and decides what comes next. Amounts are parsed with NumberStyles.Currency under
        /// the current culture and stored as "0.00" text. In an en-US culture, "$1,234.5" becomes
        /// "1234.50".
        /// </summary>
        private async void CallaccountDetails(string content)
        {
            try
            {
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));

                while (xmlReader.Read())
                {
                    if ((xmlReader.Name.Equals("AllowIVRCutoffPayment")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        AllowIVRCutoffPayment = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("disconnectFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        disconnectFlag = xmlReader.ReadString();
                        disconnectFlagYN = disconnectFlag;
                    }

                    if ((xmlReader.Name.Equals("delinquentFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        delinquentFlag = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("draftFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        draftFlag = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("cutoffListFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        cutoffListYN = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("balance")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        // Balance is stored both as a decimal, for the comparison under
                        // pastDueAmount, and as formatted text, for display and the "0.00" text
                        // check there.
                        balanceValue = decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency);
                        Balance = balanceValue.ToString("0.00");
                    }

                    if ((xmlReader.Name.Equals("pastDueAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        // This comparison uses balanceValue, which the "balance" element sets. It only
                        // reflects this response if "balance" comes before "pastDueAmount" in the
                        // XML. balanceValue is static, so a missing "balance" leaves the value from an
                        // earlier account in place.
                        pastDueValue = decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency);
                        PastDueAmount = pastDueValue.ToString("0.00");

                        // Worked cases: balance 120 with past due 120 gives a total of 120.00.
                        // Balance 0 with past due 35 gives 35.00 through the second branch.
                        // Balance 150 with past due 35 gives 150.00 from Balance.
                        if (balanceValue == pastDueValue)
                        {
                            TotalAmount = pastDueValue.ToString("0.00");
                        }
                        else if (Balance == "0.00" && PastDueAmount != "0.00")
                        {
                            TotalAmount = pastDueValue.ToString("0.00");
                        }
                        else
                        {
                            TotalAmount = Balance;
                        }
                    }

                    if ((xmlReader.Name.Equals("lastBillDueDate")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        // Due, payment and cutoff dates arrive as text starting with a
                        // year-month-day prefix, and dateFormatter turns them into month/day/year.
                        DueDate = xmlReader.ReadString();
                        DueDate = dateFormatter(DueDate);
                    }

                    if ((xmlReader.Name.Equals("lastPaymentAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        decimal lastPaymentAmount = decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency);
                        LastPayment = lastPaymentAmount.ToString("0.00");
                    }

                    if ((xmlReader.Name.Equals("lastPaymentDate")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        PaymentDate = xmlReader.ReadString();
                        PaymentDate = dateFormatter(PaymentDate);
                    }

                    if ((xmlReader.Name.Equals("PotentialCutoffDate")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        CODate = xmlReader.ReadString();
                        CODate = dateFormatter(CODate);
                    }

                    if ((xmlReader.Name.Equals("isPrepaidYN")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        IsPrepaid = xmlReader.ReadString();
                        isPrepaidYN = IsPrepaid;
                    }

                    if ((xmlReader.Name.Equals("prepaidBalance")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        decimal prepaid = decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency);
                        PrepaidBalance = prepaid.ToString("0.00");
                        prepaidBalanceDEC = PrepaidBalance;
                        // This only applies when isPrepaidYN came earlier in the reply. It must
                        // also follow lastBillDueDate, or that element's handler would overwrite
                        // "Prepaid Account" afterwards.
                        if (IsPrepaid == "Y")
                        {
                            TotalAmount = PrepaidBalance;
                            DueDate = "Prepaid Account";
                        }
                    }

                    if ((xmlReader.Name.Equals("timeExtensionEligibleYN")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        timeExtensionEligibleYN = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("ssn")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        LastFourOfssn = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("minPrepayPaymentAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        minPrepayPaymentAmountDEC = decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency).ToString("0.00");
                    }

                    if ((xmlReader.Name.Equals("CutoffAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        // The cutoff amount and both reconnect fees are kept as raw text, unlike
                        // the other amounts, which are parsed and reformatted to two decimals.
                        cutOffAmountDEC = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("reconnectFee")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        reconnectFeeDEC = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("reconnectTotal")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        reconnectTotalFeeDEC = xmlReader.ReadString();
                    }

                    if ((xmlReader.Name.Equals("NoMoreChecks")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        echecksYN = xmlReader.ReadString();
                    }

                    if (xmlReader.EOF)
                        break;
                }

                // Missing fields become a single space rather than null or empty. PastDueAmount
                // and TotalAmount are left alone, so an empty TotalAmount still reaches
                // UpdateObjectValues and triggers its failure path.
                if (string.IsNullOrEmpty(AllowIVRCutoffPayment))
                    AllowIVRCutoffPayment = " ";
                if (string.IsNullOrEmpty(disconnectFlag))
                    disconnectFlag = " ";
                if (string.IsNullOrEmpty(delinquentFlag))
                    delinquentFlag = " ";
                if (string.IsNullOrEmpty(draftFlag))
                    draftFlag = " ";
                if (string.IsNullOrEmpty(cutoffListYN))
                    cutoffListYN = " ";
                if (string.IsNullOrEmpty(Balance))
                    Balance = " ";
                if (string.IsNullOrEmpty(DueDate))
                    DueDate = " ";
                if (string.IsNullOrEmpty(LastPayment))
                    LastPayment = " ";
                if (string.IsNullOrEmpty(PaymentDate))
                    PaymentDate = " ";
                if (string.IsNullOrEmpty(CODate))
                    CODate = " ";
                if (string.IsNullOrEmpty(isPrepaidYN))
                {
                    isPrepaidYN = " ";
                    IsPrepaid = " ";
                }
                if (string.IsNullOrEmpty(timeExtensionEligibleYN))
                    timeExtensionEligibleYN = " ";
                if (string.IsNullOrEmpty(LastFourOfssn))
                    LastFourOfssn = " ";
                if (string.IsNullOrEmpty(minPrepayPaymentAmountDEC))
                    minPrepayPaymentAmountDEC = " ";
                if (string.IsNullOrEmpty(cutOffAmountDEC))
                    cutOffAmountDEC = " ";
                if (string.IsNullOrEmpty(reconnectFeeDEC))
                    reconnectFeeDEC = " ";
                if (string.IsNullOrEmpty(reconnectTotalFeeDEC))
                    reconnectTotalFeeDEC = " ";
                if (string.IsNullOrEmpty(echecksYN))
                    echecksYN = " ";

                // Serves a pending "PayNow" request without fetching usage. The flag is cleared
                // first, so UpdateObjectValues takes its general branch and PayNow0 is pushed only
                // here.
                if (!string.IsNullOrEmpty(AccountView.WasSelected) && AccountView.WasSelected == "PayNow")
                {
                    AccountView.WasSelected = null;
                    Random random = new Random();
                    // Filler readings come from Random.Next(100, 1000), so each is 100 to 999.
                    // Starting from the emptied lists, twelve "XXX" entries are added.
                    for (int i = Month.Count + 1; i <= 12; i++)
                    {
                        Reading.Add(random.Next(100, 1000));
                        Month.Add("XXX");
                    }
                    MaxReading = Reading.Max();
                    content = null;
                    UpdateObjectValues();
                    await Navigation.PushAsync(new PayNow0(), false);
                    return;
                }

                // When VarCode.ViewBill is null, empty or "false", the usage request is skipped
                // and the chart gets random filler. Any other value chains into
                // getMonthlyUsageByAccount.
                if (string.IsNullOrEmpty(VarCode.ViewBill) || VarCode.ViewBill == "false")
                {
                    Random random = new Random();
                    for (int i = Month.Count + 1; i <= 12; i++)
                    {
                        Reading.Add(random.Next(100, 1000));
                        Month.Add("XXX");
                    }
                    MaxReading = Reading.Max();
                    content = null;
                    UpdateObjectValues();
                    return;
                }

                // Chains the next request. The usage reply will append to the lists that
                // ATSCallSelection emptied at the start of this load.
                await SecureStorage.SetAsync("SoapAction", "getMonthlyUsageByAccount");
                content = null;
                ATSCallSelection();
            }
            catch (XmlException)
            {
                // Unreadable XML still pads the chart with random values and runs
                // UpdateObjectValues, which fails the load only when TotalAmount is empty.
                Random random = new Random();
                for (int i = Month.Count + 1; i <= 12; i++)
                {
                    Reading.Add(random.Next(100, 1000));
                    Month.Add("XXX");
                }
                MaxReading = Reading.Max();
                UpdateObjectValues();
                content = null;
            }
        }




        /// <summary>
        /// Rearranges a year-month-day string by character position: year from characters 0–3,
        /// month from 5–6, day from 8–9. Any time part after that is dropped. Input shorter than
        /// ten characters makes Substring throw.
        /// </summary>
        private string dateFormatter(string inputString)
        {
            string yearReformatted = inputString.Substring(0, 4);
            string monthReformatted = inputString.Substring(5, 2);
            string dayReformatted = inputString.Substring(8, 2);

            return monthReformatted + "/" + dayReformatted + "/" + yearReformatted;
        }




        /// <summary>
        /// Reports the current outage total from the reply in an alert. Both values default to "0"
        /// when their elements are absent. Unreadable XML ends the method without any alert.
        /// </summary>
        private async void CallgetActiveOutageCount(string content)
        {

            try
            {
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));

                string outageCount = "0";
                string outageAffected = "0";



                while (xmlReader.Read())
                {


                    if ((xmlReader.Name.Equals("customersAffected")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        // ReadElementContentAsString leaves the reader on the node after the end
                        // tag. So when totalOutages comes directly next, the check just below can
                        // match it in the same pass.
                        outageAffected = xmlReader.ReadElementContentAsString();

                    }

                    if ((xmlReader.Name.Equals("totalOutages")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        outageCount = xmlReader.ReadElementContentAsString();
                    }


                    if (xmlReader.EOF)
                        break;
                }







                // An empty customersAffected element means "no outages" whatever the total says.
                // After that, the total is compared as text. For example, "3" gives "There are
                // currently 3 reported outages!", while any value other than exactly "0" or "1"
                // uses the plural wording.
                if (string.IsNullOrEmpty(outageAffected))
                {
                    await DisplayAlert("Outage Update", "There are currently no reported outages!", "Ok");
                    content = null;
                }
                else if (outageCount == "0")
                {
                    await DisplayAlert("Outage Update", "There are currently no reported outages!", "Ok");
                }
                else if (outageCount == "1")
                {
                    await DisplayAlert("Outage Update", "There is currently " + outageCount + " reported outage!", "Ok");
                }
                else
                {
                    await DisplayAlert("Outage Update", "There are currently " + outageCount + " reported outages!", "Ok");
                }

            }
            catch (XmlException)
            {
                content = null;

            }





        }



    }
 }
