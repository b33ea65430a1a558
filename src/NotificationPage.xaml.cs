/*
 * Opens the member's notification settings in the system browser. It signs in again with the
 * stored email and password to get a fresh sessionGuid, then builds the notification address from
 * VarCode.NotificationURL, that session and the account number in Identifier0. The request has the
 * same thirteen-slot shape LoadingPage1 sends for validateOALogin, built here directly instead of
 * through fields. Any failure hides the spinner and shows an alert, leaving the page open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using NorleNia.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// Signs in again for a session and opens the account's notification settings in the browser,
    /// as the dashboard's "Notifications" link does.
    /// </summary>
    public partial class NotificationPage : ContentPage
    {
        public NotificationPage()
        {
            InitializeComponent();
            // Deferred so the work starts after the constructor returns, on the main thread.
            Device.BeginInvokeOnMainThread(OpenNotifications);
        }

        private async void OpenNotifications()
        {
            string AccountNumber = await SecureStorage.GetAsync("Identifier0");
            var ATSvalues = new Dictionary<string, string>
            {
                { "ATSkey1", await SecureStorage.GetAsync("UserName") ?? "" },
                { "ATSkey2", await SecureStorage.GetAsync("PassWord") ?? "" }
            };
            // Slots 3 through 11 are nine "None" fillers, matching the sign-in request.
            for (int i = 3; i <= 11; i++)
            {
                ATSvalues.Add("ATSkey" + i, "None");
            }
            ATSvalues.Add("ATSkey12", "validateOALogin");
            ATSvalues.Add("ATSkey13", await SecureStorage.GetAsync("TestorLive") ?? "");

            string session = null;
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.PostAsync(VarCode.AppUrl, new StringContent(JsonConvert.SerializeObject(ATSvalues), Encoding.UTF8, "application/json"));
                    response.EnsureSuccessStatusCode();
                    XmlReader xmlReader = XmlReader.Create(new StringReader(await response.Content.ReadAsStringAsync()));
                    while (xmlReader.Read())
                    {
                        if ((xmlReader.Name.Equals("sessionGuid")) && (xmlReader.NodeType == XmlNodeType.Element))
                        {
                            // Unlike the maintenance check, this keeps reading, so the last
                            // sessionGuid element in the reply wins.
                            session = xmlReader.ReadString();
                        }
                        if (xmlReader.EOF)
                            break;
                    }
                }
                catch (Exception)
                {
                    // A network error, a non-success status and bad XML all end here with no
                    // session.
                    session = null;
                }
            }

            // The spinner is hidden on both outcomes, before the alert or the browser.
            activityIndicator.IsVisible = false;
            if (string.IsNullOrEmpty(session))
            {
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                return;
            }

            await SecureStorage.SetAsync("DialogEnabled", "1");
            // For session abc and account 100, the address ends in
            // notifications?session=abc&accountno=100.
            await Browser.OpenAsync(new Uri(VarCode.NotificationURL + session + "&accountno=" + AccountNumber), new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Show,
                PreferredToolbarColor = Xamarin.Forms.Color.Transparent,
                PreferredControlColor = Xamarin.Forms.Color.Black
            });
        }
    }
}
