/*
 * Plain data holders for the account screens. Each class is a set of get/set properties with no
 * logic of its own, so whatever creates an instance decides every value. OutageViewModel and
 * PayViewModel build OutageItem and PayItem rows from LoadingPage1's static lists. AccountItemA
 * also carries a Microcharts chart and a Xamarin.Forms colour for the view to use.
 */
using Microcharts;
using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The single account shown on the dashboard.
    /// </summary>
    public class AccountItemA
    {
        public string Status { get; set; }
        public string AccountType { get; set; }
        public string Meter { get; set; }
        public string AccountNumber { get; set; }
        public string AccountAddress { get; set; }
        public string ServiceType { get; set; }
        public string DueDate { get; set; }
        /// <summary>
        /// The due date and the total are held as display strings, so any parsing or formatting
        /// happens where they are set or shown.
        /// </summary>
        public string TotalDue { get; set; }
        public string StatusText { get; set; }
        public string StatusAmount { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public bool BillVisible { get; set; }
        public bool ChartVisible { get; set; }
        /// <summary>
        /// A Microcharts chart object that is held for the view to draw.
        /// </summary>
        public Chart ChartData { get; set; }
        public Color TextColors { get; set; }
    }

    /// <summary>
    /// One row of the dashboard's account list.
    /// </summary>
    public class AccountItemB
    {
        public string Status { get; set; }
        public string AccountType { get; set; }
        public string Meter { get; set; }
        public string AccountNumber { get; set; }
        public string AccountAddress { get; set; }
        public string ServiceType { get; set; }
    }

    /// <summary>
    /// One row of the accounts page.
    /// </summary>
    public class AccountItemC
    {
        public string Status { get; set; }
        public string AccountType { get; set; }
        public string Meter { get; set; }
        public string AccountHeader { get; set; }
        public string AccountNumber { get; set; }
        public string FullName { get; set; }
        public string AccountAddress { get; set; }
        public bool ReportBTN { get; set; }
        public string ServiceType { get; set; }
    }

    /// <summary>
    /// One outage-eligible account on the outage page.
    /// </summary>
    public class OutageItem
    {
        /// <summary>
        /// This is the bare account number. AccountHeader holds the same number with its label, and
        /// the view models fill both from one list entry.
        /// </summary>
        public string AccountNumber { get; set; }
        public string AccountHeader { get; set; }
        /// <summary>
        /// The view models join the first and last names with one space. If one name is empty, the
        /// space stays at the start or end.
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// When the view models build this, it is the label "Address: " followed by the stored
        /// address text.
        /// </summary>
        public string AccountAddress { get; set; }
    }

    /// <summary>
    /// One account on the pay bill page.
    /// </summary>
    public class PayItem
    {
        public string AccountNumber { get; set; }
        public string AccountHeader { get; set; }
        public string FullName { get; set; }
        public string AccountAddress { get; set; }
    }
}
