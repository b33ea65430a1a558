/*
 * Final sign-up step: the user picks one of the secret questions fetched by SignUpOne, types an
 * answer, and the page registers the account with the remote service. OnSubmit stores the call
 * name and mode in SecureStorage. ATSCallSelection then gathers the account and verification
 * numbers from SignUpOne, the email and password from SignUpTwo, and the answer and question id
 * from this page. ATSConnection serializes these to JSON and posts them, and CallregisterOAUser
 * writes the reply's status into SecureStorage for RegisterOAUserReturn to judge. After
 * validation, the outcomes end with a thank-you or error alert and a stack rebuilt around a new
 * MainPage.
 */
using NorleNia.Helpers;
using NorleNia.Styles;
using Newtonsoft.Json;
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
    public partial class SignUpThree : ContentPage
    {
        public interface IAppHandler
        {
            Task<bool> LaunchApp(string uri);
        }

        public string urlPart = null;
        public string appid { get; set; }
        public bool result { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Question and secretAnswerId are static and set only by Picker_SelectedIndexChanged. The
        /// submit checks treat them as proof that a question was picked.
        /// </summary>
        public static string Question { get; set; }
        public static string Answer { get; set; }
        public static string secretAnswerId { get; set; }
        /// <summary>
        /// Hold the status and message last read from SecureStorage. Both are set back to null
        /// after the result alert.
        /// </summary>
        public static string Status1 { get; set; }
        public static string StatusMsg1 { get; set; }

        /// <summary>
        /// Request slots copied, in order, into ATSkey1 to ATSkey13. ATSCallSelection fills them
        /// just before ATSConnection reads them.
        /// </summary>
        String ATSID1;
        String ATSID2;
        String ATSID3;
        String ATSID4;
        String ATSID5;
        String ATSID6;
        String ATSID7;
        String ATSID8;
        String ATSID9;
        String ATSID10;
        String ATSID11;
        String ATSID12;
        String ATSID13;

        public SignUpThree()
        {
            InitializeComponent();
            // The picker lists the questions in the order the service returned them, so the
            // one-based position is the question id sent back.
            foreach (var question in SignUpOne.QuestionDescription)
            {
                Picker.Items.Add(question);
            }
            // UpdateInfo has no await, so UserName is set before BindingContext makes the bindings
            // read it.
            UpdateInfo();
            BindingContext = this;
        }

        private async void UpdateInfo()
        {
            UserName = VarCode.UtilityName;
        }
        /// <summary>
        /// Same guard and steps as OnSubmit.
        /// </summary>
        private async void Clicked()
        {
            if ( secretAnswerId != null && Question != null && !string.IsNullOrEmpty(Secret.Text))
            {
                popupActivityView.IsVisible = true;
                activityIndicator.IsVisible = true;
                await SecureStorage.SetAsync("TestorLive", "live");
                await SecureStorage.SetAsync("SoapAction", "registerOAUser");
                ATSCallSelection();
            }
            else
            {
                await DisplayAlert("Alert", "Please Make Sure That You Have Selected A Secret Question And Provided An Answer In Order To Proceed!", "Ok");
            }
         }
        private async void OnSubmit(object sender, EventArgs e)
        {
            // Needs a picked question, which sets both secretAnswerId and Question, plus a
            // non-empty answer. Whitespace-only text passes, because only null and empty are
            // rejected.
            if (secretAnswerId != null && Question != null && !string.IsNullOrEmpty(Secret.Text))
            {
                popupActivityView.IsVisible = true;
                activityIndicator.IsVisible = true;
                // The keys must be stored before ATSCallSelection reads them. registerOAUser is
                // the only action this page's selection and reply handling accept.
                await SecureStorage.SetAsync("TestorLive", "live");
                await SecureStorage.SetAsync("SoapAction", "registerOAUser");
                // Not awaited, so the handler returns while the request is in flight. The spinner
                // stays until RegisterOAUserReturn or an error path hides it.
                ATSCallSelection();
            }
            else
            {
                await DisplayAlert("Alert", "Please Make Sure That You Have Selected A Secret Question And Provided An Answer In Order To Proceed!", "Ok");
            }
        }
        /// <summary>
        /// Pushes a fresh MainPage, then removes pages from a ToList snapshot of the stack, so
        /// removal does not shift the list being walked.
        /// </summary>
        private async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MainPage(), false);
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(page);
            }
        }

        private async void RegisterOAUserReturn()
        {
            // Status is read from SecureStorage, which outlives a single attempt. CallregisterOAUser
            // clears it first, so a reply without a status element counts as failure.
            Status1 = await SecureStorage.GetAsync("Status");
            StatusMsg1 = await SecureStorage.GetAsync("StatusMsg");
            // A missing or empty status is a failure. Any other value except Failed counts as
            // success, so a reply with status Pending, for example, shows the thank-you alert.
            if (Status1 == "Failed" || string.IsNullOrEmpty(Status1) == true)
            {
                popupActivityView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await DisplayAlert("Error", "Registration Failed! Please check your information and try your registration again.", "Ok");
                await Navigation.PushAsync(new MainPage(), false);
                foreach (var page in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(page);
                }
                Status1 = null;
                StatusMsg1 = null;
            }
            else if (Status1 != "Failed")
            {
                popupActivityView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await DisplayAlert("Thank You", "You have successfully registered to use our new app!  Please check your email for confirmaiton and follow any additional steps as required.", "Ok");
                await Navigation.PushAsync(new MainPage(), false);
                foreach (var page in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(page);
                }
                Status1 = null;
                StatusMsg1 = null;
            }
            else
            {
                popupActivityView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await DisplayAlert("Error", "Registration Failed! Please check your information and try your registration again.", "Ok");
                await Navigation.PushAsync(new MainPage(), false);
                foreach (var page in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(page);
                }
                Status1 = null;
                StatusMsg1 = null;
            }
        }

        /// <summary>
        /// Slot layout for registerOAUser: 1 account number, 2 verification number, 3 answer text,
        /// 4 question id, 5 email, 6 password, 7 to 11 the text None, 12 the call name, 13 the
        /// mode. Values from SignUpOne and SignUpTwo are read from their static properties at this
        /// moment, so they reflect whatever those pages stored last.
        /// </summary>
        private async void ATSCallSelection()
        {
            var Action = await SecureStorage.GetAsync("SoapAction");
            var TestLive = await SecureStorage.GetAsync("TestorLive");
            if (Action != null && Action == "registerOAUser")
            {
                ATSID1 = SignUpOne.AccountNumber;
                ATSID2 = SignUpOne.VerificationNumber;
                ATSID3 = Secret.Text;
                ATSID4 = secretAnswerId;
                ATSID5 = SignUpTwo.EmailAddress;
                ATSID6 = SignUpTwo.NewPassword;
                ATSID7 = "None";
                ATSID8 = "None";
                ATSID9 = "None";
                ATSID10 = "None";
                ATSID11 = "None";
                ATSID12 = Action;
                ATSID13 = TestLive;
                await ATSConnection();
            }
            else
            {
                popupActivityView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MainPage(), false);
                foreach (var page in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(page);
                }
            }
        }
        /// <summary>
        /// JsonConvert escapes quotes and backslashes inside the values, so an answer or password
        /// containing them still forms valid JSON. The ?? operator turns any unset slot into an
        /// empty string rather than JSON null. Picking the third question gives "ATSkey4":"3", and
        /// the body ends with "ATSkey12":"registerOAUser","ATSkey13":"live".
        /// </summary>
        private async Task<String> ATSConnection()
        {
            var ATSvalues = new Dictionary<string, string>
            {
                { "ATSkey1", ATSID1 ?? "" },
                { "ATSkey2", ATSID2 ?? "" },
                { "ATSkey3", ATSID3 ?? "" },
                { "ATSkey4", ATSID4 ?? "" },
                { "ATSkey5", ATSID5 ?? "" },
                { "ATSkey6", ATSID6 ?? "" },
                { "ATSkey7", ATSID7 ?? "" },
                { "ATSkey8", ATSID8 ?? "" },
                { "ATSkey9", ATSID9 ?? "" },
                { "ATSkey10", ATSID10 ?? "" },
                { "ATSkey11", ATSID11 ?? "" },
                { "ATSkey12", ATSID12 ?? "" },
                { "ATSkey13", ATSID13 ?? "" }
            };
            string ATSjson = JsonConvert.SerializeObject(ATSvalues);
            string ATSurl = VarCode.AppUrl;
            var Action = await SecureStorage.GetAsync("SoapAction");
            String contentsreturn = null;
            using (HttpClient httpClientATS = new HttpClient())
            {
                try
                {
                    var ATSresponse = await httpClientATS.PostAsync(ATSurl, new StringContent(ATSjson, Encoding.UTF8, "application/json"));
                    // A non-success HTTP status throws here and goes to the catch like a network
                    // error, so the parser only sees bodies from successful responses.
                    ATSresponse.EnsureSuccessStatusCode();
                    contentsreturn = await ATSresponse.Content.ReadAsStringAsync();
                    // SoapAction is read again after the post, and its value at that moment
                    // chooses the parser.
                    if (Action != null && Action == "registerOAUser")
                    {
                        // CallregisterOAUser awaits SecureStorage writes, so it may return at its
                        // first pending await. This method then disposes the client and returns
                        // while the status is still being stored.
                        CallregisterOAUser(contentsreturn);
                        httpClientATS.Dispose();
                    }
                    else
                    {
                        popupActivityView.IsVisible = false;
                        activityIndicator.IsVisible = false;
                        await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                        await Navigation.PushAsync(new MainPage(), false);
                        foreach (var page in Navigation.NavigationStack.ToList())
                        {
                            Navigation.RemovePage(page);
                        }
                        httpClientATS.Dispose();
                        contentsreturn = null;
                    }
                }
                catch (Exception)
                {
                    popupActivityView.IsVisible = false;
                    activityIndicator.IsVisible = false;
                    await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                    await Navigation.PushAsync(new MainPage(), false);
                    foreach (var page in Navigation.NavigationStack.ToList())
                    {
                        Navigation.RemovePage(page);
                    }
                    httpClientATS.Dispose();
                    contentsreturn = null;
                }
            }
            // Reached after every branch inside the using block, including the catch.
            IsBusy = false;
            return contentsreturn;
        }
        /// <summary>
        /// Copies the text of each status and statusMsg element into SecureStorage, with a later
        /// element of the same name overwriting an earlier one. It then hands over to
        /// RegisterOAUserReturn.
        /// </summary>
        private async void CallregisterOAUser(String contents)
        {
            try
            {
                await SecureStorage.SetAsync("Status", "");
                XmlReader reader = XmlReader.Create(new StringReader(contents));
                while (reader.Read())
                {
                    if (reader.Name.Equals("status") && reader.NodeType == XmlNodeType.Element)
                    {
                        // ReadString returns the element's text and moves the reader past it, so
                        // the next Read continues with the following node.
                        var Status = reader.ReadString();
                        await SecureStorage.SetAsync("Status", Status);
                    }
                    if (reader.Name.Equals("statusMsg") && reader.NodeType == XmlNodeType.Element)
                    {
                        var StatusMsg = reader.ReadString();
                        await SecureStorage.SetAsync("StatusMsg", StatusMsg);
                    }
                    if (reader.EOF)
                        break;
                }
                contents = null;
                RegisterOAUserReturn();

            }
            catch (XmlException)
            {
                // A malformed reply overwrites any status read before the error, so the attempt is
                // reported as failed even if a success status appeared earlier in the text.
                await SecureStorage.SetAsync("Status", "Failed");
                contents = null;
                RegisterOAUserReturn();
            }
        }

        /// <summary>
        /// Returns to the previous page with a single pop, unlike Cancel and Home, which rebuild
        /// the stack.
        /// </summary>
        private async void OnBack(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
        private async void OnCall(object sender, EventArgs e)
        {
            // The flag is stored first, and then the contact number goes to the system launcher,
            // which returns false instead of throwing when it cannot open it.
            await SecureStorage.SetAsync("DialogEnabled", "1");
            await Launcher.TryOpenAsync(VarCode.ContactNumber);
        }
        private async void OnHome(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MainPage(), false);
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(page);
            }
        }
        /// <summary>
        /// The id is one-based: choosing the first item gives secretAnswerId 1, and the third gives
        /// 3. This matches the service only because the constructor adds items in
        /// QuestionDescription order.
        /// </summary>
        void Picker_SelectedIndexChanged(object sender, System.EventArgs args)
        {
            Question = Picker.Items[Picker.SelectedIndex];
            secretAnswerId = (Picker.SelectedIndex + 1).ToString();
        }
    }
}
