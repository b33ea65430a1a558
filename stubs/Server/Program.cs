// Stand-in for the utility's account, payment-fee and mail services that the NorleNia app calls;
// a replacement written so the app can be run and tested here. Every reply is computed from the
// request and data.json; nothing else (portal, bill or usage pages) is served.
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace NorleNia.Server;

internal static class Program
{
    private static void Main(string[] args)
    {
        string url = args.Length > 0 ? args[0] : "http://localhost:5080";
        Console.WriteLine($"[server] listening on {url}");
        ServiceReplacement.Build(url, Path.Combine(AppContext.BaseDirectory, "data.json")).Run();
    }
}

public static class ServiceReplacement
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The order of the accountDetails reply; "ssn" comes from the account itself.
    private static readonly string[] DetailFields =
    {
        "AllowIVRCutoffPayment", "disconnectFlag", "delinquentFlag", "draftFlag", "cutoffListFlag",
        "balance", "pastDueAmount", "lastBillDueDate", "lastPaymentAmount", "lastPaymentDate",
        "PotentialCutoffDate", "isPrepaidYN", "prepaidBalance", "timeExtensionEligibleYN", "ssn",
        "minPrepayPaymentAmount", "CutoffAmount", "reconnectFee", "reconnectTotal", "NoMoreChecks",
    };

    /// <summary>Builds (does not start) the service on <paramref name="url"/> with fresh data from <paramref name="dataFile"/>.</summary>
    public static WebApplication Build(string url, string dataFile)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), options);
        var state = new State { Data = data };

        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapPost("/ats", async (HttpRequest request) =>
        {
            var keys = await ReadKeys(request);
            if (keys == null) return Results.BadRequest("body must be a JSON object");
            string action = Key(keys, "ATSkey12");
            var root = new XElement(XmlConvert.EncodeLocalName(action + "Response"));
            string note;
            lock (state) note = Ats(state, action, keys, root);
            Console.WriteLine($"[server] {action} {note}");
            return Results.Text(root.ToString(SaveOptions.DisableFormatting), "text/xml");
        });

        app.MapPost("/fee", async (HttpRequest request) =>
        {
            var keys = await ReadKeys(request);
            if (keys == null) return Results.BadRequest("body must be a JSON object");
            string amountText = Key(keys, "ATSkey2");
            if (!decimal.TryParse(amountText, NumberStyles.Number, Inv, out decimal amount))
            {
                Console.WriteLine($"[server] fee '{amountText}' -> statuscode 500");
                return Results.Json(new Dictionary<string, string> { ["statuscode"] = "500" });
            }
            decimal fee = Math.Max(amount * data.Fee.Percent / 100m, data.Fee.Minimum);
            string feeText = Math.Round(fee, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);
            Console.WriteLine($"[server] fee {amountText} -> {feeText}");
            return Results.Json(new Dictionary<string, string> { ["statuscode"] = "200", ["ConvenienceFee"] = feeText });
        });

        app.MapPost("/mail", async (HttpRequest request) =>
        {
            var keys = await ReadKeys(request);
            if (keys == null) return Results.BadRequest("body must be a JSON object");
            int id;
            lock (state)
            {
                id = ++state.LastMessageId;
                state.Mails.Add(new Mail(id, DateTime.Now, keys));
            }
            Console.WriteLine($"[server] mail {Key(keys, "Mailkey16")} -> messageId {id}");
            return Results.Json(new Dictionary<string, string> { ["status"] = "sent", ["messageId"] = id.ToString(Inv) });
        });

        return app;
    }

    // Fills the reply root for one /ats action and returns a short note for the console.
    private static string Ats(State state, string action, Dictionary<string, string> keys, XElement root)
    {
        Data data = state.Data;
        string key1 = Key(keys, "ATSkey1");
        data.Accounts.TryGetValue(key1, out Account account);
        DateTime today = DateTime.Today;

        switch (action)
        {
            case "isMaint":
                root.Add(new XElement("isMaint", data.Maintenance ? "TRUE" : "FALSE"));
                return data.Maintenance ? "-> TRUE" : "-> FALSE";

            case "validateOALogin":
            {
                var user = data.Users.FirstOrDefault(u =>
                    string.Equals(u.Email, key1, StringComparison.OrdinalIgnoreCase) && u.Password == Key(keys, "ATSkey2"));
                if (user == null) return $"{key1} -> no match";
                root.Add(new XElement("sessionGuid", Guid.NewGuid()),
                    new XElement("companyName", data.Company.Name),
                    new XElement("companyPhone1", data.Company.Phone1),
                    new XElement("utilityPhone", data.Company.UtilityPhone),
                    new XElement("emailAddress", data.Company.Email));
                foreach (string number in user.Accounts)
                {
                    if (!data.Accounts.TryGetValue(number, out Account a)) continue;
                    root.Add(new XElement("accountNumber", number),
                        new XElement("firstName", a.FirstName),
                        new XElement("lastName", a.LastName),
                        new XElement("completeAddress", a.Address),
                        new XElement("completePhoneNumber", a.Phone),
                        new XElement("accountType", a.AccountType),
                        new XElement("meterNumber", a.MeterNumber),
                        new XElement("serviceType", a.ServiceType),
                        new XElement("outageEligible", a.OutageEligible));
                }
                foreach (var item in data.News.OrderBy(n => n.Date, StringComparer.Ordinal))
                    root.Add(new XElement("newsHeader", item.Header), new XElement("newsText", item.Text));
                return $"{key1} -> ok, {user.Accounts.Count} account(s)";
            }

            case "accountDetails":
                if (account == null) return $"{key1} -> unknown account";
                foreach (string field in DetailFields)
                {
                    string value = field == "ssn" ? account.Ssn : account.Details.GetValueOrDefault(field, "");
                    root.Add(new XElement(field, value));
                }
                return $"{key1} -> balance {account.Details.GetValueOrDefault("balance")}";

            case "getMonthlyUsageByAccount":
            {
                if (account == null) return $"{key1} -> unknown account";
                var firstOfMonth = new DateTime(today.Year, today.Month, 1);
                var readings = account.Readings
                    .Select(r => (Date: firstOfMonth.AddMonths(-r.MonthsAgo), r.Usage, r.ReadingClass))
                    .OrderByDescending(r => r.Date);
                foreach (var r in readings)
                    root.Add(new XElement("readingDate", r.Date.ToString("yyyy-MM-dd", Inv)),
                        new XElement("usage", r.Usage.ToString("0.00", Inv)),
                        new XElement("readingClass", r.ReadingClass));
                return $"{key1} -> {account.Readings.Count} reading(s)";
            }

            case "getBillingHistory":
            {
                if (account == null) return $"{key1} -> unknown account";
                if (!TryDate(Key(keys, "ATSkey2"), out DateTime to) || !TryDate(Key(keys, "ATSkey3"), out DateTime from))
                    return $"{key1} -> bad dates";
                if (from > to) (from, to) = (to, from);
                var bills = account.Bills
                    .Select(b => (Date: today.AddDays(-b.DaysAgo), b.Path))
                    .Where(b => b.Date >= from && b.Date <= to)
                    .OrderByDescending(b => b.Date)
                    .ToList();
                foreach (var b in bills) root.Add(new XElement("BILLVIEWURL", b.Path));
                return $"{key1} -> {bills.Count} bill(s)";
            }

            case "getOpenUsageURL":
                if (string.IsNullOrEmpty(account?.UsageUrl)) return $"{key1} -> no usage URL";
                root.Add(new XElement("usageURL", account.UsageUrl));
                return $"{key1} -> {account.UsageUrl}";

            case "reportOutage":
            {
                if (account == null) return $"{key1} -> unknown account";
                int callId = ++state.LastCallId;
                state.Outages.Add(new Outage(callId, key1, Key(keys, "ATSkey2"), Key(keys, "ATSkey3"), DateTime.Now));
                root.Add(new XElement("callId", callId));
                return $"{key1} '{Key(keys, "ATSkey2")}' code {Key(keys, "ATSkey3")} -> callId {callId}";
            }

            case "getRegistrationSecretQuestions":
                foreach (string question in data.SecretQuestions) root.Add(new XElement("secretQuestionDesc", question));
                return $"-> {data.SecretQuestions.Count} question(s)";

            case "registerOAUser":
            {
                string email = Key(keys, "ATSkey5");
                string failure =
                    account == null ? "The account number was not found." :
                    account.Ssn != Key(keys, "ATSkey2") ? "The last four digits of the SSN do not match our records." :
                    string.IsNullOrWhiteSpace(email) ? "An email address is required." :
                    data.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
                        ? "That email address is already registered." : null;
                if (failure != null)
                {
                    root.Add(new XElement("status", "Failed"), new XElement("statusMsg", failure));
                    return $"{key1} {email} -> Failed: {failure}";
                }
                int.TryParse(Key(keys, "ATSkey4"), NumberStyles.Integer, Inv, out int questionId);
                data.Users.Add(new User
                {
                    Email = email, Password = Key(keys, "ATSkey6"), Accounts = new List<string> { key1 },
                    QuestionId = questionId, Answer = Key(keys, "ATSkey3"),
                });
                root.Add(new XElement("status", "Success"), new XElement("statusMsg", $"User {email} registered for account {key1}."));
                return $"{key1} {email} question {questionId} -> Success";
            }

            default:
                return "-> unknown action, empty reply";
        }
    }

    // Reads the request body as a flat JSON object; non-string values are kept as their JSON text.
    private static async Task<Dictionary<string, string>> ReadKeys(HttpRequest request)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var keys = new Dictionary<string, string>();
            foreach (var p in doc.RootElement.EnumerateObject())
                keys[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            return keys;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Key(Dictionary<string, string> keys, string name) =>
        keys.TryGetValue(name, out string value) && value != null ? value : "";

    private static bool TryDate(string text, out DateTime date) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out date)
        || DateTime.TryParse(text, Inv, DateTimeStyles.None, out date);

    // What one built app knows and has been told; guarded by lock(state).
    private sealed class State
    {
        public Data Data;
        public int LastCallId = 5000;
        public int LastMessageId;
        public readonly List<Outage> Outages = new();
        public readonly List<Mail> Mails = new();
    }

    private sealed record Outage(int CallId, string Account, string Problem, string Code, DateTime Time);
    private sealed record Mail(int MessageId, DateTime Time, Dictionary<string, string> Keys);

    // The shape of data.json.
    private sealed class Data
    {
        public Company Company { get; set; }
        public bool Maintenance { get; set; }
        public FeeRule Fee { get; set; }
        public List<string> SecretQuestions { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public Dictionary<string, Account> Accounts { get; set; } = new();
        public List<NewsItem> News { get; set; } = new();
    }

    private sealed class Company
    {
        public string Name { get; set; }
        public string Phone1 { get; set; }
        public string UtilityPhone { get; set; }
        public string Email { get; set; }
    }

    private sealed class FeeRule
    {
        public decimal Percent { get; set; }
        public decimal Minimum { get; set; }
    }

    private sealed class User
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public List<string> Accounts { get; set; } = new();
        public int QuestionId { get; set; }
        public string Answer { get; set; }
    }

    private sealed class Account
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string AccountType { get; set; }
        public string MeterNumber { get; set; }
        public string ServiceType { get; set; }
        public string OutageEligible { get; set; }
        public string Ssn { get; set; }
        public Dictionary<string, string> Details { get; set; } = new();
        public List<Reading> Readings { get; set; } = new();
        public List<Bill> Bills { get; set; } = new();
        public string UsageUrl { get; set; }
    }

    private sealed class Reading
    {
        public int MonthsAgo { get; set; }
        public decimal Usage { get; set; }
        public string ReadingClass { get; set; }
    }

    private sealed class Bill
    {
        public int DaysAgo { get; set; }
        public string Path { get; set; }
    }

    private sealed class NewsItem
    {
        public string Date { get; set; }
        public string Header { get; set; }
        public string Text { get; set; }
    }
}
