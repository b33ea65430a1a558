using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using NorleNia.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NorleNia {
    
    
    [Xamarin.Forms.Xaml.XamlFilePathAttribute("/Users/Velbefen/Projects/NorleNia/NorleNia/Pages/LoadingPage3.xaml")]
    public partial class LoadingPage3 : Xamarin.Forms.ContentPage {
        
        public static string Balance;
        
        public static string DueDate;
        
        public static string PaymentDate;
        
        public static string LastPayment;
        
        public static string CODate;
        
        public static string PrepaidBalance;
        
        public static string PastDueAmount;
        
        public static string TotalAmount;
        
        public static string IsPrepaid;
        
        public static string disconnectFlag;

        public static string disconnectFlagYN;

        public static string statuscode = "";

        public static string sessionGuid;

        public static string delinquentFlag;

        public System.Text.StringBuilder sb;

        public static string callId;

        public static decimal pastDueValue;

        public static decimal balanceValue;

        public static string timeExtensionEligibleYN;

        public static string AllowIVRCutoffPayment;

        public static string cutoffListYN;

        public static string reconnectTotalFeeDEC;

        public static string reconnectFeeDEC;

        public static string isPrepaidYN;

        public static string prepaidBalanceDEC;

        public static string cutOffAmountDEC;

        public static string LastFourOfssn;

        public static string echecksYN;

        public static string minPrepayPaymentAmountDEC;

        private string ATSID1;

        private string ATSID2;

        private string ATSID3;

        private string ATSID4;

        private string ATSID5;

        private string ATSID6;

        private string ATSID7;

        private string ATSID8;

        private string ATSID9;

        private string ATSID10;

        private string ATSID11;

        private string ATSID12;

        private string ATSID13;

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.StackLayout Activity;
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.ActivityIndicator activityIndicator;

        public string temp1 = " ";

        public string temp2 = " ";
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(LoadingPage3));
            Activity = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "Activity");
            activityIndicator = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ActivityIndicator>(this, "activityIndicator");
        }

        public LoadingPage3() {
            this.InitializeComponent();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await SecureStorage.SetAsync("SoapAction", "isMaint");
                ATSCallSelection();


            });

        }
        private async void MaintReturn()
        {

            await SecureStorage.SetAsync("SoapAction", "accountDetails");
            ATSCallSelection();
        }
        private async void UpdateObjectValues()
        {
            if (string.IsNullOrEmpty(TotalAmount))
            {
                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                // Clear the navigation stack
                foreach (var p in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(p);
                }
            }
            else
            {
                // PayNow0 reads the account's figures from NewDashBoard's fields.
                NewDashBoard.TotalAmount = TotalAmount;
                NewDashBoard.PastDueAmount = PastDueAmount;
                NewDashBoard.isPrepaidYN = isPrepaidYN;
                NewDashBoard.prepaidBalanceDEC = prepaidBalanceDEC;
                NewDashBoard.minPrepayPaymentAmountDEC = minPrepayPaymentAmountDEC;
                NewDashBoard.disconnectFlag = disconnectFlag;
                NewDashBoard.AllowIVRCutoffPayment = AllowIVRCutoffPayment;
                NewDashBoard.cutoffListYN = cutoffListYN;
                await Navigation.PushAsync(new PayNow0(), false);
                Navigation.RemovePage(this);
            }

        }
        private async void ATSCallSelection()
        {
            string Action = await SecureStorage.GetAsync("SoapAction");
            string TestorLive = await SecureStorage.GetAsync("TestorLive");

            string LoginIdentifier = await SecureStorage.GetAsync("Identifier0");
            if (Action != null)
                switch (Action)
                {

                    case "accountDetails":

                        ATSID1 = LoginIdentifier;
                        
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
                        ATSID13 = TestorLive;
                        await ATSConnection();
                        break;


                    case "isMaint":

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
                        ATSID13 = TestorLive;
                        await ATSConnection();
                        break;

                    default:

                        await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                        await Navigation.PushAsync(new MenuPage(), false);
                        // Clear the navigation stack
                        foreach (var p in Navigation.NavigationStack.ToList())
                        {
                            Navigation.RemovePage(p);
                        }
                        break;

                }
            else
            {

               await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                // Clear the navigation stack
                foreach (var p in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(p);
                }

            }
        }

        private async Task<string> ATSConnection()

        {
           //construct json with provided data 
            var json = "{\"ATSkey1\":\"" + ATSID1 +
                     "\",\"ATSkey2\":\"" + ATSID2 +
                     "\",\"ATSkey3\":\"" + ATSID3 +
                     "\",\"ATSkey4\":\"" + ATSID4 +
                     "\",\"ATSkey5\":\"" + ATSID5 +
                     "\",\"ATSkey6\":\"" + ATSID6 +
                     "\",\"ATSkey7\":\"" + ATSID7 +
                     "\",\"ATSkey8\":\"" + ATSID8 +
                     "\",\"ATSkey9\":\"" + ATSID9 +
                     "\",\"ATSkey10\":\"" + ATSID10 +
                     "\",\"ATSkey11\":\"" + ATSID11 +
                     "\",\"ATSkey12\":\"" + ATSID12 +
                     "\",\"ATSkey13\":\"" + ATSID13 + "\"}";


        
             string Url = VarCode.AppUrl;

            string Action = await SecureStorage.GetAsync("SoapAction");


            using (var httpClient = new HttpClient())

            {
                string content = null;


                try
                {

                    // Call asynchronous network methods in a try/catch block to handle exceptions

                    var response = await httpClient.PostAsync(Url, new StringContent(json, Encoding.UTF8, "application/json"));
                    

                    response.EnsureSuccessStatusCode();
                  

                    content = await response.Content.ReadAsStringAsync();


                    if (Action != null)

                    
                        switch (Action)

                        {
                            

                            case "accountDetails":

                                CallaccountDetails(content);
                                httpClient.Dispose();
                                break;


                            case "isMaint":
                                CallisMaint(content);

                                httpClient.Dispose();
                                break;

                            default:

                                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                                await Navigation.PushAsync(new MenuPage(), false);
                                // Clear the navigation stack
                                foreach (var p in Navigation.NavigationStack.ToList())
                                {
                                    Navigation.RemovePage(p);
                                }

                                httpClient.Dispose();
                                content = null;
                                break;


                        }
                    else

                    {

                        await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                        await Navigation.PushAsync(new MenuPage(), false);
                        // Clear the navigation stack
                        foreach (var p in Navigation.NavigationStack.ToList())
                        {
                            Navigation.RemovePage(p);
                        }

                        httpClient.Dispose();
                        content = null;

                    }
                   

                }catch (Exception)
                {

                    await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                    await Navigation.PushAsync(new MenuPage(), false);
                    // Clear the navigation stack
                    foreach (var p in Navigation.NavigationStack.ToList())
                    {
                        Navigation.RemovePage(p);
                    }

                    httpClient.Dispose();
                    content = null;

                }

                IsBusy = false;
                return content;
            }
        }

        private async void CallisMaint(string content)

        {
            try
            {

                XmlReader xmlReader = XmlReader.Create(new StringReader(content));

                while (xmlReader.Read())
                {

                    if ((xmlReader.Name.Equals("isMaint")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                       string maintFlag = xmlReader.ReadString();
                        await SecureStorage.SetAsync("isMaint", maintFlag);
                        break;
                    }
                    if (xmlReader.EOF)
                        break;
                }


                string storedMaintFlag = await SecureStorage.GetAsync("isMaint");

                if ((string.IsNullOrEmpty(storedMaintFlag)) || (storedMaintFlag != "FALSE"))
                {

                    
                    content = null;

                    await DisplayAlert("Error", "Our servers are currently under maintenance!  Please try logging into the app again in a few minutes.", "Ok");

                    await Navigation.PushAsync(new MenuPage(), false);

                    // Clear the navigation stack
                    foreach (var p in Navigation.NavigationStack.ToList())
                    {
                        Navigation.RemovePage(p);
                    }

                    return;
                }

                content = null;
                MaintReturn();
            }
            catch (System.Xml.XmlException)
            {

                content = null;



                await DisplayAlert("Error", "Our servers are currently under maintenance!  Please try logging into the app again in a few minutes.", "Ok");

                await Navigation.PushAsync(new MenuPage(), false);

                // Clear the navigation stack
                foreach (var p in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(p);
                }

            }
        }
        
        private async void CallaccountDetails(string content)
        {
            try
            {
                XmlReader xmlReader = XmlReader.Create(new StringReader(content));

                while (xmlReader.Read())

                {
                    // attempts to get specific segments from the XML response

                    if ((xmlReader.Name.Equals("AllowIVRCutoffPayment")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        AllowIVRCutoffPayment = xmlReader.ReadString();

                    }
                    if ((xmlReader.Name.Equals("draftFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        NewDashBoard.draftFlag = xmlReader.ReadString();
                    }
                    if ((xmlReader.Name.Equals("disconnectFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        disconnectFlag = xmlReader.ReadString();
                        disconnectFlagYN = disconnectFlag;
                       

                    }
                    if ((xmlReader.Name.Equals("delinquentFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        delinquentFlag = xmlReader.ReadString();

                    }
                    if ((xmlReader.Name.Equals("cutoffListFlag")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        cutoffListYN = xmlReader.ReadString();

                    }

                    if ((xmlReader.Name.Equals("balance")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        balanceValue = Decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency);
                        Balance = balanceValue.ToString("0.00");
                    }

                    if ((xmlReader.Name.Equals("pastDueAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        pastDueValue = Decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency);
                        PastDueAmount = pastDueValue.ToString("0.00");

                        if (balanceValue == pastDueValue)
                        {
                            TotalAmount = pastDueValue.ToString("0.00");
                        }
                        else
                           if (Balance == "0.00" && PastDueAmount != "0.00")
                        {
                            TotalAmount = pastDueValue.ToString("0.00");
                        }
                        else
                        {
                            TotalAmount = Balance;
                        }
                    }
                    if ((xmlReader.Name.Equals("lastBillDueDate")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        DueDate = xmlReader.ReadString();
                        DueDate = dateFormatter(DueDate);
                    }
                    if ((xmlReader.Name.Equals("lastPaymentAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        LastPayment = Decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency).ToString("0.00");

                    }

                    if ((xmlReader.Name.Equals("lastPaymentDate")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        PaymentDate = xmlReader.ReadString();
                        PaymentDate = dateFormatter(PaymentDate);

                    }
                    if ((xmlReader.Name.Equals("PotentialCutoffDate")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {
                        CODate = xmlReader.ReadString();
                        CODate = dateFormatter(CODate);

                    }


                    if ((xmlReader.Name.Equals("isPrepaidYN")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        IsPrepaid = xmlReader.ReadString();

                        isPrepaidYN = IsPrepaid;

                    }
                    if ((xmlReader.Name.Equals("prepaidBalance")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        PrepaidBalance = Decimal.Parse(xmlReader.ReadString(), NumberStyles.Currency).ToString("0.00");

                        prepaidBalanceDEC = PrepaidBalance;

                        if (IsPrepaid == "Y")
                        {

                            TotalAmount = PrepaidBalance;


                        }

                    }
                    
                   
                    if ((xmlReader.Name.Equals("timeExtensionEligibleYN")) && (xmlReader.NodeType == XmlNodeType.Element))

                    {

                        timeExtensionEligibleYN = xmlReader.ReadString();

                    }

                    if ((xmlReader.Name.Equals("ssn")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        LastFourOfssn = xmlReader.ReadString();

                    }
                    if ((xmlReader.Name.Equals("minPrepayPaymentAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        minPrepayPaymentAmountDEC = xmlReader.ReadString();

                    }
                    //cut-Off fields


                    if ((xmlReader.Name.Equals("CutoffAmount")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        cutOffAmountDEC = xmlReader.ReadString();

                    }
                    if ((xmlReader.Name.Equals("reconnectFee")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        reconnectFeeDEC = xmlReader.ReadString();

                    }
                    if ((xmlReader.Name.Equals("reconnectTotal")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        reconnectTotalFeeDEC = xmlReader.ReadString();

                    }
                    if ((xmlReader.Name.Equals("NoMoreChecks")) && (xmlReader.NodeType == XmlNodeType.Element))
                    {

                        echecksYN = xmlReader.ReadString();

                    }

                    if (xmlReader.EOF)
                        break;
                }

                if (string.IsNullOrEmpty(AllowIVRCutoffPayment))
                {
                    AllowIVRCutoffPayment = " ";
                }
                if (string.IsNullOrEmpty(disconnectFlag))
                {
                    disconnectFlag = " ";
                }
                if (string.IsNullOrEmpty(delinquentFlag))
                {
                    delinquentFlag = " ";
                }
                if (string.IsNullOrEmpty(cutoffListYN))
                {
                    cutoffListYN = " ";
                }
                if (string.IsNullOrEmpty(Balance))
                {
                    Balance = " ";
                }
                if (string.IsNullOrEmpty(DueDate))
                {
                    DueDate = " ";
                }
                if (string.IsNullOrEmpty(LastPayment))
                {
                    LastPayment = " ";
                }
                if (string.IsNullOrEmpty(PaymentDate))
                {
                    PaymentDate = " ";
                }
                if (string.IsNullOrEmpty(CODate))
                {
                    CODate = " ";
                }
                if (string.IsNullOrEmpty(isPrepaidYN))
                {
                    isPrepaidYN = " ";
                    IsPrepaid = " ";
                }
                if (string.IsNullOrEmpty(timeExtensionEligibleYN))
                {
                    timeExtensionEligibleYN = " ";
                }
                if (string.IsNullOrEmpty(LastFourOfssn))
                {
                    LastFourOfssn = " ";
                }
                if (string.IsNullOrEmpty(minPrepayPaymentAmountDEC))
                {
                    minPrepayPaymentAmountDEC = " ";
                }
                if (string.IsNullOrEmpty(cutOffAmountDEC)) { 
                    cutOffAmountDEC = " ";
                }
                if (string.IsNullOrEmpty(reconnectFeeDEC))
                {
                    reconnectFeeDEC = " ";
                }
                if (string.IsNullOrEmpty(reconnectTotalFeeDEC))
                {
                    reconnectTotalFeeDEC = " ";
                }
                if (string.IsNullOrEmpty(echecksYN))
                {
                    echecksYN = " ";
                }
                UpdateObjectValues();

                content = null;

            }
            catch (Exception)
            {

                content = null;

                await DisplayAlert("Alert", "There was a problem processing your request. Please check your network connection and try your request again", "Ok");
                await Navigation.PushAsync(new MenuPage(), false);
                // Clear the navigation stack
                foreach (var p in Navigation.NavigationStack.ToList())
                {
                    Navigation.RemovePage(p);
                }


            }
        }

             string dateFormatter(string inputString)
        {

            string yearReformatted = inputString.Substring(0, 4);

            string monthReformatted = inputString.Substring(5, 2);

            string dayReformatted = inputString.Substring(8, 2);

            return monthReformatted + "/" + dayReformatted + "/" + yearReformatted;
        }
   


   }

   
}
