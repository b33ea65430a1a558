/*
 * Shows the user's accounts as a list and sends each tap to the dashboard, payment, phone, email
 * or outage-report flow. Before each push to NewDashBoard, the chosen account number is written to
 * SecureStorage under "Identifier0". Outage reporting is a chain: OnEnter picks a problem,
 * OnSubmit asks for confirmation, and ATSCallSelection fills the ATSID fields. ATSConnection then
 * posts those fields as JSON, CallreportOutage pulls callId out of the XML reply, and OutageReturn
 * checks whether callId is set. The MailID fields follow the same shape through MailConnection and
 * CallContactEmail, with a JSON reply. Failure paths hide the busy overlay, show an alert and
 * rebuild navigation on MenuPage.
 */
using NorleNia.Helpers;
using Microcharts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorleNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountView : ContentPage
	{
        public string DialogEnabled { get; set; }
        public static List<string> Bill = new List<string>();
        public string appid { get; set; }
        public bool result { get; set; }
        public static Thickness Margin { set; get; }
        public string urlPart;
        /// <summary>
        /// Static, so one value is shared by every instance; the constructor sets it to the string
        /// "Null" and OnPay sets it to "PayNow" just before pushing the dashboard.
        /// </summary>
        public static string WasSelected;
        /// <summary>
        /// Positional payload for the outage request: ATSConnection writes ATSIDn under the JSON
        /// key ATSkeyn, so the slot a value goes into decides which key carries it.
        /// </summary>
        string ATSID1;
        string ATSID2;
        string ATSID3;
        string ATSID4;
        string ATSID5;
        string ATSID6;
        string ATSID7;
        string ATSID8;
        string ATSID9;  
        string ATSID10;
        string ATSID11;
        string ATSID12;
        string ATSID13;



        /// <summary>
        /// Positional payload for the mail request: MailConnection writes MailIDn under the JSON
        /// key Mailkeyn, and MailCallSelection fills them as caption/value pairs.
        /// </summary>
        string MailID1;
        string MailID2;
        string MailID3;
        string MailID4;
        string MailID5;
        string MailID6;
        string MailID7;
        string MailID8;
        string MailID9;
        string MailID10;
        string MailID11;
        string MailID12;
        string MailID13;
        string MailID14;
        string MailID15;
        string MailID16;
        public string Account { get; set; }
        /// <summary>
        /// Server-assigned id for the reported outage; OutageReturn treats any non-null value as
        /// success and null as failure.
        /// </summary>
        public string callId { get; set; }
        /// <summary>
        /// Zero-based index of the chosen label in VarCode.OutageLabel; ATSCallSelection sends it
        /// plus one, so picking the third label gives 2 here and "3" on the wire.
        /// </summary>
        public int OutageProblem { get; set; }
        public string OutageString { get; set; }
        public string Identifier0 { get; set; }
        public string WebURL { get; set; }




        public AccountView()
        {
            InitializeComponent();
            WasSelected = "Null";

            // The view model reads the LoadingPage1 lists once, here, so the rows reflect the data
            // as it was when the page was built.
            BindingContext = new AccountsViewModel1();


        }
        public interface IAppHandler
        {
            Task<bool> LaunchApp(string uri);

        }
        async void OnTapped(object sender, EventArgs e)
        {
            // The tapped row holds a Label named AccountSelected whose text is the account number;
            // FindByName finds it through the row's name scope.
            string AccountNumber = ((StackLayout)sender).FindByName<Label>("AccountSelected").Text;
            await SecureStorage.SetAsync("Identifier0", AccountNumber);
            await Navigation.PushAsync(new NewDashBoard(), false);
        }
        async void OnDetails(object sender, EventArgs e)
        {
            // The button sits two levels below the row layout, so Parent.Parent reaches the
            // element that can find the AccountSelected label.
            string AccountNumber = ((Button)sender).Parent.Parent.FindByName<Label>("AccountSelected").Text;
            await SecureStorage.SetAsync("Identifier0", AccountNumber);
            await Navigation.PushAsync(new NewDashBoard(), false);
        }

        async void OnPay(object sender, EventArgs e)
        {
            string AccountNumber = ((Button)sender).Parent.Parent.FindByName<Label>("AccountSelected").Text;
            await SecureStorage.SetAsync("Identifier0", AccountNumber);
            // Set after the account is stored and before the push, so the flag is already "PayNow"
            // when the dashboard is created.
            WasSelected = "PayNow";
            await Navigation.PushAsync(new NewDashBoard(), false);
        }
        async void OnEnter(object sender, EventArgs e)
        {
            // A null or empty OutageList means no account can report, so the flow stops before any
            // problem is chosen.
            if (LoadingPage1.OutageList == null || !LoadingPage1.OutageList.Any())
            {
                await DisplayAlert("Error", "This Account Is Not Eligible For Reporting Outages.  Please Contact Our Main Office!", "Ok");
                return;
            }
            else
            {




                string AccountNumber = ((Button)sender).Parent.Parent.FindByName<Label>("AccountSelected").Text;
                await SecureStorage.SetAsync("Identifier0", AccountNumber);
                // The action sheet returns the tapped label text, or "Cancel" when the cancel
                // button is pressed.
                OutageString = await DisplayActionSheet("Select Problem", "Cancel", null, VarCode.OutageLabel.ToArray());

                // Finds the index of the chosen label; with duplicate labels the last match wins,
                // and on "Cancel" nothing matches, so OutageProblem keeps its earlier value.
                for (int i = 0; i <= VarCode.OutageLabel.Count - 1; i++)
                {
                    if (VarCode.OutageLabel[i] == OutageString)
                    {
                        OutageProblem = i;

                    }

                }

                if (OutageString == "Cancel")
                {
                    return;
                }
                else
                {
                    // OnSubmit is async void and is not awaited, so OnEnter returns while the
                    // confirmation alert is still open.
                    OnSubmit();
                }

            }
        }




        async void OnSubmit()
        {

            // IsNullOrEmpty also covers a null result from the action sheet.
            if (String.IsNullOrEmpty(OutageString))
            {
                await DisplayAlert("Error", "** Please make sure that you have picked an outage problem to continue **", "Ok");
            }
            else
            {

                var answer = await DisplayAlert("Breaker Check", "By submitting this outage you are stating you have checked your breakers prior to reporting an outage.  You understand that if the outage is caused by an issue on your side, fees could apply.  Submit Outage?", "Yes", "No");
                System.Diagnostics.Debug.WriteLine("Answer: " + answer);

                if (answer == true)
                {
                    this.popupActivityView.IsVisible = true;
                    this.activityIndicator.IsVisible = true;
                    // ATSCallSelection and ATSConnection both read SoapAction back and only go on
                    // when it is "reportOutage", so it must be stored before the call below.
                    await SecureStorage.SetAsync("SoapAction", "reportOutage");

                    // Fire-and-forget: the overlay turned on above stays visible until
                    // OutageReturn or one of the error paths hides it.
                    ATSCallSelection();
                }

                else
                {

                    this.popupActivityView.IsVisible = false;
                    this.activityIndicator.IsVisible = false;

                }







            }


        }


        async void OnHome(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MenuPage(), false);

        }
        async void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            // The selected item is the AccountItemC that AccountsViewModel1 built for that row, so
            // its AccountNumber is the raw number without the "Account:" prefix.
            await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as AccountItemC).AccountNumber);
            await Navigation.PushAsync(new NewDashBoard(), false);
        }




        async void OnCall(object sender, EventArgs e)
        {
            // The number is passed straight to Launcher.TryOpenAsync, so it has to be in a form
            // the platform can open, such as a tel: URI.
            string dial = VarCode.ContactNumber;

            if (DateTime.Today.DayOfWeek == DayOfWeek.Monday
                    || DateTime.Today.DayOfWeek == DayOfWeek.Tuesday
                    || DateTime.Today.DayOfWeek == DayOfWeek.Wednesday
                    || DateTime.Today.DayOfWeek == DayOfWeek.Thursday
                    || DateTime.Today.DayOfWeek == DayOfWeek.Friday)
           {
                TimeSpan startOfWorkday = new TimeSpan(08, 00, 00);
                TimeSpan endOfWorkday = new TimeSpan(17, 00, 00);
                TimeSpan now = DateTime.Now.TimeOfDay;

                // Both bounds are exclusive, so exactly 08:00:00 and 17:00:00 fall into the else
                // branch.
                if (now > startOfWorkday && now < endOfWorkday)
                {
                    // DialogEnabled is stored as "1" before the dialer opens.
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Launcher.TryOpenAsync(dial);
                }
                else
                {
                    await SecureStorage.SetAsync("DialogEnabled", "1");
                    await Launcher.TryOpenAsync(dial);
                }
           }
           else
           {
                await SecureStorage.SetAsync("DialogEnabled", "1");
                await Launcher.TryOpenAsync(dial);
            }

        }
        async void OnContact(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EmailPage(), false);

        }

        /// <summary>
        /// Opens the flyout of the MasterDetailPage that is the current page of the root
        /// NavigationPage.
        /// </summary>
        async void OnMenu(object sender, EventArgs e)
        {
            (((Application.Current?.MainPage as NavigationPage)?.CurrentPage as MasterDetailPage)).IsPresented = true;
              

        }

        async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MenuPage(), false);
            // The stack is copied with ToList so pages can be removed while looping over the copy.
            var existing = Navigation.NavigationStack.ToList();
            foreach (var page in existing)
                Navigation.RemovePage(page);


        }

        /// <summary>
        /// Sets the tapped cell's view background to white; a cell without a View is left as it is.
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
        /// Last step of both outage paths: a non-null callId shows success, null shows the error
        /// text, and each path hides the overlay and resets navigation on MenuPage.
        /// </summary>
        async void OutageReturn()
        {
            if (callId != null)
            {
                this.popupActivityView.IsVisible = false;
                this.activityIndicator.IsVisible = false;
                await DisplayAlert("Success", "Your outage has been reported!", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                var existing = Navigation.NavigationStack.ToList();
                foreach (var page in existing)
                    Navigation.RemovePage(page);

            }
            else
            {
                this.popupActivityView.IsVisible = false;
                this.activityIndicator.IsVisible = false;

             // The office phone is read from SecureStorage and put into the message; if the key is
             // missing, concatenating null leaves a gap in the text.
             var   phone = await SecureStorage.GetAsync("CompanyPhone1");


                await DisplayAlert("Error", "There was a problem reporting your outage! Please check your network connection and try reporting your outage again in a few minutes.  " +
                    "HOWEVER, if you have an emergency, please call your local emergency services IMMEDIATELY.  You may also call " + phone + " to report your outage over the phone. Your safety is our top priority! **", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                var existing = Navigation.NavigationStack.ToList();
                foreach (var page in existing)
                    Navigation.RemovePage(page);
            }

        }
        /// <summary>
        /// Reads the action, the TestorLive setting and the stored account from SecureStorage, then
        /// copies them with the chosen problem into the ATSID slots.
        /// </summary>
        async void ATSCallSelection()

        {

            string Action = await SecureStorage.GetAsync("SoapAction");
            string TestorLive1 = await SecureStorage.GetAsync("TestorLive");
            Identifier0 = await SecureStorage.GetAsync("Identifier0");
            // Converts the zero-based index to the one-based code that is sent, e.g. index 0
            // becomes 1.
            int outageCode = OutageProblem + 1;






            if (Action != null && Action == "reportOutage")
                {
                // Slots 1 to 3 carry the account, the label text and the code; 4 to 11 are the
                // literal "None"; 12 is the action; and 13 is the TestorLive value.
                ATSID1 = Identifier0;
                ATSID2 = OutageString;
                ATSID3 = outageCode.ToString();
                ATSID4 = "None"; 
                ATSID5 = "None";
                ATSID6 = "None";
                ATSID7 = "None";
                ATSID8 = "None";
                ATSID9 = "None";
                ATSID10 = "None";
                ATSID11 = "None";
                ATSID12 =Action;
                ATSID13 = TestorLive1;







                // The returned body is not used here; the reply is handled inside ATSConnection
                // through CallreportOutage.
                await ATSConnection();

            }


            else
            {
                this.popupActivityView.IsVisible = false;
                this.activityIndicator.IsVisible = false;
                await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                var existing = Navigation.NavigationStack.ToList();
                foreach (var page in existing)
                    Navigation.RemovePage(page);
            }



        }
        /// <summary>
        /// Builds the request by concatenating strings: account "1001" with problem "No Power" at
        /// index 0 yields {"ATSkey1":"1001","ATSkey2":"No
        /// Power","ATSkey3":"1","ATSkey4":"None",...}.
        /// </summary>
        async Task<string> ATSConnection()
        {

            string json = "{\"ATSkey1\":\"" + ATSID1 + "\"," +
                                       "\"ATSkey2\":\"" + ATSID2 + "\"," +
                                       "\"ATSkey3\":\"" + ATSID3 + "\"," +
                                       "\"ATSkey4\":\"" + ATSID4 + "\"," +
                                       "\"ATSkey5\":\"" + ATSID5 + "\"," +
                                       "\"ATSkey6\":\"" + ATSID6 + "\"," +
                                       "\"ATSkey7\":\"" + ATSID7 + "\"," +           
                                       "\"ATSkey8\":\"" + ATSID8 + "\"," +
                                       "\"ATSkey9\":\"" + ATSID9 + "\"," +
                                       "\"ATSkey10\":\"" + ATSID10 + "\"," +
                                       "\"ATSkey11\":\"" + ATSID11 + "\"," +
                                       "\"ATSkey12\":\"" + ATSID12 + "\"," +
                                       "\"ATSkey13\":\"" + ATSID13 + "\"}";


            string Url = VarCode.AppUrl;
            string Action = await SecureStorage.GetAsync("SoapAction");
            string content = null;

            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    // Posts to VarCode.AppUrl with a UTF-8 application/json body.
                    var response = await httpClient.PostAsync(Url, new StringContent(json, Encoding.UTF8, "application/json"));
                    // A non-success status throws HttpRequestException, which sends control to the
                    // catch block and its error alert.
                    response.EnsureSuccessStatusCode(); // Throw if not a success code.

                    content = await response.Content.ReadAsStringAsync();
                    
                    // SoapAction is read again here, so a value changed after ATSCallSelection ran
                    // decides which branch runs.
                    if (Action != null && Action == "reportOutage")
                    {
                        // CallreportOutage is async void and not awaited; it parses the body and
                        // goes on to OutageReturn.
                        CallreportOutage(content);
                        httpClient.Dispose();

                    }
                    else
                    {
                        this.popupActivityView.IsVisible = false;
                        this.activityIndicator.IsVisible = false;
                        await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                        await Navigation.PushAsync(new MenuPage(), false);
                        var existing = Navigation.NavigationStack.ToList();
                        foreach (var page in existing)
                            Navigation.RemovePage(page);

                        httpClient.Dispose();
                        content = null;
                    }






                }
                catch (Exception)
                {
                    this.popupActivityView.IsVisible = false;
                    this.activityIndicator.IsVisible = false;
                    await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    var existing = Navigation.NavigationStack.ToList();
                    foreach (var page in existing)
                        Navigation.RemovePage(page);

                    httpClient.Dispose();
                    content = null;

                }
            }

            IsBusy = false;

            // Returns the raw response body, or null after any failure path.
            return content;
        }



        /// <summary>
        /// Reads the reply as XML and keeps the text of the callId element; if several exist the
        /// last one wins, and if none exist callId keeps its earlier value.
        /// </summary>
        async void CallreportOutage(string content)
        {

            try
            {
                XmlReader reader = XmlReader.Create(new StringReader(content));
                while (reader.Read())
                {
                    if (reader.Name.Equals("callId"))
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // ReadString moves the reader past the element's text, so the next
                            // Read goes on after it.
                            callId = reader.ReadString();
                        }
                    }
                    if (reader.EOF)
                        break;
                }
                // The overlay is turned on again here, and OutageReturn turns it off before its
                // alert.
                this.popupActivityView.IsVisible = true;
                this.activityIndicator.IsVisible = true;

                OutageReturn();
            }
            catch (XmlException)
            {
                // A malformed reply clears callId, so OutageReturn shows the error branch.
                callId = null;
                content = null;

                OutageReturn();


                // handle invalid xml here
            }

        }



        /// <summary>
        /// Fills the MailID slots from SecureStorage and sends them, but only when SoapAction is
        /// "outageEmail".
        /// </summary>
        async void MailCallSelection()

        {



            try
            {
                string EmailToken = await SecureStorage.GetAsync("UserName");

                string Action = await SecureStorage.GetAsync("SoapAction");
                // EmailAddress and OutageAddress both read the same "EmaillAddress" key.
                string EmailAddress = await SecureStorage.GetAsync("EmaillAddress");
                string CompanyName = await SecureStorage.GetAsync("CompanyName");
                string CompanyPhone1 = await SecureStorage.GetAsync("CompanyPhone1");
                string OutageAddress = await SecureStorage.GetAsync("EmaillAddress");




                if (Action != null && Action == "outageEmail")
                {

                    // Slots 5 to 15 alternate a caption and its value, such as "Account Number"
                    // followed by the account in slot 8.
                    MailID1 = VarCode.UtilityName;
                    MailID2 = "None";
                    MailID3 = OutageString;
                    MailID4 = OutageAddress;
                    MailID5 = "Member Email";
                    MailID6 = EmailToken;
                    MailID7 = "Account Number";
                    // Identifier0 is the page property; in this class only ATSCallSelection
                    // assigns it.
                    MailID8 = Identifier0;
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
                    this.popupActivityView.IsVisible = false;
                    this.activityIndicator.IsVisible = false;
                    await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    var existing = Navigation.NavigationStack.ToList();
                    foreach (var page in existing)
                        Navigation.RemovePage(page);
                }
            }
            catch (Exception)
            {
                this.popupActivityView.IsVisible = false;
                this.activityIndicator.IsVisible = false;
                await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                var existing = Navigation.NavigationStack.ToList();
                foreach (var page in existing)
                    Navigation.RemovePage(page);


            }



        }
        /// <summary>
        /// Same steps as ATSConnection, but MailIDn becomes Mailkeyn, the request goes to
        /// VarCode.Mailurl, and the action must be "outageEmail".
        /// </summary>
        async Task<string> MailConnection()
        {

            string json = "{\"Mailkey1\":\"" + MailID1 + "\"," +
                                       "\"Mailkey2\":\"" + MailID2 + "\"," +
                                       "\"Mailkey3\":\"" + MailID3 + "\"," +
                                       "\"Mailkey4\":\"" + MailID4 + "\"," +
                                       "\"Mailkey5\":\"" + MailID5 + "\"," +
                                       "\"Mailkey6\":\"" + MailID6 + "\"," +
                                       "\"Mailkey7\":\"" + MailID7 + "\"," +
                                       "\"Mailkey8\":\"" + MailID8 + "\"," +
                                       "\"Mailkey9\":\"" + MailID9 + "\"," +
                                       "\"Mailkey10\":\"" + MailID10 + "\"," +
                                       "\"Mailkey11\":\"" + MailID11 + "\"," +
                                       "\"Mailkey12\":\"" + MailID12 + "\"," +
                                       "\"Mailkey13\":\"" + MailID13 + "\"," +
                                      "\"Mailkey14\":\"" + MailID14 + "\"," +
                                       "\"Mailkey15\":\"" + MailID15 + "\"," +
                                       "\"Mailkey16\":\"" + MailID16 + "\"}";



            string Url = VarCode.Mailurl;
            string Action = await SecureStorage.GetAsync("SoapAction");
            string content = null;

            using (HttpClient httpClient = new HttpClient())
            {
                try
                {


                    var response = await httpClient.PostAsync(Url, new StringContent(json, Encoding.UTF8, "application/json"));
                    response.EnsureSuccessStatusCode(); // Throw if not a success code.

                    content = await response.Content.ReadAsStringAsync();

                    if (Action != null && Action == "outageEmail")
                    {
                        // CallContactEmail runs synchronously and starts OutageReturn before the
                        // client is disposed.
                        CallContactEmail(content);
                        httpClient.Dispose();

                    }
                    else
                    {
                        this.popupActivityView.IsVisible = false;
                        this.activityIndicator.IsVisible = false;
                        await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                        await Navigation.PushAsync(new MenuPage(), false);
                        var existing = Navigation.NavigationStack.ToList();
                        foreach (var page in existing)
                            Navigation.RemovePage(page);

                        httpClient.Dispose();
                        content = null;
                    }






                }
                catch (Exception)
                {
                    this.popupActivityView.IsVisible = false;
                    this.activityIndicator.IsVisible = false;
                    await DisplayAlert("Error", "There was a problem reporting your outage!  Please contact our office in order to report your outage", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    var existing = Navigation.NavigationStack.ToList();
                    foreach (var page in existing)
                        Navigation.RemovePage(page);

                    httpClient.Dispose();
                    content = null;

                }
            }

            IsBusy = false;

            return content;
        }
        /// <summary>
        /// Parses the reply as a JSON object and sets callId to the text of the last property's
        /// value, so {"status":"ok","id":"77"} gives "77"; an empty object leaves callId unchanged.
        /// </summary>
        void CallContactEmail(string content)
        {



            try
            {
                JObject o = JObject.Parse(content);
                if (o.Count > 0)
                {
                    foreach (var pair in o)
                    {
                        callId = pair.Value.ToString();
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
    }

}
