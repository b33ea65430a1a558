using System.Collections.Generic;

namespace NorleNia.Helpers
{
    /// <summary>
    /// The utility's names, service addresses and limits shared by the pages. The addresses point
    /// at this machine, where stubs/Server stands in for the utility's services.
    /// </summary>
    public static class VarCode
    {
        public static string UtilityName = "Norle Electric Cooperative";
        public static string AppUrl = "http://localhost:5080/ats";
        public static string SEDCFee = "http://localhost:5080/fee";
        public static string Mailurl = "http://localhost:5080/mail";
        public static string BaseUrl = "http://localhost:5080/";
        public static string LoginURL = "http://localhost:5080/portal?session=";
        public static string NotificationURL = "http://localhost:5080/notifications?session=";
        public static string OutageUrl = "http://localhost:5080/outagemap";
        public static string ContactNumber = "tel:5555550100";
        public static decimal MaxPayment = 3000;
        public static List<string> OutageLabel = new List<string> { "No Power", "Partial Power", "Flickering Lights", "Line Down" };
        public static string ViewBill = "true";
    }
}
