// The phone stand-in (host) for running the NorleNia app on this machine: a console program that
// starts the app on PhoneHost (PhonePlatform.cs: the platform's part, no renderers) and lets a
// person or a script use it by text commands, one a line on standard input:
//     printf 'type User name bob\ntap Sign In\n' | dotnet run --project stubs/Phone
// Each command is echoed ("> tap Sign In"), carried out once the app is idle, and the screen is
// printed when the app is idle again. End of input or `quit` ends the run with exit code 0; an
// exception reaching the UI thread is printed as "[crash] ..." and ends it with exit code 1, as the
// app would crash on a phone.
using System;
using System.Threading.Tasks;

namespace NorleNia.Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // an exception on any other thread ends the process as it would on a phone; say so first
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Console.WriteLine("[crash] " + e.ExceptionObject);

            // "--dark" starts the phone with its dark theme setting, as a phone's settings would.
            if (Array.IndexOf(args, "--dark") >= 0)
                PhoneHost.RequestedTheme = Xamarin.Forms.OSAppTheme.Dark;

            PhoneHost host;
            try
            {
                host = PhoneHost.Start(() => new NorleNia.App());
            }
            catch (PhoneCrashException e)
            {
                Console.WriteLine("[crash] " + e.AppException);
                return 1;
            }

            Console.WriteLine(PhoneHost.CommandHelp);
            Console.WriteLine(host.Screen());

            while (true)
            {
                // read the next line, but notice a crash that happens while waiting for it
                var read = Task.Run(() => Console.In.ReadLine());
                if (Task.WaitAny(read, host.WhenCrashed) == 1)
                {
                    Console.WriteLine("[crash] " + host.Crash);
                    return 1;
                }
                string line = read.Result;
                if (line == null)
                    break;                       // end of input
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;                    // blank lines and comments in scripts
                Console.WriteLine("> " + line);
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase) || line.Equals("exit", StringComparison.OrdinalIgnoreCase))
                    break;
                try
                {
                    Console.WriteLine(host.Run(line));
                }
                catch (PhoneCrashException e)
                {
                    Console.WriteLine("[crash] " + e.AppException);
                    return 1;
                }
                if (host.QuitRequested)
                    break;                       // the app quit itself
            }
            host.Dispose();
            return 0;
        }
    }
}
