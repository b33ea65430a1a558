/*
 * Sends the contact form to the mail service. It first requires a non-empty message, then reads
 * the member's email, account number and company contact details from SecureStorage. It posts them
 * as a JSON object of Mailkey slots to VarCode.Mailurl and counts a non-empty id in the reply as
 * success. On success the page closes; on any failure it stays open and shows the company phone.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorleNia.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The contact form: sends the member's message to the office through the mail service.
    /// </summary>
    public partial class EmailPage : ContentPage
    {
        public EmailPage()
        {
            InitializeComponent();
        }

        private async void OnSend(object sender, EventArgs e)
        {
            // A null or empty message stops here, before any storage reads or network call.
            if (string.IsNullOrEmpty(Message.Text))
            {
                await DisplayAlert("Alert", "Please enter a message to send.", "Ok");
                return;
            }

            // The office address fills two slots, Mailkey4 and Mailkey13, and the phone also
            // appears in the failure alert, so both are read once up front.
            string OfficeAddress = await SecureStorage.GetAsync("EmaillAddress");
            string CompanyPhone1 = await SecureStorage.GetAsync("CompanyPhone1");
            // The slots follow the outage mail: caption then value from Mailkey5 on, and the
            // action in Mailkey16.
            var MailValues = new Dictionary<string, string>
            {
                { "Mailkey1", VarCode.UtilityName },
                { "Mailkey2", "None" },
                { "Mailkey3", Message.Text },
                { "Mailkey4", OfficeAddress },
                { "Mailkey5", "Member Email" },
                { "Mailkey6", await SecureStorage.GetAsync("UserName") },
                { "Mailkey7", "Account Number" },
                { "Mailkey8", await SecureStorage.GetAsync("Identifier0") },
                { "Mailkey9", "Phone Number" },
                { "Mailkey10", string.IsNullOrEmpty(Phone.Text) ? "None" : Phone.Text },
                { "Mailkey11", await SecureStorage.GetAsync("CompanyName") },
                { "Mailkey12", "Email Us" },
                { "Mailkey13", OfficeAddress },
                { "Mailkey14", "Call Us" },
                { "Mailkey15", CompanyPhone1 },
                { "Mailkey16", "contactEmail" }
            };

            activityIndicator.IsVisible = true;
            string messageId = null;
            // A new HttpClient is made for each send and disposed once the request finishes.
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.PostAsync(VarCode.Mailurl, new StringContent(JsonConvert.SerializeObject(MailValues), Encoding.UTF8, "application/json"));
                    // A non-success status throws into the catch below, so it is reported as a
                    // failed send, just like a network error.
                    response.EnsureSuccessStatusCode();
                    // As for the outage mail, the value of the reply's last property is the id.
                    foreach (var pair in JObject.Parse(await response.Content.ReadAsStringAsync()))
                    {
                        // Each pass overwrites messageId. For a reply like
                        // {"status":"ok","id":"42"} it ends as "42", and an empty object leaves it
                        // null.
                        messageId = pair.Value.ToString();
                    }
                }
                catch (Exception)
                {
                    // Any exception, including unparsable JSON, leaves no id, and the check below
                    // reads that as failure.
                    messageId = null;
                }
            }
            activityIndicator.IsVisible = false;

            if (string.IsNullOrEmpty(messageId))
            {
                await DisplayAlert("Error", "There was a problem sending your message! Please try again in a few minutes or call us at " + CompanyPhone1 + ".", "Ok");
            }
            else
            {
                await DisplayAlert("Message Sent", "Thank you! Your message has been sent to our office.", "Ok");
                // Only a successful send closes the page, without animation. After an error the
                // typed message stays for another try.
                await Navigation.PopAsync(false);
            }
        }
    }
}
