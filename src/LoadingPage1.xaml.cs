/*
 * Drives sign-in as a two-pass exchange with the service at VarCode.AppUrl. The constructor stores
 * the action isMaint in SecureStorage. ATSCallSelection fills the thirteen request values, and
 * ATSConnection posts them and routes the XML reply by the stored action. CallisMaint then stores
 * validateOALogin and runs the same path again. CallvalidateOALogin clears and refills the static
 * lists, news and sessionGuid that other pages read, and ends by replacing the navigation stack
 * with MenuPage, or with MainPage when a step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using NorleNia.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The sign-in loader: checks for maintenance, signs in with the stored UserName and PassWord,
    /// keeps the user's accounts in the parallel static lists below (one index per account) and
    /// opens the menu.
    /// </summary>
    public partial class LoadingPage1 : ContentPage
    {
        /// <summary>
        /// These lists are static, so the view models and other pages can read them after this page
        /// is gone. Each sign-in reply clears them before refilling.
        /// </summary>
        public static List<string> accounts = new List<string>();
        /// <summary>
        /// This holds account numbers, not positions, so readers test membership with Contains.
        /// </summary>
        public static List<string> OutageList = new List<string>();
        public static List<string> completePhoneNumberList = new List<string>();
        public static List<string> accountTypeList = new List<string>();
        public static List<string> meterNumberList = new List<string>();
        public static List<string> FirstNameList = new List<string>();
        public static List<string> LastNameList = new List<string>();
        public static List<string> completeAddressList = new List<string>();
        public static List<string> servicetypeList = new List<string>();
        /// <summary>
        /// The utility's news from the sign-in reply, header to text, in the order received.
        /// </summary>
        public static Dictionary<string, string> dict = new Dictionary<string, string>();

        /// <summary>
        /// Set only from a sign-in reply. It stays null when the reply has no session or cannot be
        /// parsed, and CallvalidateOALogin treats that as a failed sign-in.
        /// </summary>
        public static string sessionGuid;

        /// <summary>
        /// ATSID1 to ATSID13 are the request values. ATSCallSelection fills them and ATSConnection
        /// sends them as ATSkey1 to ATSkey13.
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

        public LoadingPage1()
        {
            InitializeComponent();

            // The stored action must be set before ATSCallSelection runs, because ATSCallSelection
            // reads it back from SecureStorage rather than taking it as an argument.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await SecureStorage.SetAsync("SoapAction", "isMaint");
                ATSCallSelection();
            });
        }

        private async void ATSCallSelection()
        {
            string Action = await SecureStorage.GetAsync("SoapAction");
            string TestorLive = await SecureStorage.GetAsync("TestorLive");
            string EmailToken = await SecureStorage.GetAsync("UserName");
            string PWordToken = await SecureStorage.GetAsync("PassWord");

            ATSID1 = "None";
            ATSID2 = "None";
            // Credentials go out only for validateOALogin. The maintenance check sends "None" in
            // both slots.
            if (Action == "validateOALogin")
            {
                ATSID1 = EmailToken;
                ATSID2 = PWordToken;
            }
            ATSID3 = "None";
            ATSID4 = "None";
            ATSID5 = "None";
            ATSID6 = "None";
            ATSID7 = "None";
            ATSID8 = "None";
            ATSID9 = "None";
            ATSID10 = "None";
            ATSID11 = "None";
            // Slot 12 carries the action and slot 13 the test-or-live flag that MainPage stored.
            ATSID12 = Action;
            ATSID13 = TestorLive;
            await ATSConnection();
        }

        private async Task<string> ATSConnection()
        {
            // Only the slots filled from storage are null-coalesced; ATSCallSelection always sets
            // slots 3 to 11 to "None".
            var ATSvalues = new Dictionary<string, string>
            {
                { "ATSkey1", ATSID1 ?? "" },
                { "ATSkey2", ATSID2 ?? "" },
                { "ATSkey3", ATSID3 },
                { "ATSkey4", ATSID4 },
                { "ATSkey5", ATSID5 },
                { "ATSkey6", ATSID6 },
                { "ATSkey7", ATSID7 },
                { "ATSkey8", ATSID8 },
                { "ATSkey9", ATSID9 },
                { "ATSkey10", ATSID10 },
                { "ATSkey11", ATSID11 },
                { "ATSkey12", ATSID12 ?? "" },
                { "ATSkey13", ATSID13 ?? "" }
            };
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(ATSvalues);
            // The action is read again here to pick the handler for the reply.
            string Action = await SecureStorage.GetAsync("SoapAction");
            string content = null;

            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.PostAsync(VarCode.AppUrl, new StringContent(json, Encoding.UTF8, "application/json"));
                    // A non-success status throws and gets the same alert and restart as a network
                    // failure.
                    response.EnsureSuccessStatusCode();
                    content = await response.Content.ReadAsStringAsync();

                    switch (Action)
                    {
                        case "isMaint":
                            CallisMaint(content);
                            break;
                        case "validateOALogin":
                            CallvalidateOALogin(content);
                            break;
                        // A stored action other than the two handled ones also sends the user back
                        // to sign-in.
                        default:
                            await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                            await StartOver(new MainPage());
                            content = null;
                            break;
                    }
                }
                catch (Exception)
                {
                    await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                    await StartOver(new MainPage());
                    content = null;
                }
            }

            IsBusy = false;
            // ATSCallSelection discards this value. It is null after a failure or an unhandled
            // action.
            return content;
        }

        private async void CallisMaint(string content)
        {
            string isMaint = null;
            try
            {
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));
                while (xmlReader.Read())
                {
                    // Only the text of the first isMaint element is taken; the loop stops there.
                    if ((xmlReader.Name.Equals("isMaint")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        isMaint = xmlReader.ReadString();
                        break;
                    }
                    if (xmlReader.EOF)
                        break;
                }
            }
            catch (XmlException)
            {
                // Malformed XML leaves null, which the check below treats as maintenance.
                isMaint = null;
            }

            // Only the exact text "FALSE" lets the sign-in go on.
            if (isMaint != "FALSE")
            {
                await DisplayAlert("Error", "Our servers are currently under maintenance!  Please try logging into the app again in a few minutes.", "Ok");
                await StartOver(new MainPage());
                return;
            }

            // Storing the new action before calling again is what makes the second pass send the
            // credentials and route its reply to CallvalidateOALogin.
            await SecureStorage.SetAsync("SoapAction", "validateOALogin");
            ATSCallSelection();
        }

        private async void CallvalidateOALogin(string content)
        {
            // Everything is reset first, so a failed or partial reply leaves no entries from an
            // earlier sign-in.
            sessionGuid = null;
            accounts.Clear();
            OutageList.Clear();
            completePhoneNumberList.Clear();
            accountTypeList.Clear();
            meterNumberList.Clear();
            FirstNameList.Clear();
            LastNameList.Clear();
            completeAddressList.Clear();
            servicetypeList.Clear();
            dict.Clear();

            try
            {
                string newsHeader = null;
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType != XmlNodeType.Element)
                        continue;

                    // The account elements come one account after another, each starting with its
                    // number, so every list gets the same index for the same account.
                    switch (xmlReader.Name)
                    {
                        case "sessionGuid":
                            sessionGuid = xmlReader.ReadString();
                            break;
                        case "companyName":
                            // Company details go to SecureStorage for later pages. EmailPage reads
                            // CompanyName, CompanyPhone1 and EmaillAddress from there.
                            await SecureStorage.SetAsync("CompanyName", xmlReader.ReadString());
                            break;
                        case "companyPhone1":
                            await SecureStorage.SetAsync("CompanyPhone1", xmlReader.ReadString());
                            break;
                        case "utilityPhone":
                            await SecureStorage.SetAsync("UtilityPhone", xmlReader.ReadString());
                            break;
                        case "emailAddress":
                            await SecureStorage.SetAsync("EmaillAddress", xmlReader.ReadString());
                            break;
                        case "accountNumber":
                            accounts.Add(xmlReader.ReadString());
                            break;
                        case "firstName":
                            FirstNameList.Add(xmlReader.ReadString());
                            break;
                        case "lastName":
                            LastNameList.Add(xmlReader.ReadString());
                            break;
                        case "completeAddress":
                            completeAddressList.Add(xmlReader.ReadString());
                            break;
                        case "completePhoneNumber":
                            completePhoneNumberList.Add(xmlReader.ReadString());
                            break;
                        case "accountType":
                            accountTypeList.Add(xmlReader.ReadString());
                            break;
                        case "meterNumber":
                            meterNumberList.Add(xmlReader.ReadString());
                            break;
                        case "serviceType":
                            servicetypeList.Add(xmlReader.ReadString());
                            break;
                        case "outageEligible":
                            // This adds the most recent account number, so an outageEligible
                            // element must follow its own accountNumber. For example, with
                            // accounts 100 and then 200 and "Y" after 200, only 200 is listed.
                            if (xmlReader.ReadString() == "Y")
                            {
                                OutageList.Add(accounts.Last());
                            }
                            break;
                        case "newsHeader":
                            newsHeader = xmlReader.ReadString();
                            break;
                        case "newsText":
                            // A newsText is paired with the latest newsHeader. Text that comes
                            // before any header goes under the empty key, and a repeated header
                            // keeps only its last text.
                            dict[newsHeader ?? ""] = xmlReader.ReadString();
                            break;
                    }

                    if (xmlReader.EOF)
                        break;
                }
            }
            catch (XmlException)
            {
                // On malformed XML the lists keep whatever was read before the error, but clearing
                // the session still fails the sign-in below.
                sessionGuid = null;
            }

            // Success depends only on a non-empty session id, not on any accounts being found.
            if (string.IsNullOrEmpty(sessionGuid))
            {
                await DisplayAlert("Sign In Failed", "Your email or password is not correct. Please check them and try again.", "Ok");
                await StartOver(new MainPage());
                return;
            }

            await StartOver(new MenuPage());
        }

        /// <summary>
        /// Pushes the next page and removes every page that was on the stack before it.
        /// </summary>
        private async Task StartOver(Page next)
        {
            // Pushing first keeps a page on screen while the old pages, this loader included, are
            // removed.
            await Navigation.PushAsync(next, false);
            // ToList copies the stack, so removing pages does not change the collection being
            // looped over.
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                if (page != next)
                {
                    Navigation.RemovePage(page);
                }
            }
        }
    }
}
