// Stand-in for Xamarin.Essentials: the served package's netstandard build throws for every device
// API this app calls, so this holds just the called members. Storage is kept in memory; the
// dialer and the browser write the address the phone would open to the console.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly ConcurrentDictionary<string, string> store = new ConcurrentDictionary<string, string>();

        public static Task<string> GetAsync(string key) =>
            Task.FromResult(store.TryGetValue(key, out var value) ? value : null);

        public static Task SetAsync(string key, string value)
        {
            store[key] = value;
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task<bool> TryOpenAsync(string uri)
        {
            Console.WriteLine("[phone opens] " + uri);
            return Task.FromResult(true);
        }
    }

    public static class Browser
    {
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            Console.WriteLine("[browser opens] " + uri.AbsoluteUri);
            return Task.FromResult(true);
        }
    }

    public enum BrowserLaunchMode { SystemPreferred, External }

    public enum BrowserTitleMode { Default, Show, Hide }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }
        public BrowserTitleMode TitleMode { get; set; }
        public System.Drawing.Color? PreferredToolbarColor { get; set; }
        public System.Drawing.Color? PreferredControlColor { get; set; }
    }

    public struct DevicePlatform
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }
}
