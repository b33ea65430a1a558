/*
 * Builds the list rows for the outage and pay-bill pages from LoadingPage1's static per-account
 * lists, reading the same index from accounts, FirstNameList, LastNameList and
 * completeAddressList. Each constructor copies the lists into its collection once, so later
 * changes to the lists do not reach a collection that already exists.
 */
using System.Collections.ObjectModel;

namespace NorleNia
{
    /// <summary>
    /// One row per outage-eligible account, from the parallel static lists on LoadingPage1.
    /// </summary>
    public class OutageViewModel
    {
        public ObservableCollection<OutageItem> NewsB { get; set; }

        public OutageViewModel()
        {
            NewsB = new ObservableCollection<OutageItem>();
            // The loop runs from 0 to Count - 1, so an empty accounts list gives an empty
            // collection. The name and address lists need at least as many entries, because the
            // same index reads them.
            for (int i = 0; i <= LoadingPage1.accounts.Count - 1; i++)
            {
                // OutageList holds account numbers, so membership is a string match. With accounts
                // ["100","200"] and OutageList ["200"], only index 1 becomes a row.
                if (LoadingPage1.OutageList.Contains(LoadingPage1.accounts[i]))
                {
                    NewsB.Add(new OutageItem { AccountHeader = "Account:  " + LoadingPage1.accounts[i], AccountNumber = LoadingPage1.accounts[i], FullName = LoadingPage1.FirstNameList[i] + " " + LoadingPage1.LastNameList[i], AccountAddress = "Address: " + LoadingPage1.completeAddressList[i] });
                }
            }
        }
    }

    /// <summary>
    /// One row per account, from the parallel static lists on LoadingPage1.
    /// </summary>
    public class PayViewModel
    {
        public ObservableCollection<PayItem> NewsB { get; set; }

        public PayViewModel()
        {
            NewsB = new ObservableCollection<PayItem>();
            for (int i = 0; i <= LoadingPage1.accounts.Count - 1; i++)
            {
                // Unlike the outage list, every account gets a row here, in the order of accounts.
                NewsB.Add(new PayItem { AccountHeader = "Account:  " + LoadingPage1.accounts[i], AccountNumber = LoadingPage1.accounts[i], FullName = LoadingPage1.FirstNameList[i] + " " + LoadingPage1.LastNameList[i], AccountAddress = "Address: " + LoadingPage1.completeAddressList[i] });
            }
        }
    }
}
