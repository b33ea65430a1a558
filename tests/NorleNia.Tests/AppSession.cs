using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using NorleNia.Helpers;
using NorleNia.Phone;
using NorleNia.Server;
using Xamarin.Forms;

// The app keeps its state in statics, so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NorleNia.Tests;

/// <summary>
/// One test's world: a fresh service replacement (its data changed as the test asks) with
/// VarCode's service addresses pointed at it, the app started on the phone stand-in, and the
/// console, where the phone's browser and dialer write, captured.
/// </summary>
public abstract class AppSession : IDisposable
{
    const string Service = "http://localhost:5091/";
    WebApplication server;
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter Opened = new();
    protected readonly PhoneHost Phone;

    protected AppSession(OSAppTheme theme = OSAppTheme.Light)
    {
        server = StartServer(_ => { });
        VarCode.AppUrl = Service + "ats";
        VarCode.SEDCFee = Service + "fee";
        VarCode.Mailurl = Service + "mail";

        Console.SetOut(Opened);
        PhoneHost.RequestedTheme = theme;
        Phone = PhoneHost.Start(() => new App());
    }

    static WebApplication StartServer(Action<JsonNode> changeData)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        changeData(data);
        var file = Path.GetTempFileName();
        File.WriteAllText(file, data.ToJsonString());
        var started = ServiceReplacement.Build(Service.TrimEnd('/'), file);
        started.StartAsync().GetAwaiter().GetResult();
        return started;
    }

    /// <summary>Restarts the service replacement with its data changed, before the app calls it.</summary>
    protected void ChangeData(Action<JsonNode> change)
    {
        StopServer();
        server = StartServer(change);
    }

    void StopServer()
    {
        server.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)server).Dispose();
    }

    /// <summary>Runs the commands as typed on the phone and returns the last screen.</summary>
    protected string Run(params string[] commands)
    {
        string screen = Phone.Screen();
        foreach (var command in commands)
            screen = Phone.Run(command);
        return screen;
    }

    protected string SignIn(string email = "jane@example.com", string password = "Power123") =>
        Run($"type Email {email}", $"type Password {password}", "tap Sign In");

    /// <summary>A service at <paramref name="url"/> that answers its first call with <paramref name="reply"/>.</summary>
    protected static System.Net.HttpListener AnswerOnce(string url, string reply)
    {
        var service = new System.Net.HttpListener();
        service.Prefixes.Add(url);
        service.Start();
        _ = Task.Run(async () =>
        {
            var call = await service.GetContextAsync();
            call.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(reply));
            call.Response.Close();
        });
        return service;
    }

    protected static string Stored(string key) => Xamarin.Essentials.SecureStorage.GetAsync(key).Result;

    public void Dispose()
    {
        Phone.Dispose();
        Console.SetOut(console);
        StopServer();
    }
}
