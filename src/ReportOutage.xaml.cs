/*
 * Lets the member pick an outage problem from VarCode.OutageLabel, confirm the breaker check and
 * send a reportOutage request for the account number stored in Identifier0. OnEnter validates the
 * choice, ATSConnection posts the thirteen-slot request and reads a callId from the XML reply, and
 * OutageReturn shows the result. The chosen text, its index and the callId pass between these
 * steps through the page's properties. Whatever the outcome, the page ends by going back to the
 * menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using NorleNia.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorleNia
{
    /// <summary>
    /// Reports an outage for the account stored in Identifier0, with the same problem list,
    /// breaker check and messages as the accounts page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportOutage : ContentPage
    {
        public string Identifier0 { get; set; }
        public string OutageString { get; set; }
        public int OutageProblem { get; set; }
        public string callId { get; set; }

        public ReportOutage()
        {
            InitializeComponent();
            // UpdateInfo runs without being awaited, so Identifier0 may still be null when
            // BindingContext is set. ATSConnection sends an empty string in that case.
            UpdateInfo();
            BindingContext = this;
        }

        private async void UpdateInfo()
        {
            // The account comes from SecureStorage, not from the list pages, so it is whatever was
            // stored there last.
            Identifier0 = await SecureStorage.GetAsync("Identifier0");
        }

        private async void OnEnter(object sender, EventArgs e)
        {
            // Cancel returns "Cancel"; a dismissed sheet returns null, which OnSubmit refuses.
            OutageString = await DisplayActionSheet("Select Problem", "Cancel", null, VarCode.OutageLabel.ToArray());
            if (OutageString == "Cancel")
            {
                return;
            }
            // IndexOf gives the zero-based position. For "Partial Power" that is 1, sent as code
            // 2. A choice that is not in the list, such as null, gives -1.
            OutageProblem = VarCode.OutageLabel.IndexOf(OutageString);

            if (string.IsNullOrEmpty(OutageString))
            {
                await DisplayAlert("Error", "** Please make sure that you have picked an outage problem to continue **", "Ok");
            }
            else if (await DisplayAlert("Breaker Check", "By submitting this outage you are stating you have checked your breakers prior to reporting an outage.  You understand that if the outage is caused by an issue on your side, fees could apply.  Submit Outage?", "Yes", "No"))
            {
                // Shows the busy overlay; OutageReturn hides it again.
                popupActivityView.IsVisible = true;
                activityIndicator.IsVisible = true;
                // The call is not awaited, so OnEnter returns while the request runs.
                ATSConnection();
            }
        }

        private async void ATSConnection()
        {
            string TestorLive = await SecureStorage.GetAsync("TestorLive");
            // The service receives the account, the problem and its one-based code.
            var ATSvalues = new Dictionary<string, string> { { "ATSkey1", Identifier0 ?? "" }, { "ATSkey2", OutageString }, { "ATSkey3", (OutageProblem + 1).ToString() } };
            // Slots 4 to 11 are fillers, giving the same thirteen-key shape as the sign-in
            // request.
            for (int i = 4; i <= 11; i++)
            {
                ATSvalues.Add("ATSkey" + i, "None");
            }
            // The action goes in slot 12, the same place LoadingPage1 puts isMaint and
            // validateOALogin.
            ATSvalues.Add("ATSkey12", "reportOutage");
            ATSvalues.Add("ATSkey13", TestorLive ?? "");

            callId = null;
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.PostAsync(VarCode.AppUrl, new StringContent(JsonConvert.SerializeObject(ATSvalues), Encoding.UTF8, "application/json"));
                    // A non-success status throws and is handled like a failed report.
                    response.EnsureSuccessStatusCode();
                    string content = await response.Content.ReadAsStringAsync();

                    XmlReader reader = XmlReader.Create(new StringReader(content));
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("callId") && reader.NodeType == XmlNodeType.Element)
                        {
                            // If the reply has more than one callId element, the last one is kept.
                            callId = reader.ReadString();
                        }
                        if (reader.EOF)
                            break;
                    }
                }
                catch (Exception)
                {
                    // Any exception, including bad XML, leaves no callId, which OutageReturn
                    // reports as an error.
                    callId = null;
                }
            }
            // Called after the client is disposed, whatever the result; callId carries the
            // outcome.
            OutageReturn();
        }

        private async void OutageReturn()
        {
            popupActivityView.IsVisible = false;
            activityIndicator.IsVisible = false;
            // Only a non-empty call id counts as a reported outage.
            if (!string.IsNullOrEmpty(callId))
            {
                await DisplayAlert("Success", "Your outage has been reported!", "Ok");
            }
            else
            {
                // The company phone saved at sign-in is offered so the outage can be reported by
                // phone.
                var phone = await SecureStorage.GetAsync("CompanyPhone1");
                await DisplayAlert("Error", "There was a problem reporting your outage! Please check your network connection and try reporting your outage again in a few minutes.  " +
                    "HOWEVER, if you have an emergency, please call your local emergency services IMMEDIATELY.  You may also call " + phone + " to report your outage over the phone. Your safety is our top priority! **", "Ok");
            }
            // The page ends on the menu, whatever the result, once the alert is closed.
            await Navigation.PushAsync(new MenuPage(), false);
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                Navigation.RemovePage(page);
            }
        }
    }
}
