/*
 * Builds the rows for the account list from parallel static lists on LoadingPage1; the same index
 * in each list describes the same account.
 */
using Xamarin.Forms;
using Microcharts;
using SkiaSharp;
using System.Linq;
using NorleNia.Helpers;
using System.Collections.ObjectModel;
using Microcharts.Forms;
using System.Net.Http;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;

namespace NorleNia
{
    public class AccountsViewModel1
    {
        public string Identifier0 { get; set; }

        public ObservableCollection<AccountItemC> NewsB { get; set; }
        public AccountsViewModel1()
        {
           
          
                   
           NewsB = new ObservableCollection<AccountItemC>

            {

            };
            // The loop runs once per entry in accounts and indexes every other list with the same
            // i, so each list needs at least that many entries.
            for (int i = 0; i <= LoadingPage1.accounts.Count -1; i++)
            {
                // An account can report outages only when its number appears in
                // LoadingPage1.OutageList.
                var ReportOutage = LoadingPage1.OutageList.Contains(LoadingPage1.accounts[i]);
                // Captions are joined to the values with a newline, so meter "A12" becomes "Meter
                // Number", a line break and then "A12"; Status takes its value from the phone
                // number list.
                NewsB.Add(new AccountItemC { Status = LoadingPage1.completePhoneNumberList[i], AccountType = "Account Type" + System.Environment.NewLine + LoadingPage1.accountTypeList[i], Meter = "Meter Number" + System.Environment.NewLine + LoadingPage1.meterNumberList[i], AccountHeader = ("Account:  " + LoadingPage1.accounts[i]), AccountNumber = LoadingPage1.accounts[i], FullName = LoadingPage1.FirstNameList[i] + " " + LoadingPage1.LastNameList[i], AccountAddress = "Address: " + LoadingPage1.completeAddressList[i], ReportBTN = (ReportOutage), ServiceType = LoadingPage1.servicetypeList[i] });

            };
            

        }


    }
}
