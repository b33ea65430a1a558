/*
 * Collects an account number and a verification number, asks a remote service for the registration
 * secret questions, and moves on to SignUpTwo once at least one question came back. A tap on Next
 * stores the call name and mode in SecureStorage. ATSCallSelection reads them back to fill the
 * thirteen request values, ATSConnection posts them as JSON, and
 * CallgetRegistrationSecretQuestions parses the XML reply into the static QuestionDescription list
 * before SecretQReturn picks the next page. The statics AccountNumber, VerificationNumber and
 * QuestionDescription carry this page's input and the fetched questions to SignUpThree. Request
 * errors and empty question lists show an alert and rebuild navigation around a new MainPage.
 */
using NorleNia.Helpers;
using NorleNia.Styles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace NorleNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUpOne : ContentPage
    {
        public interface IAppHandler
        {
            Task<bool> LaunchApp(string uri);
        }

        public string urlPart = null;
        public string appid {get; set;}
        public bool result { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Static so SignUpThree can read it after this page is gone. It keeps the last entered
        /// text until Next is tapped again.
        /// </summary>
        public static string AccountNumber { get; set; }
        public static string VerificationNumber { get; set; }
        /// <summary>
        /// Shared with SignUpThree, which fills its picker from this list in order. The constructor
        /// empties it and so does each parse, so it holds only questions from the latest reply.
        /// </summary>
        public static List<string> QuestionDescription = new List<string>();

        /// <summary>
        /// Request slots that ATSConnection copies, in order, into ATSkey1 to ATSkey13.
        /// ATSCallSelection must fill them before ATSConnection runs.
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

        public SignUpOne()
        {
            InitializeComponent();
            // Empties questions left over from an earlier sign-up as soon as a new first page is
            // built.
            QuestionDescription.Clear();
            // UpdateInfo contains no await, so it finishes here and UserName is set before
            // BindingContext. The auto-property raises no change event, so bindings only see the
            // value that is already there when the context is assigned.
            UpdateInfo();
            BindingContext = this;
        }
        private async void UpdateInfo()
        {
            UserName = VarCode.UtilityName;
        }
        /// <summary>
        /// Runs the same validation and request start as OnNext.
        /// </summary>
        private async void Clicked()
        {
            AccountNumber = Account.Text;
            VerificationNumber = Verification.Text;
            // Only null is rejected. An empty string is not null, so it passes this check and the
            // one below.
            if (AccountNumber != null)
            {
                if(VerificationNumber != null)
                {
                    popupActivityView.IsVisible = true;
                    activityIndicator.IsVisible = true;
                    // Both keys must be stored before ATSCallSelection runs, because it reads them
                    // back to decide the call. ATSConnection reads SoapAction again to choose the
                    // reply parser.
                    await SecureStorage.SetAsync("TestorLive", "live");
                    await SecureStorage.SetAsync("SoapAction", "getRegistrationSecretQuestions");
                    ATSCallSelection();
                }
                else
                {
                    await DisplayAlert("Alert", "Last 4 of SSN is missing!", "Ok");
                }
            }
            else
            {
                await DisplayAlert("Alert", "Account number is missing!", "Ok");
            }

        }
        /// <summary>
        /// Pushes a fresh MainPage first, then removes pages from a ToList snapshot of the stack,
        /// so each RemovePage call does not shift the list being walked.
        /// </summary>
        private async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MainPage(), false);
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(page);
            }
        }
        private async void OnNext(object sender, EventArgs e)
        {
            AccountNumber = Account.Text;
            VerificationNumber = Verification.Text;
            if (AccountNumber != null)
            {
                if (VerificationNumber != null)
                {
                    popupActivityView.IsVisible = true;
                    activityIndicator.IsVisible = true;
                    // These writes must finish before ATSCallSelection reads the same keys.
                    await SecureStorage.SetAsync("TestorLive", "live");
                    await SecureStorage.SetAsync("SoapAction", "getRegistrationSecretQuestions");
                    // Not awaited, so the handler returns while the request runs. The spinner
                    // shown above stays up until SecretQReturn or an error path hides it.
                    ATSCallSelection();
                }
                else
                {
                    await DisplayAlert("Alert", "Last 4 of SSN is missing!", "Ok");
                }
            }
            else
            {
                await DisplayAlert("Alert", "Account number is missing!", "Ok");
            }
        }
        /// <summary>
        /// Decides the outcome from QuestionDescription alone. Any entry at all, even one gathered
        /// before a parse error, pushes SignUpTwo and keeps this page on the stack. An empty list
        /// resets to MainPage.
        /// </summary>
        private async void SecretQReturn()
        {
            if (QuestionDescription == null || !QuestionDescription.Any())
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
            else
            {
                popupActivityView.IsVisible = false;
                activityIndicator.IsVisible = false;
                await Navigation.PushAsync(new SignUpTwo(), false);
            }
        }

        /// <summary>
        /// Builds the request from what the caller stored. For getRegistrationSecretQuestions,
        /// slots 1 to 11 carry the text None, slot 12 the call name and slot 13 the mode, for
        /// example live. Any other stored action, or none, counts as a failure.
        /// </summary>
        private async void ATSCallSelection()
        {
            var Action = await SecureStorage.GetAsync("SoapAction");
            var TestLive = await SecureStorage.GetAsync("TestorLive");
            if (Action != null && Action == "getRegistrationSecretQuestions")
            {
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
                ATSID13 = TestLive;
                // The reply text this returns is not used here, because parsing is started inside
                // ATSConnection.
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
        /// Posts the values as a JSON object to VarCode.AppUrl. With the values set above the body
        /// is {"ATSkey1":"None", …, "ATSkey12":"getRegistrationSecretQuestions","ATSkey13":"live"}.
        /// Returns the reply body, or null on the failure paths.
        /// </summary>
        private async Task<String> ATSConnection()
        {
            string ATSjson = "{\"ATSkey1\":\"" + ATSID1 + "\",\"ATSkey2\":\"" + ATSID2 + "\",\"ATSkey3\":\"" + ATSID3 + "\",\"ATSkey4\":\"" + ATSID4 + "\",\"ATSkey5\":\"" + ATSID5 + "\",\"ATSkey6\":\"" + ATSID6 + "\",\"ATSkey7\":\"" + ATSID7 + "\",\"ATSkey8\":\"" + ATSID8 + "\",\"ATSkey9\":\"" + ATSID9 + "\",\"ATSkey10\":\"" + ATSID10 + "\",\"ATSkey11\":\"" + ATSID11 + "\",\"ATSkey12\":\"" + ATSID12 + "\",\"ATSkey13\":\"" + ATSID13 + "\"}";
            string ATSurl = VarCode.AppUrl;
            var Action = await SecureStorage.GetAsync("SoapAction");
            String contentsreturn = null;
            using (HttpClient httpClientATS = new HttpClient())
            {
                try
                {
                    var ATSresponse = await httpClientATS.PostAsync(ATSurl, new StringContent(ATSjson, Encoding.UTF8, "application/json"));
                    // A non-success HTTP status throws here and is handled by the catch, the same
                    // way as a network error.
                    ATSresponse.EnsureSuccessStatusCode();
                    contentsreturn = await ATSresponse.Content.ReadAsStringAsync();
                    // SoapAction is read again after the post, so the value in storage at that
                    // moment, not the one used to build the request, chooses the parser.
                    if (Action != null && Action == "getRegistrationSecretQuestions")
                    {
                        // The parser has no await of its own and runs synchronously up to
                        // SecretQReturn's first await. The question list is therefore filled
                        // before this call returns.
                        CallgetRegistrationSecretQuestions(contentsreturn);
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
        /// Fills QuestionDescription from the reply. It ends in SecretQReturn both when parsing
        /// completes and when it throws XmlException.
        /// </summary>
        private async void CallgetRegistrationSecretQuestions(String contents)
        {
            try
            {
                // The reply is read as XML even though the request went out as JSON. Only the text
                // of secretQuestionDesc elements is kept, in document order, in place of an
                // earlier fetch's.
                QuestionDescription.Clear();
                XmlReader reader = XmlReader.Create(new StringReader(contents));
                while (reader.Read())
                {
                    if (reader.Name.Equals("secretQuestionDesc") && reader.NodeType == XmlNodeType.Element)
                    {
                        // ReadString returns the element's text and moves the reader past it. For
                        // example, <secretQuestionDesc>Pet name?</secretQuestionDesc> adds Pet
                        // name? to the list.
                        string SecretQDescription = reader.ReadString();
                        QuestionDescription.Add(SecretQDescription);
                    }
                    if (reader.EOF)
                        break;
                }
                contents = null;
                SecretQReturn();
            }
            catch (XmlException)
            {
                // Questions added before the malformed part stay in the list, so a reply that
                // breaks after its first question still leads to SignUpTwo.
                contents = null;
                SecretQReturn();
            }
        }

        private async void OnCall(object sender, EventArgs e)
        {
            // Stores the DialogEnabled flag, then hands VarCode.ContactNumber to the system
            // launcher. TryOpenAsync returns false rather than throwing when nothing can open it.
            await SecureStorage.SetAsync("DialogEnabled", "1");
            await Launcher.TryOpenAsync(VarCode.ContactNumber);
        }
        /// <summary>
        /// Same stack reset as OnCancel: push MainPage, then remove pages from a snapshot of the
        /// stack.
        /// </summary>
        private async void OnHome(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MainPage(), false);
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(page);
            }
        }
    }
}
