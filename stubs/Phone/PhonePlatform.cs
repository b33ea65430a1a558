// The phone stand-in (host) for running the NorleNia app on this machine, where no Xamarin.Forms
// platform (Android/iOS renderers) exists. It does the platform's part only, for what this app uses:
//   - a dedicated UI thread with its own SynchronizationContext, set as Device.PlatformServices
//     (BeginInvokeOnMainThread, RuntimePlatform "Android", ...);
//   - marks every page that is shown as platform-enabled (so DisplayAlert/DisplayActionSheet fire)
//     and sends Appearing/Disappearing as pages come and go, as a phone would;
//   - catches the alert / action-sheet messages and keeps them until answered;
//   - prints the visible page as text and carries out text commands (type, tap, select, pick,
//     answer, back, menu) the way a finger would;
//   - waits until the app is idle (UI queue empty, no HTTP request in flight, no async handler
//     still running unless a dialog waits for an answer) before printing;
//   - treats an exception reaching the UI thread as a crash of the app.
// It knows the pages and views the app has: NavigationPage, MasterDetailPage, ContentPage,
// StackLayout/ScrollView (any layout), Label, Entry, Picker, Button, ActivityIndicator, ListView
// with TextCell or ViewCell rows, and the Microcharts chart view.
// Program.cs drives it from standard input; tests can use PhoneHost directly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace NorleNia.Phone
{
    /// <summary>The app crashed: an exception reached the UI thread.</summary>
    public sealed class PhoneCrashException : Exception
    {
        public PhoneCrashException(Exception appException)
            : base("The app crashed: " + appException.GetType().FullName + ": " + appException.Message, appException)
        {
            AppException = appException;
        }

        /// <summary>The exception that reached the UI thread.</summary>
        public Exception AppException { get; }
    }

    /// <summary>An alert or action sheet the app shows and that waits for an answer.</summary>
    internal sealed class PhoneDialog
    {
        /// <summary>As shown, e.g. ALERT Title: message [Yes] [No] or ACTION SHEET Title: [Cancel] [No Power].</summary>
        public readonly string Text;
        public readonly List<string> Buttons;
        /// <summary>Gives the app the button chosen, or null when the dialog is dismissed.</summary>
        public readonly Action<string> Close;

        public PhoneDialog(string kind, string title, string message, List<string> buttons, Action<string> close)
        {
            Text = kind + " " + (title ?? "") + ":" + (string.IsNullOrEmpty(message) ? "" : " " + message) +
                   string.Concat(buttons.Select(b => " [" + b + "]"));
            Buttons = buttons;
            Close = close;
        }
    }

    /// <summary>
    /// The phone: hosts one Xamarin.Forms Application on its own UI thread and lets a script use it
    /// by text commands. One host at a time per process (Xamarin.Forms keeps global state).
    /// </summary>
    public sealed class PhoneHost : IDisposable
    {
        public const string CommandHelp =
            "commands: type <entry> <text> | tap <text> [row] | select <row> | pick [picker] <item> | " +
            "answer <button> | back | menu | screen | help | quit";

        static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(80);   // the app stays idle this long before a screen is taken
        static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(15);        // then the screen is taken anyway
        static PhoneHost s_current;

        readonly UiThread _ui = new UiThread();
        readonly HttpWatch _http = HttpWatch.Instance;   // counting from before the app starts
        readonly List<PhoneDialog> _dialogs = new List<PhoneDialog>();
        readonly List<string> _notes = new List<string>();
        List<Page> _appeared = new List<Page>();   // pages that got Appearing, root first
        bool _disposed;

        PhoneHost()
        {
            _ui.AfterQueueDrained = PlatformPass;
        }

        /// <summary>The light or dark theme the phone's settings ask apps for.</summary>
        public static OSAppTheme RequestedTheme { get; set; } = OSAppTheme.Light;

        /// <summary>The exception that crashed the app, or null.</summary>
        public Exception Crash => _ui.Crash;

        /// <summary>Completes with the exception when the app crashes.</summary>
        public Task<Exception> WhenCrashed => _ui.CrashTask;

        /// <summary>`quit` was given (or the app asked to quit).</summary>
        public bool QuitRequested { get; internal set; }

        /// <summary>The page now shown (leaf of the visible chain).</summary>
        public Page VisiblePage => OnUiThread(() => Screens.VisibleChain(App).LastOrDefault());

        internal Application App { get; private set; }

        /// <summary>
        /// Starts the phone: installs the platform services, creates the app on the UI thread
        /// (Application.Current = makeApp()), starts it and waits until it is idle.
        /// Throws PhoneCrashException if the app crashes while starting.
        /// </summary>
        public static PhoneHost Start(Func<Application> makeApp)
        {
            if (makeApp == null) throw new ArgumentNullException(nameof(makeApp));
            s_current?.Dispose();

            var host = new PhoneHost();
            s_current = host;
            Device.PlatformServices = new PhonePlatformServices(host._ui, host);
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlags(new List<string>());
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new PhoneSystemResources());

            // DisplayAlert answers true for its accept button; DisplayActionSheet answers the button's text
            MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, a) => host.AddDialog(new PhoneDialog(
                "ALERT", a.Title, a.Message, new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
                b => a.SetResult(b != null && b == a.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (page, a) => host.AddDialog(new PhoneDialog(
                "ACTION SHEET", a.Title, null, new[] { a.Cancel, a.Destruction }.Where(b => b != null).Concat(a.Buttons ?? Enumerable.Empty<string>()).ToList(),
                a.SetResult)));

            host._ui.Invoke(() =>
            {
                host.App = makeApp();
                Application.Current = host.App;
                host.App.SendStart();
                host.PlatformPass();
            }, appCode: true);
            host.WaitForIdle();
            host.ThrowIfCrashed();
            return host;
        }

        /// <summary>
        /// Runs one command line on the UI thread, waits until the app is idle and returns the
        /// screen text (preceded by any hint or note). Throws PhoneCrashException if the app crashed.
        /// </summary>
        public string Run(string command)
        {
            if (_ui.IsCurrent) throw new InvalidOperationException("Run waits for the UI thread: call it from another thread");
            ThrowIfCrashed();
            WaitForIdle();
            ThrowIfCrashed();
            command = (command ?? "").Trim();
            string word = command.Split(new[] { ' ', '\t' }, 2)[0].ToLowerInvariant();
            string rest = command.Substring(word.Length).Trim();
            if (word == "quit" || word == "exit")
            {
                QuitRequested = true;
                return "bye";
            }

            var sb = new StringBuilder();
            if (word != "screen" && word != "")
            {
                // pages shown since the last pass get platform-enabled / Appearing (app code may run)
                _ui.Invoke(PlatformPass, appCode: true);
                // finding what the command means is phone code (its errors are hints); doing it is app code
                string hint;
                Action act;
                try { (hint, act) = _ui.Invoke(() => Commands.Prepare(this, word, rest), appCode: false); }
                catch (Exception e) { (hint, act) = ("phone error: " + e.GetType().Name + ": " + e.Message, null); }
                if (act != null)
                {
                    try { _ui.Invoke(act, appCode: true); }
                    catch (PhoneCrashException) { }   // reported below
                }
                if (hint != null)
                    sb.AppendLine("! " + hint.Replace("\n", "\n! "));
            }
            if (!WaitForIdle())
                sb.AppendLine("! still busy after " + IdleTimeout.TotalSeconds + " s (" + BusyReason() + "); showing what is there");
            ThrowIfCrashed();
            lock (_notes)
            {
                foreach (var n in _notes) sb.AppendLine("* " + n);
                _notes.Clear();
            }
            sb.Append(Screen());
            return sb.ToString();
        }

        /// <summary>The visible page as text (page, view tree, pending dialogs).</summary>
        public string Screen()
        {
            if (_ui.Crash != null || _disposed)
                return Screens.Build(this).Text;   // UI thread is gone: best effort on this thread
            return _ui.Invoke(() => Screens.Build(this).Text, appCode: false);
        }

        /// <summary>Runs code on the UI thread and returns its result (exceptions come back to the caller).</summary>
        public T OnUiThread<T>(Func<T> f) => _ui.Invoke(f, appCode: false);

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            _ui.Stop();
            if (App != null && ReferenceEquals(Application.Current, App)) Application.ClearCurrent();
            if (ReferenceEquals(s_current, this)) s_current = null;
        }

        // ---- internals -------------------------------------------------------------------

        internal void Note(string text) { lock (_notes) _notes.Add(text); }

        void ThrowIfCrashed()
        {
            if (_ui.Crash != null) throw new PhoneCrashException(_ui.Crash);
        }

        /// <summary>Waits until the app is idle; false if IdleTimeout passed first (or the app crashed).</summary>
        bool WaitForIdle()
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (_ui.Crash != null || _disposed) return false;
                if (IsQuietNow()) return true;
                if (sw.Elapsed > IdleTimeout) return false;
                Thread.Sleep(5);
            }
        }

        bool IsQuietNow()
        {
            if (_ui.IsBusy) return false;
            if (_http.InFlight > 0) return false;
            if (_ui.AsyncOperations > 0 && PendingDialog == null) return false;
            long last = Math.Max(_ui.LastActivity, _http.LastActivity);
            return Stopwatch.GetTimestamp() - last >= (long)(QuietPeriod.TotalSeconds * Stopwatch.Frequency);
        }

        string BusyReason()
        {
            var parts = new List<string>();
            if (_ui.IsBusy) parts.Add("UI thread busy");
            if (_http.InFlight > 0) parts.Add(_http.InFlight + " HTTP request(s) in flight");
            if (_ui.AsyncOperations > 0) parts.Add(_ui.AsyncOperations + " async handler(s) still running");
            return parts.Count == 0 ? "UI kept working" : string.Join(", ", parts);
        }

        /// <summary>The topmost dialog waiting for an answer, or null.</summary>
        internal PhoneDialog PendingDialog { get { lock (_dialogs) return _dialogs.Count > 0 ? _dialogs[_dialogs.Count - 1] : null; } }

        /// <summary>All dialogs waiting for an answer, oldest first.</summary>
        internal List<PhoneDialog> PendingDialogs { get { lock (_dialogs) return _dialogs.ToList(); } }

        void AddDialog(PhoneDialog d)
        {
            lock (_dialogs) _dialogs.Add(d);
        }

        /// <summary>The action that closes the dialog with that button (null: dismissed).</summary>
        internal Action CloseDialog(PhoneDialog d, string button) => () =>
        {
            lock (_dialogs) _dialogs.Remove(d);
            d.Close(button);
        };

        /// <summary>
        /// What the platform does for shown pages: runs on the UI thread whenever its queue is
        /// drained. Every page reachable from MainPage gets IsPlatformEnabled, and pages on screen
        /// get Appearing; pages leaving it get Disappearing.
        /// </summary>
        void PlatformPass()
        {
            var app = App;
            if (app == null || !ReferenceEquals(Application.Current, app)) return;
            foreach (var p in Screens.AllPages(app))
                if (!p.IsPlatformEnabled)
                    p.IsPlatformEnabled = true;

            var shown = Screens.ShownPages(app);
            for (int i = _appeared.Count - 1; i >= 0; i--)   // leaving pages: leaf first
                if (!shown.Contains(_appeared[i]))
                    _appeared[i].SendDisappearing();
            _appeared = _appeared.Where(shown.Contains).ToList();
            foreach (var p in shown)
            {
                if (!_appeared.Contains(p))
                {
                    _appeared.Add(p);
                    p.SendAppearing();
                }
            }
        }

        internal static bool Eq(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // ==== UI thread ===========================================================================

    /// <summary>The phone's main thread: a queue of work and a SynchronizationContext posting to it.</summary>
    internal sealed class UiThread : SynchronizationContext
    {
        readonly object _lock = new object();
        readonly Queue<(SendOrPostCallback cb, object state)> _queue = new Queue<(SendOrPostCallback, object)>();
        readonly TaskCompletionSource<Exception> _crash = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly Thread _thread;
        bool _executing;
        bool _stopped;
        long _lastActivity = Stopwatch.GetTimestamp();
        int _asyncOps;

        public Action AfterQueueDrained;

        public Exception Crash { get; private set; }
        public Task<Exception> CrashTask => _crash.Task;
        public long LastActivity => Interlocked.Read(ref _lastActivity);
        public int AsyncOperations => Volatile.Read(ref _asyncOps);
        public bool IsCurrent => Thread.CurrentThread == _thread;

        public bool IsBusy
        {
            get { lock (_lock) return _executing || _queue.Count > 0; }
        }

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "phone UI thread" };
            _thread.Start();
        }

        /// <summary>Ends the thread; work still queued is dropped, later posts are ignored.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
                _queue.Clear();
                Monitor.PulseAll(_lock);
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_lock)
            {
                if (_stopped) return;   // the app is dead (crashed or host disposed)
                _queue.Enqueue((d, state));
                Monitor.PulseAll(_lock);
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref _asyncOps);

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _asyncOps);
            Touch();
        }

        void Touch() => Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());

        /// <summary>
        /// Runs f on the UI thread and waits. appCode: an exception from f is the app crashing
        /// (it ends the UI thread); otherwise it is handed back to the caller.
        /// </summary>
        public T Invoke<T>(Func<T> f, bool appCode)
        {
            if (IsCurrent) return f();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { result = f(); }
                    catch (Exception e) when (!appCode) { error = e; }
                    finally { done.Set(); }
                }, null);
                while (!done.Wait(50) && !IsStopped) { }   // a crash stops the thread too
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            if (Crash != null && appCode) throw new PhoneCrashException(Crash);
            return result;
        }

        public void Invoke(Action a, bool appCode) => Invoke(() => { a(); return 0; }, appCode);

        bool IsStopped { get { lock (_lock) return _stopped; } }

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                (SendOrPostCallback cb, object state) item;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_stopped)
                        Monitor.Wait(_lock);
                    if (_stopped) return;
                    item = _queue.Dequeue();
                    _executing = true;
                }
                try
                {
                    item.cb(item.state);
                    bool drained;
                    lock (_lock) drained = _queue.Count == 0;
                    if (drained) AfterQueueDrained?.Invoke();
                }
                catch (Exception e)
                {
                    OnCrash(e);   // the app crashed: its thread ends
                    return;
                }
                finally
                {
                    lock (_lock) _executing = false;
                    Touch();
                }
            }
        }

        void OnCrash(Exception e)
        {
            Crash = e;
            Stop();
            _crash.TrySetResult(e);
        }
    }

    // ==== HTTP in flight =====================================================================

    /// <summary>
    /// Counts HTTP requests in flight in the whole process: the HttpClient handler's
    /// DiagnosticListener ("HttpHandlerDiagnosticListener": System.Net.Http.Request / Response)
    /// and the "System.Net.Http" EventSource (RequestStart / RequestStop, which also covers
    /// reading a buffered response body). It starts counting when first used.
    /// </summary>
    internal sealed class HttpWatch : EventListener, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        public static readonly HttpWatch Instance = new HttpWatch();

        int _handler;
        int _client;
        long _lastActivity;

        HttpWatch()
        {
            DiagnosticListener.AllListeners.Subscribe(this);
        }

        public int InFlight => Math.Max(Volatile.Read(ref _handler), Volatile.Read(ref _client));
        public long LastActivity => Interlocked.Read(ref _lastActivity);

        void Count(ref int counter, int by)
        {
            if (Interlocked.Add(ref counter, by) < 0) Interlocked.Exchange(ref counter, 0);
            Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
        }

        // runs for the sources that exist already inside the base constructor, so it uses no constructor-set state
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Net.Http") EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventSource.Name != "System.Net.Http") return;
            if (e.EventName == "RequestStart") Count(ref _client, 1);
            else if (e.EventName == "RequestStop") Count(ref _client, -1);
        }

        void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this, (name, a, b) => true);
        }

        void IObserver<KeyValuePair<string, object>>.OnNext(KeyValuePair<string, object> ev)
        {
            if (ev.Key == "System.Net.Http.Request") Count(ref _handler, 1);
            else if (ev.Key == "System.Net.Http.Response") Count(ref _handler, -1);
        }

        void IObserver<DiagnosticListener>.OnCompleted() { }
        void IObserver<DiagnosticListener>.OnError(Exception error) { }
        void IObserver<KeyValuePair<string, object>>.OnCompleted() { }
        void IObserver<KeyValuePair<string, object>>.OnError(Exception error) { }
    }

    // ==== platform services ===================================================================

    internal sealed class PhonePlatformServices : IPlatformServices
    {
        readonly UiThread _ui;
        readonly PhoneHost _host;

        public PhonePlatformServices(UiThread ui, PhoneHost host)
        {
            _ui = ui;
            _host = host;
        }

        public bool IsInvokeRequired => !_ui.IsCurrent;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => PhoneHost.RequestedTheme;

        public void BeginInvokeOnMainThread(Action action) => _ui.Post(_ => action(), null);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16,
            NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16, _ => 14,
        };

        public Color GetNamedColor(string name) => Color.Default;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(100, 30));

        // What this app never reaches (images, animations, storage, Device.OpenUri/StartTimer,
        // Application.Quit): the least that works.

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input ?? ""))).ToLowerInvariant();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        public Ticker CreateTicker() => throw new NotSupportedException("the phone stand-in runs no animations");

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("the phone stand-in has no app storage");

        public void OpenUriAction(Uri uri) => _host.Note("opened " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Wait() => Task.Delay(interval).ContinueWith(_ => _ui.Post(__ => { if (callback()) Wait(); }, null));
            Wait();
        }

        public void QuitApplication()
        {
            _host.QuitRequested = true;
            _host.Note("the app quit");
        }
    }

    internal sealed class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>The platform's resources (Device.Styles); this app uses none.</summary>
    internal sealed class PhoneSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // ==== the screen ==========================================================================

    /// <summary>A button, a view with a tap gesture or a list row: what it shows and what a tap does.</summary>
    internal sealed class Target
    {
        public List<string> Texts = new List<string>();
        public int? Row;
        public Action Tap;
    }

    /// <summary>An entry or a picker.</summary>
    internal sealed class FieldTarget
    {
        public View View;
        public int Index;
        public List<string> Keys = new List<string>();
    }

    internal sealed class ScreenModel
    {
        public readonly List<string> Lines = new List<string>();
        public readonly List<Target> Buttons = new List<Target>();
        public readonly List<Target> Taps = new List<Target>();
        public readonly List<Target> Rows = new List<Target>();   // Row: the row number; Texts: the row's text
        public readonly List<FieldTarget> Entries = new List<FieldTarget>();
        public readonly List<FieldTarget> Pickers = new List<FieldTarget>();
        public List<Page> Chain = new List<Page>();
        public int? Row;        // the list row being shown
        public int RowCount;
        public string Text => string.Join("\n", Lines) + "\n";
    }

    internal static class Screens
    {
        /// <summary>Every page reachable from MainPage (a navigation page's stack, a flyout page's menu and detail).</summary>
        public static List<Page> AllPages(Application app) => Walk(app.MainPage, p =>
            p is NavigationPage n ? ((INavigationPageController)n).Pages : p is FlyoutPage f ? new[] { f.Flyout, f.Detail } : null);

        /// <summary>Pages a phone has on screen: a navigation page's current page, both detail and menu of a flyout page.</summary>
        public static List<Page> ShownPages(Application app) => Walk(app.MainPage, p =>
            p is NavigationPage n ? new[] { n.CurrentPage } : p is FlyoutPage f ? new[] { f.Detail, f.Flyout } : null);

        static List<Page> Walk(Page root, Func<Page, IEnumerable<Page>> children)
        {
            var result = new List<Page>();
            void Add(Page p)
            {
                if (p == null || result.Contains(p)) return;
                result.Add(p);
                foreach (var c in (children(p) ?? Enumerable.Empty<Page>()).ToList()) Add(c);
            }
            Add(root);
            return result;
        }

        /// <summary>The visible chain root..leaf (NavigationPage → CurrentPage, flyout → menu or detail).</summary>
        public static List<Page> VisibleChain(Application app)
        {
            var chain = new List<Page>();
            for (var p = app.MainPage; p != null; p = p is NavigationPage n ? n.CurrentPage : p is FlyoutPage f ? (f.IsPresented ? f.Flyout : f.Detail) : null)
                chain.Add(p);
            return chain;
        }

        public static ScreenModel Build(PhoneHost host)
        {
            var m = new ScreenModel();
            try { BuildInto(host, m); }
            catch (Exception e) { m.Lines.Add("[screen error] " + e.GetType().Name + ": " + e.Message); }
            return m;
        }

        static void BuildInto(PhoneHost host, ScreenModel m)
        {
            m.Chain = VisibleChain(host.App);
            var page = m.Chain[m.Chain.Count - 1];

            m.Lines.Add("=== " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\"") + " ===");
            var path = new List<string>();
            bool canBack = false;
            foreach (var p in m.Chain)
            {
                string name = p.GetType().Name;
                if (p is NavigationPage n)
                {
                    int depth = ((INavigationPageController)n).StackDepth;
                    if (depth > 1) canBack = true;
                    name += "[" + depth + "]";
                }
                else if (p is FlyoutPage f)
                    name += f.IsPresented ? "(menu open)" : "(menu closed)";
                path.Add(name);
            }
            m.Lines.Add("(" + string.Join(" > ", path) + (canBack ? "; back possible" : "") + ")");
            if (m.Chain.Any(p => p.IsBusy)) m.Lines.Add("busy…");

            if (page is ContentPage cp)
                Render(cp.Content, m, m.Lines);

            foreach (var d in host.PendingDialogs)
                m.Lines.Add(d.Text);
        }

        /// <summary>An entry or picker is found by its placeholder / title, its x:Name (XAML sets it as StyleId) or its number.</summary>
        static void AddField(List<FieldTarget> fields, View v, string label)
        {
            var f = new FieldTarget { View = v, Index = fields.Count + 1 };
            if (!string.IsNullOrEmpty(label)) f.Keys.Add(label);
            if (!string.IsNullOrEmpty(v.StyleId)) f.Keys.Add(v.StyleId);
            f.Keys.Add(f.Index.ToString());
            fields.Add(f);
        }

        static void Render(View v, ScreenModel m, List<string> lines)
        {
            if (v == null || !v.IsVisible) return;   // what a person cannot see
            int start = lines.Count;

            RenderSelf(v, m, lines);

            var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps.Count > 0)
            {
                var t = new Target { Row = m.Row, Tap = () => taps.ForEach(r => r.SendTapped(v)) };
                for (int i = start; i < lines.Count; i++)
                {
                    var s = lines[i].Trim();
                    if (s.StartsWith("[")) continue;
                    foreach (var part in s.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
                        t.Texts.Add(part.Replace(" (tap)", "").Trim());
                }
                m.Taps.Add(t);
                if (lines.Count > start) lines[start] += " (tap)";
                else lines.Add("[tap " + v.GetType().Name + "]");
            }
        }

        static void RenderSelf(View v, ScreenModel m, List<string> lines)
        {
            switch (v)
            {
                case Label l:
                    if (!string.IsNullOrWhiteSpace(l.Text)) lines.Add(l.Text.Replace("\r\n", "\n"));
                    return;
                case Entry e:
                    AddField(m.Entries, e, e.Placeholder);
                    lines.Add("[entry " + e.Placeholder + "] = " + (e.IsPassword ? new string('*', (e.Text ?? "").Length) : e.Text));
                    return;
                case Picker p:
                    AddField(m.Pickers, p, p.Title);
                    var items = p.Items.ToList();
                    string sel = p.SelectedIndex >= 0 && p.SelectedIndex < items.Count ? items[p.SelectedIndex] : "(none)";
                    lines.Add("[picker " + p.Title + "] = " + sel +
                              "  options: " + (items.Count == 0 ? "(none)" : string.Join(" | ", items.Select((s, i) => (i + 1) + ") " + s))));
                    return;
                case Button b:
                    m.Buttons.Add(new Target { Texts = { b.Text ?? "" }, Row = m.Row, Tap = () => ((IButtonController)b).SendClicked() });
                    lines.Add("[button " + b.Text + "]");
                    return;
                case ActivityIndicator ai:
                    if (ai.IsRunning) lines.Add("busy…");
                    return;
                case ListView lv:
                    var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                        RenderRow(lv, cells[i], i, m, lines);
                    if (cells.Count == 0) lines.Add("  (empty list)");
                    return;
                case Layout layout:   // StackLayout, ScrollView, ...
                    foreach (var c in ((ILayoutController)layout).Children.OfType<View>().ToList())
                        Render(c, m, lines);
                    return;
                default:
                    RenderChart(v, lines);
                    return;
            }
        }

        /// <summary>Microcharts.Forms.ChartView (Chart.Entries of Label/ValueLabel), by reflection.</summary>
        static void RenderChart(View v, List<string> lines)
        {
            var chartProp = v.GetType().GetProperty("Chart");
            if (chartProp == null || v.GetType().FullName?.Contains("Chart") != true) return;
            var chart = chartProp.GetValue(v);
            if (chart == null) { lines.Add("chart: (empty)"); return; }
            var entries = chart.GetType().GetProperty("Entries")?.GetValue(chart) as IEnumerable;
            var parts = new List<string>();
            foreach (var e in entries ?? Array.Empty<object>())
            {
                if (e == null) continue;
                var t = e.GetType();
                parts.Add((t.GetProperty("Label")?.GetValue(e) + " " + t.GetProperty("ValueLabel")?.GetValue(e)).Trim());
            }
            lines.Add("chart: " + (parts.Count == 0 ? "(no entries)" : string.Join(" | ", parts)));
        }

        static void RenderRow(ListView lv, Cell cell, int index, ScreenModel m, List<string> lines)
        {
            int number = ++m.RowCount;
            var parts = new List<string>();
            if (cell is TextCell tc)
            {
                if (!string.IsNullOrEmpty(tc.Text)) parts.Add(tc.Text);
                if (!string.IsNullOrEmpty(tc.Detail)) parts.Add(tc.Detail);
            }
            else if (cell is ViewCell vc)
            {
                m.Row = number;
                try { Render(vc.View, m, parts); }
                finally { m.Row = null; }
            }
            string text = string.Join(" | ", parts.Select(p => p.Replace("\n", " ")));
            // a row whose view reacts to taps: mark the row once, at its end
            bool tappable = text.Contains(" (tap)") || text.StartsWith("[tap ");
            if (tappable) text = text.Replace(" (tap)", "");
            bool selected = lv.SelectedItem != null && Equals(lv.SelectedItem, cell.BindingContext);
            lines.Add("  " + number + ". " + text + (tappable ? " (tap)" : "") + (selected ? " (selected)" : ""));
            m.Rows.Add(new Target { Texts = { text }, Row = number, Tap = () => lv.NotifyRowTapped(index, cell) });
        }
    }

    // ==== commands ============================================================================

    internal static class Commands
    {
        /// <summary>Runs on the UI thread: finds what the command means; returns a hint and/or the action (app code).</summary>
        public static (string hint, Action act) Prepare(PhoneHost host, string word, string rest)
        {
            var m = Screens.Build(host);
            var dialog = host.PendingDialog;
            // an open dialog is modal: only answer, back (dismiss) and help reach the phone
            if (dialog != null && new[] { "type", "tap", "select", "pick", "menu" }.Contains(word))
                return ("a dialog is open; answer it first: " + dialog.Text, null);
            return word switch
            {
                "help" => (PhoneHost.CommandHelp, null),
                "type" => Type(m, rest),
                "tap" => Tap(m, rest),
                "select" => Select(m, rest),
                "pick" => Pick(m, rest),
                "answer" => Answer(host, dialog, rest),
                "back" => Back(host, m),
                "menu" => Menu(m),
                _ => ("unknown command '" + word + "'. " + PhoneHost.CommandHelp, null),
            };
        }

        static string Quote(string s) => "'" + s + "'";

        /// <summary>Splits "key rest" where key is one of the keys (longest match, case-insensitive).</summary>
        static bool MatchKey(string args, IEnumerable<string> keys, out string key, out string remainder)
        {
            key = null; remainder = null;
            foreach (var k in keys.Where(k => !string.IsNullOrEmpty(k)).OrderByDescending(k => k.Length))
            {
                if (args.Equals(k, StringComparison.OrdinalIgnoreCase)) { key = k; remainder = ""; return true; }
                if (args.StartsWith(k + " ", StringComparison.OrdinalIgnoreCase)) { key = k; remainder = args.Substring(k.Length + 1); return true; }
            }
            return false;
        }

        static (string, Action) Type(ScreenModel m, string rest)
        {
            if (m.Entries.Count == 0) return ("no entry on this screen", null);
            FieldTarget target = null; string text = null;
            int best = -1;
            foreach (var e in m.Entries)
            {
                if (MatchKey(rest, e.Keys, out var key, out var remainder) && key.Length > best)
                {
                    best = key.Length; target = e; text = remainder;
                }
            }
            if (target == null)
                return ("which entry? type <entry> <text>; entries: " + string.Join(", ", m.Entries.Select(e => e.Index + "=" + Quote(e.Keys.First()))), null);
            var entry = (Entry)target.View;
            return (null, () => entry.Text = text);
        }

        static (string, Action) Tap(ScreenModel m, string what)
        {
            if (what.Length == 0) return ("tap what? tap <text> [row]", null);
            var (hint, act) = TapText(m, what, null);
            if (act == null && hint == null)
            {
                // "tap <text> <row>"
                int sp = what.LastIndexOf(' ');
                if (sp > 0 && int.TryParse(what.Substring(sp + 1), out int row))
                    (hint, act) = TapText(m, what.Substring(0, sp).Trim(), row);
            }
            if (act == null && hint == null)
            {
                var tappable = m.Buttons.Select(b => "[" + b.Texts[0] + "]")
                    .Concat(m.Taps.Select(t => (t.Texts.FirstOrDefault() ?? "?") + " (tap)")).Distinct().ToList();
                return ("nothing to tap called " + Quote(what) + (tappable.Count > 0 ? "; tappable: " + string.Join(", ", tappable) : "; nothing tappable on this screen"), null);
            }
            return (hint, act);
        }

        /// <summary>hint == null and act == null: no match at all.</summary>
        static (string, Action) TapText(ScreenModel m, string what, int? row)
        {
            bool Has(string text) => text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0;
            List<Target> Find(List<Target> targets, Func<string, bool> match)
                => targets.Where(t => (row == null || t.Row == row) && t.Texts.Any(match)).ToList();

            // a button, else a view with a tap gesture: by its text (a text shown inside it), else by a part of it
            var found = Find(m.Buttons, x => PhoneHost.Eq(x, what));
            if (found.Count == 0) found = Find(m.Taps, x => PhoneHost.Eq(x, what));
            if (found.Count == 0) found = Find(m.Buttons, Has);
            if (found.Count == 0) found = Find(m.Taps, Has);
            if (found.Count > 0)
            {
                if (found.Select(t => t.Row).Distinct().Count() > 1)
                    return ("several " + Quote(what) + " in rows " + string.Join(", ", found.Select(t => t.Row?.ToString() ?? "-")) + "; say which: tap " + what + " <row>", null);
                return (found.Count > 1 ? "several " + Quote(what) + "; tapped the first" : null, found[0].Tap);
            }
            // a list row showing that text: tapping it taps the row
            var rows = Find(m.Rows, x => x.Split(new[] { " | " }, StringSplitOptions.None).Any(p => PhoneHost.Eq(p, what)));
            if (rows.Count == 0 && row == null)
                rows = Find(m.Rows, Has);
            if (rows.Count == 1)
                return (null, rows[0].Tap);
            if (rows.Count > 1)
                return ("several rows show " + Quote(what) + ": " + string.Join(", ", rows.Select(r => r.Row)) + "; use select <row>", null);
            return (null, null);
        }

        static (string, Action) Select(ScreenModel m, string rest)
        {
            if (m.Rows.Count == 0) return ("no list rows on this screen", null);
            if (!int.TryParse(rest, out int n)) return ("select <row number>; rows are 1.." + m.Rows.Count, null);
            var row = m.Rows.FirstOrDefault(r => r.Row == n);
            if (row == null) return ("no row " + n + "; rows are 1.." + m.Rows.Count, null);
            return (null, row.Tap);
        }

        static (string, Action) Pick(ScreenModel m, string rest)
        {
            if (m.Pickers.Count == 0) return ("no picker on this screen", null);

            // the item by its text, else its number, else a part of its text no other item has
            Action Choose(Picker p, string item)
            {
                var items = p.Items.ToList();
                int idx = items.FindIndex(s => PhoneHost.Eq(s, item));
                if (idx < 0 && int.TryParse(item, out int k) && k >= 1 && k <= items.Count) idx = k - 1;
                var having = items.FindAll(s => s.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
                if (idx < 0 && having.Count == 1) idx = items.IndexOf(having[0]);
                return idx < 0 ? (Action)null : () => p.SelectedIndex = idx;
            }

            // "pick <picker> <item>"
            foreach (var pt in m.Pickers)
            {
                if (MatchKey(rest, pt.Keys, out _, out var item) && item.Length > 0)
                {
                    var a = Choose((Picker)pt.View, item);
                    if (a != null) return (null, a);
                }
            }
            // "pick <item>" on the only picker that has it
            var matches = m.Pickers.Select(pt => Choose((Picker)pt.View, rest)).Where(a => a != null).ToList();
            if (matches.Count == 1) return (null, matches[0]);
            if (matches.Count > 1)
                return ("several pickers have " + Quote(rest) + "; say which: pick <picker> <item>; pickers: " + string.Join(", ", m.Pickers.Select(p => p.Index + "=" + Quote(p.Keys.First()))), null);
            return ("no picker item " + Quote(rest) + "; options: " + string.Join("; ", m.Pickers.Select(p => Quote(p.Keys.First()) + ": " + string.Join(" | ", ((Picker)p.View).Items))), null);
        }

        static (string, Action) Menu(ScreenModel m)
        {
            var flyout = m.Chain.OfType<FlyoutPage>().LastOrDefault();
            if (flyout == null) return ("no menu on this screen", null);
            if (flyout.IsPresented) return ("the menu is already open", null);
            return (null, () => flyout.IsPresented = true);
        }

        static (string, Action) Answer(PhoneHost host, PhoneDialog d, string rest)
        {
            if (d == null) return ("no dialog is open", null);
            string a = rest.Length == 0 && d.Buttons.Count == 1 ? d.Buttons[0] : rest;   // "answer" on a one-button alert
            var button = d.Buttons.FirstOrDefault(b => PhoneHost.Eq(a, b));
            if (button == null)
                return ("the dialog has no button '" + a + "'; buttons: " + string.Join(", ", d.Buttons.Select(b => "[" + b + "]")), null);
            return (null, host.CloseDialog(d, button));
        }

        static (string, Action) Back(PhoneHost host, ScreenModel m)
        {
            // the back key dismisses a dialog: an alert answers false (cancel), a sheet null
            var d = host.PendingDialog;
            if (d != null) return (null, host.CloseDialog(d, null));
            var flyout = m.Chain.OfType<FlyoutPage>().LastOrDefault(f => f.IsPresented);
            if (flyout != null) return (null, () => flyout.IsPresented = false);   // back closes an open drawer
            var main = host.App.MainPage;
            if (main == null) return ("no page", null);
            return (null, () =>
            {
                if (!main.SendBackButtonPressed())
                    host.Note("back on the first page: the phone would leave the app (it keeps running here)");
            });
        }
    }
}
