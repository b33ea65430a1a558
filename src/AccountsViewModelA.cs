/*
 * Builds the data behind an account screen: a bar chart of meter readings, one detailed item for
 * the selected account and a short item for every account. The constructor reads static values
 * held on NewDashBoard and LoadingPage1, fills the shared entries list the chart uses, chooses
 * bill visibility and text color from the balance, then fills NewsA and NewsB. UpdateInfo is
 * started without being awaited, so UserName and Identifier0 may still be unset when the
 * constructor returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microcharts;
using SkiaSharp;
using Xamarin.Forms;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace NorleNia
{
    public class AccountsViewModelA
    {
        public AccountsViewModelA()
        {
            // The chart is given the static entries list here, and that list is cleared and
            // refilled just below.
            Chart1 = new BarChart
            {
                LabelTextSize = 30,
                Entries = entries,
                MaxValue = NewDashBoard.MaxReading,
                MinValue = 0
            };
            UpdateInfo();
            // Without this clear, building a second instance would append its readings after the
            // previous instance's entries.
            entries.Clear();
            {
                for (int i = NewDashBoard.Reading.Count - 1; i >= 0 ; i--) // reads the list in reverse order, so that the chart reads from left to right
                {
                    // Reading and Month are indexed together, so Month needs at least as many
                    // items as Reading; with three readings the loop visits 2, 1, 0.
                    var value = NewDashBoard.Reading[i];
                    entries.Add(new Microcharts.ChartEntry(value)
                    {
                        Label = NewDashBoard.Month[i],
                        ValueLabel = (value).ToString(),
                        Color = SKColor.Parse("#008953")
                    });
                };
            }

            // A first month of "XXX" hides the chart; an empty Month list throws here instead.
            if (NewDashBoard.Month[0].ToString() == "XXX")
            {
                ChartViewable = false;

            }
            else
            {
                ChartViewable = true;
            }

            // These flags accept a sign, a decimal point and thousands separators in the current
            // culture, so "1,234.50" or "-12" parse, but a currency symbol or surrounding spaces
            // make decimal.Parse throw out of the constructor.
            decimal amount = decimal.Parse(NewDashBoard.TotalAmount, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands);
            decimal prepaidbalance = decimal.Parse(NewDashBoard.prepaidBalanceDEC, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands);
            decimal minPrepayAmount = decimal.Parse(NewDashBoard.minPrepayPaymentAmountDEC, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands);

            // three scenarios for Prepaid

            //scenario #1 Zero dollar amount
            if (NewDashBoard.isPrepaidYN == "Y" && (prepaidbalance == 0))
            {
                // Every prepaid case hides the bill; only the color differs, so a prepaid balance
                // of -5 gives DarkRed and 0 or 20 gives DarkGreen.
                BillEnabledValue = false;
                textcolor = Color.DarkGreen;
            }

            //scenario #2 Negative dollar amount
            else if (NewDashBoard.isPrepaidYN == "Y" && (prepaidbalance < 0))
            {
                BillEnabledValue = false;
                textcolor = Color.DarkRed;
            }

            //scenario #3 Positive dollar amount
            else if (NewDashBoard.isPrepaidYN == "Y" && (prepaidbalance > 0))
            {
                BillEnabledValue = false;
                textcolor = Color.DarkGreen;
            }

            // now two scenarios for Non-Prepaid

            //scenario #4 Zero or less dollar amount
            else if (NewDashBoard.isPrepaidYN == "N" && (amount <= 0))
            {
                // Non-prepaid accounts always show the bill; an amount of 0 or -3 is green, while
                // 12.50 falls to the next branch and turns red.
                BillEnabledValue = true;
                textcolor = Color.DarkGreen;
            }

            //scenario #5 Positive dollar amount
            else if (NewDashBoard.isPrepaidYN == "N" && (amount > 0))
            {
                BillEnabledValue = true;
                textcolor = Color.DarkRed;
            }

            else
            {
                // Reached when isPrepaidYN is neither "Y" nor "N", which shows the bill in black.
                BillEnabledValue = true;
                textcolor = Color.Black;
            }

            NewsA = new ObservableCollection<AccountItemA>();

            // The accounts list and the other LoadingPage1 lists below are parallel, so the index
            // of Identifier0 in accounts selects the same account in each. It is read here, since
            // UpdateInfo's read may not have finished yet.
            int indexnumber = LoadingPage1.accounts.IndexOf(SecureStorage.GetAsync("Identifier0").Result);

            // This is the data for the single profile view
            NewsA.Add(new AccountItemA
            {
                Status = LoadingPage1.completePhoneNumberList[indexnumber],
                AccountType = $"Account Type:  {LoadingPage1.accountTypeList[indexnumber]}",
                Meter = $"Meter Number:  {LoadingPage1.meterNumberList[indexnumber]}",
                AccountNumber = LoadingPage1.accounts[indexnumber],
                AccountAddress = LoadingPage1.completeAddressList[indexnumber],
                ServiceType = LoadingPage1.servicetypeList[indexnumber],
                DueDate = $"Due Date:  {NewDashBoard.DueDate}",
                TotalDue = $"Total Balance:  {NewDashBoard.TotalAmount}",
                StatusText = $"Last Payment Date:  {NewDashBoard.PaymentDate}",
                StatusAmount = $"Last Payment:  ${NewDashBoard.LastPayment}",
                Name = $"{LoadingPage1.FirstNameList[indexnumber]} {LoadingPage1.LastNameList[indexnumber]}",
                Phone = LoadingPage1.completePhoneNumberList[indexnumber],
                BillVisible = BillEnabledValue,
                ChartVisible = ChartViewable,
                ChartData = Chart1,
                TextColors = textcolor
            });

            // This is the data for the mutiple profile view
            NewsB = new ObservableCollection<AccountItemB>();
            // One item per account, read from the same parallel lists by index, so each list must
            // be at least as long as accounts.
            for (int i = 0; i <= LoadingPage1.accounts.Count - 1; i++)
            {
                NewsB.Add(new AccountItemB
                {
                    Status = LoadingPage1.completePhoneNumberList[i],
                    AccountType = $"Account Type{Environment.NewLine}{LoadingPage1.accountTypeList[i]}",
                    Meter = $"Meter Number{Environment.NewLine}{LoadingPage1.meterNumberList[i]}",
                    AccountNumber = LoadingPage1.accounts[i],
                    AccountAddress = LoadingPage1.completeAddressList[i],
                    ServiceType = LoadingPage1.servicetypeList[i],
                });
            }

        }

        /// <summary>
        /// Called without await, so these two properties are set only once both secure storage
        /// reads complete.
        /// </summary>
        async void UpdateInfo()
        {
            UserName = await SecureStorage.GetAsync("UserName");
            Identifier0 = await SecureStorage.GetAsync("Identifier0");
        }


        public ObservableCollection<AccountItemA> NewsA { get; set; }
        public ObservableCollection<AccountItemB> NewsB { get; set; }

        /// <summary>
        /// A public field rather than a property, shared with the single-account item through
        /// ChartData.
        /// </summary>
        public Chart Chart1;
        /// <summary>
        /// Chosen by the balance checks in the constructor and copied into the item as TextColors.
        /// </summary>
        public Color textcolor { get; set; }

        public bool ChartViewable { get; set; }
        public bool ImageViewable { get; set; }
        public bool BillEnabledValue { get; set; }
        public string CutDateValue { get; set; }
        public string Identifier0 { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// Static, so every instance and its chart share this one list.
        /// </summary>
        public static List<ChartEntry> entries = new List<ChartEntry>();



    }
}
