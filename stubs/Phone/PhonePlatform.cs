// The phone stand-in (host) for running the NorleNia app on this machine, where no Xamarin.Forms
// platform (Android/iOS renderers) exists. It does the platform's part only:
//   - a dedicated UI thread with its own SynchronizationContext, set as Device.PlatformServices
//     (BeginInvokeOnMainThread, StartTimer, ticker for animations, RuntimePlatform "Android", ...);
//   - marks every page that is shown as platform-enabled (so DisplayAlert/DisplayActionSheet fire)
//     and sends Appearing/Disappearing as pages come and go, as a phone would;
//   - catches the alert / action-sheet / prompt messages and keeps them until answered;
//   - prints the visible page as text and carries out text commands (type, tap, select, pick,
//     answer, back, ...) the way a finger would;
//   - waits until the app is idle (UI queue empty, no HTTP request in flight, no async handler
//     still running unless a dialog waits for an answer) before printing;
//   - treats an exception reaching the UI thread as a crash of the app.
// Program.cs drives it from standard input; tests can use PhoneHost directly.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Switch = Xamarin.Forms.Switch;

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

    public enum PhoneDialogKind { Alert, ActionSheet, Prompt }

    /// <summary>An alert, action sheet or prompt the app shows and that waits for an answer.</summary>
    public sealed class PhoneDialog
    {
        internal AlertArguments AlertArgs;
        internal ActionSheetArguments SheetArgs;
        internal PromptArguments PromptArgs;

        public PhoneDialogKind Kind { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>Alert: accept button (may be null). Prompt: accept button.</summary>
        public string Accept { get; internal set; }
        /// <summary>Cancel button (may be null for action sheets).</summary>
        public string Cancel { get; internal set; }
        /// <summary>Action sheet: destruction button (may be null).</summary>
        public string Destruction { get; internal set; }
        /// <summary>All buttons as shown, e.g. [Yes] [No] or [Cancel] [No Power] [Flickering].</summary>
        public IReadOnlyList<string> Buttons { get; internal set; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Kind == PhoneDialogKind.Alert ? "ALERT " : Kind == PhoneDialogKind.ActionSheet ? "ACTION SHEET " : "PROMPT ");
            sb.Append(Title ?? "");
            sb.Append(':');
            if (!string.IsNullOrEmpty(Message))
                sb.Append(' ').Append(Message);
            if (Kind == PhoneDialogKind.Prompt)
                sb.Append(" [entry ").Append(PromptArgs?.Placeholder ?? "").Append("] = ").Append(PromptArgs?.InitialValue ?? "");
            foreach (var b in Buttons)
                sb.Append(" [").Append(b).Append(']');
            return sb.ToString();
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
            "answer <button> [text] | back | menu | wait [seconds] | screen | help | quit";

        static PhoneHost s_current;

        readonly UiThread _ui;
        readonly PhonePlatformServices _services;
        readonly List<PhoneDialog> _dialogs = new List<PhoneDialog>();
        readonly List<string> _notes = new List<string>();
        readonly HashSet<Page> _appeared = new HashSet<Page>(ReferenceEqualityComparer.Instance);
        List<Page> _appearedOrder = new List<Page>();
        bool _disposed;

        PhoneHost()
        {
            _ui = new UiThread();
            _services = new PhonePlatformServices(_ui, this);
            _ui.AfterQueueDrained = PlatformPass;
        }

        /// <summary>The host started last (or null).</summary>
        public static PhoneHost Current => s_current;

        /// <summary>Quiet time the app must stay idle before a screen is taken.</summary>
        public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromMilliseconds(80);

        /// <summary>How long to wait for idle before printing what is there.</summary>
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>Also wait for running async void handlers (unless a dialog is waiting).</summary>
        public bool WaitForAsyncHandlers { get; set; } = true;

        public Application App { get; private set; }

        /// <summary>The exception that crashed the app, or null.</summary>
        public Exception Crash => _ui.Crash;

        /// <summary>Completes with the exception when the app crashes.</summary>
        public Task<Exception> WhenCrashed => _ui.CrashTask;

        /// <summary>The app asked to quit (Application.Quit / Device quit) or `quit` was given.</summary>
        public bool QuitRequested { get; internal set; }

        /// <summary>HTTP requests now in flight (any HttpClient in the process).</summary>
        public int HttpRequestsInFlight => HttpWatch.Instance.InFlight;

        /// <summary>The topmost dialog waiting for an answer, or null.</summary>
        public PhoneDialog PendingDialog { get { lock (_dialogs) return _dialogs.Count > 0 ? _dialogs[_dialogs.Count - 1] : null; } }

        /// <summary>All dialogs waiting for an answer, oldest first.</summary>
        public IReadOnlyList<PhoneDialog> PendingDialogs { get { lock (_dialogs) return _dialogs.ToList(); } }

        /// <summary>The page now shown (leaf of the visible chain).</summary>
        public Page VisiblePage => OnUiThread(() => Screens.VisibleChain(App).LastOrDefault());

        /// <summary>
        /// Starts the phone: installs the platform services, creates the app on the UI thread
        /// (Application.Current = makeApp()), starts it and waits until it is idle.
        /// Throws PhoneCrashException if the app crashes while starting.
        /// </summary>
        /// <summary>The light or dark theme the phone's settings ask apps for.</summary>
        public static OSAppTheme RequestedTheme { get; set; } = OSAppTheme.Light;

        public static PhoneHost Start(Func<Application> makeApp)
        {
            if (makeApp == null) throw new ArgumentNullException(nameof(makeApp));
            s_current?.Dispose();
            HttpWatch.Instance.EnsureStarted();

            var host = new PhoneHost();
            s_current = host;
            Device.PlatformServices = host._services;
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlags(new List<string>());
            Ticker.SetDefault(new PhoneTicker(host._ui));
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new PhoneSystemResources());

            MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, a) => host.AddDialog(new PhoneDialog
            {
                Kind = PhoneDialogKind.Alert, AlertArgs = a, Title = a.Title, Message = a.Message, Accept = a.Accept, Cancel = a.Cancel,
                Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (page, a) => host.AddDialog(new PhoneDialog
            {
                Kind = PhoneDialogKind.ActionSheet, SheetArgs = a, Title = a.Title, Cancel = a.Cancel, Destruction = a.Destruction,
                Buttons = new[] { a.Cancel, a.Destruction }.Where(b => b != null).Concat(a.Buttons ?? Enumerable.Empty<string>()).ToList(),
            }));
            MessagingCenter.Subscribe<Page, PromptArguments>(host, Page.PromptSignalName, (page, a) => host.AddDialog(new PhoneDialog
            {
                Kind = PhoneDialogKind.Prompt, PromptArgs = a, Title = a.Title, Message = a.Message, Accept = a.Accept, Cancel = a.Cancel,
                Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
            }));

            host._ui.Start();
            host._ui.Invoke(() =>
            {
                var app = makeApp();
                Application.Current = app;
                host.App = app;
                app.SendStart();
                host.PlatformPass();
                return 0;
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
            var sb = new StringBuilder();
            string word = command.Split(new[] { ' ', '\t' }, 2)[0].ToLowerInvariant();
            string rest = command.Length > word.Length ? command.Substring(word.Length).Trim() : "";

            if (word == "quit" || word == "exit")
            {
                QuitRequested = true;
                return "bye";
            }
            if (word == "wait")
            {
                if (double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var secs) && secs > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Min(secs, 600)));
            }
            else if (word != "screen" && word != "")
            {
                // pages shown since the last pass get platform-enabled / Appearing (app code may run)
                try { _ui.Invoke(() => { PlatformPass(); return 0; }, appCode: true); }
                catch (PhoneCrashException) { throw new PhoneCrashException(_ui.Crash); }
                var hint = _ui.InvokeCommand(() => Commands.Prepare(this, word, rest));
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

        /// <summary>The visible page as text (page, view tree, pending dialog).</summary>
        public string Screen()
        {
            if (_ui.Crash != null || _disposed)
                return Screens.Build(this).Text;   // UI thread is gone: best effort on this thread
            return _ui.Invoke(() => Screens.Build(this).Text, appCode: false);
        }

        /// <summary>Waits until the app is idle; false if IdleTimeout passed first (or the app crashed).</summary>
        public bool WaitForIdle() => WaitForIdle(IdleTimeout);

        public bool WaitForIdle(TimeSpan timeout)
        {
            if (_ui.IsCurrent) throw new InvalidOperationException("WaitForIdle cannot be called on the UI thread");
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (_ui.Crash != null || _disposed) return false;
                if (IsQuietNow()) return true;
                if (sw.Elapsed > timeout) return false;
                Thread.Sleep(5);
            }
        }

        /// <summary>Runs code on the UI thread and returns its result (exceptions come back to the caller).</summary>
        public T OnUiThread<T>(Func<T> f) => _ui.Invoke(f, appCode: false);

        public void OnUiThread(Action a) => _ui.Invoke(() => { a(); return 0; }, appCode: false);

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            _services.StopTimers();
            _ui.Stop();
            if (App != null && ReferenceEquals(Application.Current, App)) Application.ClearCurrent();
            if (ReferenceEquals(s_current, this)) s_current = null;
        }

        // ---- internals -------------------------------------------------------------------

        internal UiThread Ui => _ui;

        internal void Note(string text) { lock (_notes) _notes.Add(text); }

        void ThrowIfCrashed()
        {
            if (_ui.Crash != null) throw new PhoneCrashException(_ui.Crash);
        }

        bool IsQuietNow()
        {
            if (_ui.IsBusy) return false;
            if (HttpWatch.Instance.InFlight > 0) return false;
            if (_services.FirstTimerPending) return false;
            if (WaitForAsyncHandlers && _ui.AsyncOperations > 0 && PendingDialog == null) return false;
            long last = Math.Max(_ui.LastActivity, Math.Max(HttpWatch.Instance.LastActivity, _services.LastTimerActivity));
            return Stopwatch.GetTimestamp() - last >= (long)(QuietPeriod.TotalSeconds * Stopwatch.Frequency);
        }

        string BusyReason()
        {
            var parts = new List<string>();
            if (_ui.IsBusy) parts.Add("UI thread busy");
            if (HttpWatch.Instance.InFlight > 0) parts.Add(HttpWatch.Instance.InFlight + " HTTP request(s) in flight");
            if (_services.FirstTimerPending) parts.Add("a timer is due");
            if (_ui.AsyncOperations > 0) parts.Add(_ui.AsyncOperations + " async handler(s) still running");
            return parts.Count == 0 ? "UI kept working" : string.Join(", ", parts);
        }

        void AddDialog(PhoneDialog d)
        {
            lock (_dialogs) _dialogs.Add(d);
        }

        internal void RemoveDialog(PhoneDialog d)
        {
            lock (_dialogs) _dialogs.Remove(d);
        }

        /// <summary>
        /// What the platform does for shown pages: runs on the UI thread whenever its queue is
        /// drained. Every page reachable from MainPage (and the modal stack) gets IsPlatformEnabled,
        /// and pages on the visible chain get Appearing; pages leaving it get Disappearing.
        /// </summary>
        internal void PlatformPass()
        {
            var app = App;
            if (app == null || !ReferenceEquals(Application.Current, app)) return;
            foreach (var p in Screens.AllPages(app))
                if (!p.IsPlatformEnabled)
                    p.IsPlatformEnabled = true;

            var shown = Screens.ShownPages(app);
            var shownSet = new HashSet<Page>(shown, ReferenceEqualityComparer.Instance);
            // leaving pages: leaf first
            for (int i = _appearedOrder.Count - 1; i >= 0; i--)
            {
                var p = _appearedOrder[i];
                if (!shownSet.Contains(p))
                {
                    _appeared.Remove(p);
                    p.SendDisappearing();
                }
            }
            _appearedOrder = _appearedOrder.Where(shownSet.Contains).ToList();
            foreach (var p in shown)
            {
                if (_appeared.Add(p))
                {
                    _appearedOrder.Add(p);
                    p.SendAppearing();
                }
            }
        }

        internal string AnswerDialog(PhoneDialog d, string args, out Action act)
        {
            act = null;
            string a = args.Trim();
            if (d.Kind != PhoneDialogKind.Prompt)
            {
                if (a.Length == 0 && d.Buttons.Count == 1) a = d.Buttons[0];                  // "answer" on a one-button alert
                else if (int.TryParse(a, out var k) && k >= 1 && k <= d.Buttons.Count && !d.Buttons.Any(b => Eq(b, a)))
                    a = d.Buttons[k - 1];                                                     // "answer 2": the second button
            }
            switch (d.Kind)
            {
                case PhoneDialogKind.Alert:
                    if (d.Accept != null && Eq(a, d.Accept)) { act = () => { RemoveDialog(d); d.AlertArgs.SetResult(true); }; return null; }
                    if (d.Cancel != null && Eq(a, d.Cancel)) { act = () => { RemoveDialog(d); d.AlertArgs.SetResult(false); }; return null; }
                    break;
                case PhoneDialogKind.ActionSheet:
                    {
                        var match = d.Buttons.FirstOrDefault(b => Eq(a, b));
                        if (match != null) { act = () => { RemoveDialog(d); d.SheetArgs.SetResult(match); }; return null; }
                        break;
                    }
                case PhoneDialogKind.Prompt:
                    {
                        if (d.Cancel != null && Eq(a, d.Cancel)) { act = () => { RemoveDialog(d); d.PromptArgs.SetResult(null); }; return null; }
                        if (d.Accept != null && (Eq(a, d.Accept) || a.StartsWith(d.Accept + " ", StringComparison.OrdinalIgnoreCase)))
                        {
                            string text = a.Length > d.Accept.Length ? a.Substring(d.Accept.Length + 1) : (d.PromptArgs.InitialValue ?? "");
                            if (d.PromptArgs.MaxLength >= 0 && text.Length > d.PromptArgs.MaxLength) text = text.Substring(0, d.PromptArgs.MaxLength);
                            act = () => { RemoveDialog(d); d.PromptArgs.SetResult(text); };
                            return null;
                        }
                        break;
                    }
            }
            return "the dialog has no button '" + a + "'; buttons: " + string.Join(", ", d.Buttons.Select(b => "[" + b + "]"));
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
        Thread _thread;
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

        public void Start()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "phone UI thread" };
            _thread.Start();
        }

        public void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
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

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent) { d(state); return; }
            Invoke(() => { d(state); return 0; }, appCode: true);
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref _asyncOps);

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _asyncOps);
            Touch();
        }

        public void Touch() => Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());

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
                    try
                    {
                        if (appCode) result = f();
                        else
                        {
                            try { result = f(); }
                            catch (Exception e) { error = e; }
                        }
                    }
                    finally { done.Set(); }
                }, null);
                var crashWait = ((IAsyncResult)_crash.Task).AsyncWaitHandle;
                while (!done.Wait(50))
                {
                    if (crashWait.WaitOne(0) || IsStopped) break;
                }
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            if (Crash != null && appCode) throw new PhoneCrashException(Crash);
            return result;
        }

        /// <summary>
        /// Runs a command on the UI thread: prepare (phone code; its exceptions are reported as a
        /// hint) returns a hint and/or the action to do, which is app code (an exception = crash).
        /// </summary>
        public string InvokeCommand(Func<(string hint, Action act)> prepare)
        {
            string hint = null;
            Action act = null;
            try
            {
                (hint, act) = Invoke(prepare, appCode: false);
            }
            catch (Exception e)
            {
                return "phone error: " + e.GetType().Name + ": " + e.Message;
            }
            if (act != null)
            {
                try { Invoke(() => { act(); return 0; }, appCode: true); }
                catch (PhoneCrashException) { }   // Run reports it
            }
            return hint;
        }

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
                    OnCrash(e);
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
            lock (_lock)
            {
                Crash = e;
                _stopped = true;
                _queue.Clear();
                Monitor.PulseAll(_lock);
            }
            _crash.TrySetResult(e);
        }
    }

    // ==== HTTP in flight =====================================================================

    /// <summary>
    /// Counts HTTP requests in flight in the whole process: the HttpClient handler's
    /// DiagnosticListener ("HttpHandlerDiagnosticListener": System.Net.Http.Request / Response)
    /// and the "System.Net.Http" EventSource (RequestStart / RequestStop, which also covers
    /// reading a buffered response body).
    /// </summary>
    internal sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        public static readonly HttpWatch Instance = new HttpWatch();

        int _handler;
        int _client;
        long _lastActivity;
        bool _started;
        HttpEvents _events;
        readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public int InFlight => Math.Max(Volatile.Read(ref _handler), Volatile.Read(ref _client));
        public long LastActivity => Interlocked.Read(ref _lastActivity);

        public void EnsureStarted()
        {
            lock (this)
            {
                if (_started) return;
                _started = true;
                _subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
                _events = new HttpEvents(this);
            }
        }

        void Touch() => Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());

        internal void ClientStart() { Interlocked.Increment(ref _client); Touch(); }
        internal void ClientStop() { if (Interlocked.Decrement(ref _client) < 0) Interlocked.Exchange(ref _client, 0); Touch(); }

        void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                lock (_subscriptions) _subscriptions.Add(listener.Subscribe(this, (name, a, b) => true));
        }

        void IObserver<KeyValuePair<string, object>>.OnNext(KeyValuePair<string, object> ev)
        {
            switch (ev.Key)
            {
                case "System.Net.Http.Request":
                    Interlocked.Increment(ref _handler);
                    Touch();
                    break;
                case "System.Net.Http.Response":
                    if (Interlocked.Decrement(ref _handler) < 0) Interlocked.Exchange(ref _handler, 0);
                    Touch();
                    break;
            }
        }

        void IObserver<DiagnosticListener>.OnCompleted() { }
        void IObserver<DiagnosticListener>.OnError(Exception error) { }
        void IObserver<KeyValuePair<string, object>>.OnCompleted() { }
        void IObserver<KeyValuePair<string, object>>.OnError(Exception error) { }

        sealed class HttpEvents : EventListener
        {
            readonly List<EventSource> _early = new List<EventSource>();
            HttpWatch _watch;

            public HttpEvents(HttpWatch watch)
            {
                // OnEventSourceCreated runs for existing sources inside the base constructor,
                // before this constructor body: those are enabled here.
                _watch = watch;
                lock (_early)
                {
                    foreach (var s in _early) EnableEvents(s, EventLevel.Informational);
                    _early.Clear();
                }
            }

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name != "System.Net.Http") return;
                if (_watch == null) { lock (_early) _early.Add(source); }
                else EnableEvents(source, EventLevel.Informational);
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (_watch == null || e.EventSource.Name != "System.Net.Http") return;
                if (e.EventName == "RequestStart") _watch.ClientStart();
                else if (e.EventName == "RequestStop") _watch.ClientStop();
            }
        }
    }

    // ==== platform services ===================================================================

    internal sealed class PhonePlatformServices : IPlatformServices
    {
        readonly UiThread _ui;
        readonly PhoneHost _host;
        readonly MemoryStore _store = new MemoryStore();
        readonly ConcurrentDictionary<Timer, bool> _timers = new ConcurrentDictionary<Timer, bool>();
        int _firstFirePending;
        long _lastTimerActivity;

        public PhonePlatformServices(UiThread ui, PhoneHost host)
        {
            _ui = ui;
            _host = host;
        }

        /// <summary>A Device.StartTimer timer (interval up to 5 s) has not fired yet.</summary>
        public bool FirstTimerPending => Volatile.Read(ref _firstFirePending) > 0;
        public long LastTimerActivity => Interlocked.Read(ref _lastTimerActivity);

        public void StopTimers()
        {
            foreach (var t in _timers.Keys) t.Dispose();
            _timers.Clear();
        }

        public bool IsInvokeRequired => !_ui.IsCurrent;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => PhoneHost.RequestedTheme;

        public void BeginInvokeOnMainThread(Action action) => _ui.Post(_ => action(), null);

        public Ticker CreateTicker() => new PhoneTicker(_ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var bytes = await client.GetByteArrayAsync(uri).ConfigureAwait(false);
                return new MemoryStream(bytes);
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => _store;

        public void OpenUriAction(Uri uri) => _host.Note("opened " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            bool first = interval <= TimeSpan.FromSeconds(5);
            if (first) Interlocked.Increment(ref _firstFirePending);
            Timer timer = null;
            timer = new Timer(_ =>
            {
                _ui.Post(__ =>
                {
                    bool again;
                    try
                    {
                        again = callback();
                    }
                    finally
                    {
                        if (first) { first = false; Interlocked.Decrement(ref _firstFirePending); }
                        Interlocked.Exchange(ref _lastTimerActivity, Stopwatch.GetTimestamp());
                    }
                    if (again && _timers.ContainsKey(timer))
                    {
                        try { timer.Change(interval, Timeout.InfiniteTimeSpan); }
                        catch (ObjectDisposedException) { }   // host disposed meanwhile
                    }
                    else { _timers.TryRemove(timer, out bool _); timer.Dispose(); }
                }, null);
            }, null, Timeout.Infinite, Timeout.Infinite);
            _timers[timer] = true;
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication()
        {
            _host.QuitRequested = true;
            _host.Note("the app quit");
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(100, 30));
    }

    internal sealed class PhoneTicker : Ticker
    {
        readonly UiThread _ui;
        Timer _timer;

        public PhoneTicker(UiThread ui) { _ui = ui; }

        protected override void EnableTimer()
        {
            if (_timer != null) return;
            _timer = new Timer(_ => _ui.Post(__ => SendSignals(-1), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal sealed class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    internal sealed class PhoneSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var d = new ResourceDictionary();
            foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey,
                                        Device.Styles.CaptionStyleKey, Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey })
                d[key] = new Style(typeof(Label));
            return d;
        }
    }

    /// <summary>Application storage kept in memory (Application.Properties and the like).</summary>
    internal sealed class MemoryStore : IIsolatedStorageFile
    {
        readonly ConcurrentDictionary<string, (byte[] data, DateTimeOffset time)> _files = new ConcurrentDictionary<string, (byte[], DateTimeOffset)>();
        readonly ConcurrentDictionary<string, bool> _dirs = new ConcurrentDictionary<string, bool>();

        static string Norm(string p) => (p ?? "").Replace('\\', '/').Trim('/');

        public Task CreateDirectoryAsync(string path) { _dirs[Norm(path)] = true; return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Norm(path) == "" || _dirs.ContainsKey(Norm(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(_files.ContainsKey(Norm(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
            => Task.FromResult(_files.TryGetValue(Norm(path), out var f) ? f.time : DateTimeOffset.MinValue);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.None);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            string key = Norm(path);
            bool exists = _files.TryGetValue(key, out var f);
            if (!exists && (mode == FileMode.Open || mode == FileMode.Truncate)) throw new FileNotFoundException(path);
            if (exists && mode == FileMode.CreateNew) throw new IOException("exists: " + path);
            var s = new StoreStream(this, key, access != FileAccess.Read);
            if (exists && mode != FileMode.Create && mode != FileMode.Truncate) { s.Write(f.data, 0, f.data.Length); if (mode != FileMode.Append) s.Position = 0; }
            return Task.FromResult<Stream>(s);
        }

        sealed class StoreStream : MemoryStream
        {
            readonly MemoryStore _store; readonly string _key; readonly bool _write;
            public StoreStream(MemoryStore store, string key, bool write) { _store = store; _key = key; _write = write; }
            protected override void Dispose(bool disposing)
            {
                if (disposing && _write) _store._files[_key] = (ToArray(), DateTimeOffset.Now);
                base.Dispose(disposing);
            }
        }
    }

    // ==== the screen ==========================================================================

    internal sealed class ClickTarget
    {
        public string Kind;          // button, imagebutton, toolbar, tab, switch, checkbox
        public string Text;
        public List<string> Names = new List<string>();
        public int? Row;
        public bool Enabled = true;
        public Action Click;
    }

    internal sealed class TapTarget
    {
        public View View;
        public List<TapGestureRecognizer> Recognizers;
        public List<string> Texts = new List<string>();
        public List<string> Names = new List<string>();
        public int? Row;
        public int Depth;
        public bool Enabled = true;
    }

    internal sealed class RowTarget
    {
        public int Number;
        public string Text;
        public bool Enabled = true;
        public Action Select;
    }

    internal sealed class EntryTarget
    {
        public InputView View;
        public int Index;
        public List<string> Keys = new List<string>();
    }

    internal sealed class PickerTarget
    {
        public Picker Picker;
        public int Index;
        public List<string> Keys = new List<string>();
    }

    internal sealed class ScreenModel
    {
        public readonly List<string> Lines = new List<string>();
        public readonly List<ClickTarget> Clicks = new List<ClickTarget>();
        public readonly List<TapTarget> Taps = new List<TapTarget>();
        public readonly List<RowTarget> Rows = new List<RowTarget>();
        public readonly List<EntryTarget> Entries = new List<EntryTarget>();
        public readonly List<PickerTarget> Pickers = new List<PickerTarget>();
        public List<Page> Chain = new List<Page>();
        public FlyoutPage Flyout;   // innermost flyout page on the visible chain
        public Dictionary<object, string> FieldNames = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        public string Text => string.Join("\n", Lines) + "\n";
    }

    internal static class Screens
    {
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> s_itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        /// <summary>Every page reachable from MainPage and the modal stack.</summary>
        public static List<Page> AllPages(Application app)
        {
            var result = new List<Page>();
            var seen = new HashSet<Page>(ReferenceEqualityComparer.Instance);
            void Walk(Page p)
            {
                if (p == null || !seen.Add(p)) return;
                result.Add(p);
                switch (p)
                {
                    case NavigationPage n:
                        foreach (var c in ((INavigationPageController)n).Pages.ToList()) Walk(c);
                        break;
                    case FlyoutPage f:
                        Walk(f.Flyout);
                        Walk(f.Detail);
                        break;
                    case MultiPage<Page> m:
                        foreach (var c in m.Children.ToList()) Walk(c);
                        break;
                }
            }
            if (app == null) return result;
            Walk(app.MainPage);
            foreach (var m in app.NavigationProxy.ModalStack.ToList()) Walk(m);
            return result;
        }

        static Page TopPage(Application app)
        {
            if (app == null) return null;
            var modals = app.NavigationProxy.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
        }

        /// <summary>The visible chain root..leaf (NavigationPage → CurrentPage, flyout → menu or detail, tabs → current).</summary>
        public static List<Page> VisibleChain(Application app)
        {
            var chain = new List<Page>();
            var p = TopPage(app);
            while (p != null && chain.Count < 50)
            {
                chain.Add(p);
                switch (p)
                {
                    case NavigationPage n: p = n.CurrentPage; break;
                    case FlyoutPage f: p = f.IsPresented ? f.Flyout : f.Detail; break;
                    case MultiPage<Page> m: p = m.CurrentPage; break;
                    default: p = null; break;
                }
            }
            return chain;
        }

        /// <summary>Pages a phone has on screen: the visible chain, with both menu and detail of a flyout page.</summary>
        public static List<Page> ShownPages(Application app)
        {
            var shown = new List<Page>();
            void Walk(Page p)
            {
                if (p == null || shown.Contains(p) || shown.Count > 100) return;
                shown.Add(p);
                switch (p)
                {
                    case NavigationPage n: Walk(n.CurrentPage); break;
                    case FlyoutPage f: Walk(f.Detail); Walk(f.Flyout); break;
                    case MultiPage<Page> m: Walk(m.CurrentPage); break;
                }
            }
            Walk(TopPage(app));
            return shown;
        }

        public static ScreenModel Build(PhoneHost host)
        {
            var m = new ScreenModel();
            try
            {
                BuildInto(host, m);
            }
            catch (Exception e)
            {
                m.Lines.Add("[screen error] " + e.GetType().Name + ": " + e.Message);
            }
            return m;
        }

        static void BuildInto(PhoneHost host, ScreenModel m)
        {
            var app = host.App;
            if (app == null) { m.Lines.Add("(no app)"); return; }
            m.Chain = VisibleChain(app);
            if (m.Chain.Count == 0) { m.Lines.Add("(no page: MainPage is null)"); return; }
            foreach (var p in m.Chain) CollectFieldNames(p, m.FieldNames);
            var page = m.Chain[m.Chain.Count - 1];

            m.Lines.Add("=== " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\"") + " ===");
            var path = new List<string>();
            bool canBack = false;
            foreach (var p in m.Chain)
            {
                switch (p)
                {
                    case NavigationPage n:
                        int depth = ((INavigationPageController)n).StackDepth;
                        if (depth > 1) canBack = true;
                        path.Add(p.GetType().Name + "[" + depth + "]");
                        break;
                    case FlyoutPage f:
                        m.Flyout = f;
                        path.Add(p.GetType().Name + (f.IsPresented ? "(menu open)" : "(menu closed)"));
                        break;
                    case MultiPage<Page> mp:
                        path.Add(p.GetType().Name + "[" + string.Join("|", mp.Children.Select(c => ReferenceEquals(c, mp.CurrentPage) ? "*" + c.Title : c.Title)) + "]");
                        foreach (var c in mp.Children.ToList())
                        {
                            var tabPage = mp; var child = c;
                            m.Clicks.Add(new ClickTarget { Kind = "tab", Text = c.Title ?? c.GetType().Name, Click = () => tabPage.CurrentPage = child });
                        }
                        break;
                    default:
                        path.Add(p.GetType().Name);
                        break;
                }
            }
            if (app.NavigationProxy.ModalStack.Count > 0) path.Insert(0, "modal[" + app.NavigationProxy.ModalStack.Count + "]");
            m.Lines.Add("(" + string.Join(" > ", path) + (canBack ? "; back possible" : "") + ")");
            if (m.Chain.Any(p => p.IsBusy)) m.Lines.Add("busy…");

            // toolbar items of the pages on the chain (a navigation bar shows the current page's)
            var toolbar = new List<ToolbarItem>();
            foreach (var p in m.Chain) toolbar.AddRange(p.ToolbarItems);
            if (toolbar.Count > 0)
            {
                m.Lines.Add("toolbar: " + string.Join(" ", toolbar.Select(t => "[" + (t.Text ?? t.IconImageSource?.ToString() ?? "item") + (t.IsEnabled ? "" : " (disabled)") + "]")));
                foreach (var t in toolbar)
                {
                    var item = t;
                    var ct = new ClickTarget { Kind = "toolbar", Text = t.Text ?? "", Enabled = t.IsEnabled, Click = () => ((IMenuItemController)item).Activate() };
                    AddNames(ct.Names, t, m);
                    m.Clicks.Add(ct);
                }
            }

            var ctx = new Ctx { M = m };
            if (page is ContentPage cp)
                Render(cp.Content, ctx, 0, m.Lines);
            else if (page is TemplatedPage tp)
                foreach (var child in ((IElementController)tp).LogicalChildren.OfType<View>()) Render(child, ctx, 0, m.Lines);

            foreach (var d in host.PendingDialogs)
                m.Lines.Add(d.ToString());
        }

        sealed class Ctx
        {
            public ScreenModel M;
            public int? Row;
            public int RowCounter;
        }

        static void CollectFieldNames(Page page, Dictionary<object, string> names)
        {
            for (var t = page.GetType(); t != null && t.Assembly != typeof(Page).Assembly; t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Element).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(ToolbarItem)) continue;
                    object v;
                    try { v = f.GetValue(page); } catch { continue; }
                    if (v != null && !names.ContainsKey(v)) names[v] = f.Name;
                }
            }
        }

        static void AddNames(List<string> names, Element e, ScreenModel m)
        {
            if (m.FieldNames.TryGetValue(e, out var n)) names.Add(n);
            if (!string.IsNullOrEmpty(e.StyleId)) names.Add(e.StyleId);
            if (!string.IsNullOrEmpty(e.AutomationId)) names.Add(e.AutomationId);
            if (!string.IsNullOrEmpty(e.ClassId)) names.Add(e.ClassId);
        }

        static string NameOf(Element e, ScreenModel m)
        {
            var l = new List<string>();
            AddNames(l, e, m);
            return l.FirstOrDefault();
        }

        static string Caption(string text, Element e, ScreenModel m, int index)
            => !string.IsNullOrWhiteSpace(text) ? text : NameOf(e, m) ?? "#" + index;

        public static string LabelText(Label l)
        {
            string text = l.FormattedText != null && l.FormattedText.Spans.Count > 0
                ? string.Concat(l.FormattedText.Spans.Select(s => s.Text))
                : l.Text;
            if (text != null && l.TextType == TextType.Html)
                text = System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", ""));
            return text?.Replace("\r\n", "\n");
        }

        static void Render(View v, Ctx ctx, int depth, List<string> lines)
        {
            if (v == null || !v.IsVisible || v.Opacity <= 0) return;   // what a person cannot see
            var m = ctx.M;
            var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            int start = lines.Count;

            RenderSelf(v, ctx, depth, lines);

            if (v is Label label && label.FormattedText != null)
            {
                foreach (var span in label.FormattedText.Spans)
                {
                    var spanTaps = span.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                    if (spanTaps.Count > 0 && !string.IsNullOrEmpty(span.Text))
                        m.Taps.Add(new TapTarget { View = label, Recognizers = spanTaps, Texts = { span.Text.Trim() }, Row = ctx.Row, Depth = depth + 1, Enabled = v.IsEnabled });
                }
            }

            if (taps.Count > 0)
            {
                var t = new TapTarget { View = v, Recognizers = taps, Row = ctx.Row, Depth = depth, Enabled = v.IsEnabled };
                for (int i = start; i < lines.Count; i++)
                {
                    var s = lines[i].Trim();
                    if (s.StartsWith("[")) continue;
                    foreach (var part in s.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
                        t.Texts.Add(part.Replace(" (tap)", "").Trim());
                }
                AddNames(t.Names, v, m);
                if (v is Image img && img.Source is FileImageSource fis) t.Names.Add(fis.File);
                m.Taps.Add(t);
                if (lines.Count > start) lines[start] += " (tap)";
                else lines.Add("[tap " + (t.Names.FirstOrDefault() ?? v.GetType().Name) + "]");
            }
        }

        static void RenderSelf(View v, Ctx ctx, int depth, List<string> lines)
        {
            var m = ctx.M;
            string dis = v.IsEnabled ? "" : " (disabled)";
            switch (v)
            {
                case Label l:
                    {
                        var text = LabelText(l);
                        if (!string.IsNullOrWhiteSpace(text)) lines.Add(text);
                        return;
                    }
                case Entry e:
                    {
                        var et = new EntryTarget { View = e, Index = m.Entries.Count + 1 };
                        if (!string.IsNullOrEmpty(e.Placeholder)) et.Keys.Add(e.Placeholder);
                        AddNames(et.Keys, e, m);
                        et.Keys.Add(et.Index.ToString());
                        m.Entries.Add(et);
                        string text = e.Text ?? "";
                        if (e.IsPassword) text = new string('*', text.Length);
                        lines.Add("[entry " + Caption(e.Placeholder, e, m, et.Index) + "] = " + text + dis + (e.IsReadOnly ? " (read-only)" : ""));
                        return;
                    }
                case Editor ed:
                    {
                        var et = new EntryTarget { View = ed, Index = m.Entries.Count + 1 };
                        if (!string.IsNullOrEmpty(ed.Placeholder)) et.Keys.Add(ed.Placeholder);
                        AddNames(et.Keys, ed, m);
                        et.Keys.Add(et.Index.ToString());
                        m.Entries.Add(et);
                        lines.Add("[editor " + Caption(ed.Placeholder, ed, m, et.Index) + "] = " + (ed.Text ?? "") + dis);
                        return;
                    }
                case SearchBar sb:
                    {
                        var et = new EntryTarget { View = sb, Index = m.Entries.Count + 1 };
                        if (!string.IsNullOrEmpty(sb.Placeholder)) et.Keys.Add(sb.Placeholder);
                        AddNames(et.Keys, sb, m);
                        et.Keys.Add(et.Index.ToString());
                        m.Entries.Add(et);
                        lines.Add("[search " + Caption(sb.Placeholder, sb, m, et.Index) + "] = " + (sb.Text ?? "") + dis);
                        return;
                    }
                case Picker p:
                    {
                        var pt = new PickerTarget { Picker = p, Index = m.Pickers.Count + 1 };
                        if (!string.IsNullOrEmpty(p.Title)) pt.Keys.Add(p.Title);
                        AddNames(pt.Keys, p, m);
                        pt.Keys.Add(pt.Index.ToString());
                        m.Pickers.Add(pt);
                        var items = p.Items.ToList();
                        string sel = p.SelectedIndex >= 0 && p.SelectedIndex < items.Count ? items[p.SelectedIndex] : "(none)";
                        lines.Add("[picker " + Caption(p.Title, p, m, pt.Index) + "] = " + sel + dis +
                                  "  options: " + (items.Count == 0 ? "(none)" : string.Join(" | ", items.Select((s, i) => (i + 1) + ") " + s))));
                        return;
                    }
                case DatePicker dp:
                    lines.Add("[date " + (NameOf(dp, m) ?? "") + "] = " + dp.Date.ToString(string.IsNullOrEmpty(dp.Format) ? "d" : dp.Format) + dis);
                    return;
                case TimePicker tp:
                    lines.Add("[time " + (NameOf(tp, m) ?? "") + "] = " + DateTime.Today.Add(tp.Time).ToString(string.IsNullOrEmpty(tp.Format) ? "t" : tp.Format) + dis);
                    return;
                case Button b:
                    {
                        var text = b.Text ?? "";
                        var ct = new ClickTarget { Kind = "button", Text = text, Row = ctx.Row, Enabled = b.IsEnabled, Click = () => ((IButtonController)b).SendClicked() };
                        AddNames(ct.Names, b, m);
                        m.Clicks.Add(ct);
                        lines.Add("[button " + (text.Length > 0 ? text : NameOf(b, m) ?? "") + "]" + dis);
                        return;
                    }
                case ImageButton ib:
                    {
                        var ct = new ClickTarget { Kind = "imagebutton", Text = "", Row = ctx.Row, Enabled = ib.IsEnabled, Click = () => ((IButtonController)ib).SendClicked() };
                        AddNames(ct.Names, ib, m);
                        if (ib.Source is FileImageSource f) ct.Names.Add(f.File);
                        m.Clicks.Add(ct);
                        lines.Add("[imagebutton " + (ct.Names.FirstOrDefault() ?? "") + "]" + dis);
                        return;
                    }
                case Switch sw:
                    {
                        var ct = new ClickTarget { Kind = "switch", Text = NameOf(sw, m) ?? "", Row = ctx.Row, Enabled = sw.IsEnabled, Click = () => sw.IsToggled = !sw.IsToggled };
                        AddNames(ct.Names, sw, m);
                        m.Clicks.Add(ct);
                        lines.Add("[switch " + (ct.Text.Length > 0 ? ct.Text + " " : "") + (sw.IsToggled ? "on" : "off") + "]" + dis);
                        return;
                    }
                case CheckBox cb:
                    {
                        var ct = new ClickTarget { Kind = "checkbox", Text = NameOf(cb, m) ?? "", Row = ctx.Row, Enabled = cb.IsEnabled, Click = () => cb.IsChecked = !cb.IsChecked };
                        AddNames(ct.Names, cb, m);
                        m.Clicks.Add(ct);
                        lines.Add("[checkbox " + (ct.Text.Length > 0 ? ct.Text + " " : "") + (cb.IsChecked ? "x" : " ") + "]" + dis);
                        return;
                    }
                case ActivityIndicator ai:
                    if (ai.IsRunning) lines.Add("busy…");
                    return;
                case ProgressBar pb:
                    lines.Add("[progress " + Math.Round(pb.Progress * 100) + "%]");
                    return;
                case WebView wv:
                    lines.Add("[web " + ((wv.Source as UrlWebViewSource)?.Url ?? "") + "]");
                    return;
                case ListView lv:
                    RenderListView(lv, ctx, depth, lines);
                    return;
                case ItemsView iv:
                    RenderItemsView(iv, ctx, depth, lines);
                    return;
                case Image _:
                case BoxView _:
                    return;
            }

            if (TryRenderChart(v, lines)) return;

            if (v is Layout layout)
            {
                IEnumerable<View> children = ((ILayoutController)layout).Children.OfType<View>();
                if (layout is Grid)
                    children = children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn);
                foreach (var c in children.ToList())
                    Render(c, ctx, depth + 1, lines);
            }
        }

        /// <summary>Microcharts.Forms.ChartView (or anything with Chart.Entries of Label/ValueLabel), by reflection.</summary>
        static bool TryRenderChart(View v, List<string> lines)
        {
            var chartProp = v.GetType().GetProperty("Chart");
            if (chartProp == null || v.GetType().FullName?.Contains("Chart") != true) return false;
            var chart = chartProp.GetValue(v);
            if (chart == null) { lines.Add("chart: (empty)"); return true; }
            var entries = chart.GetType().GetProperty("Entries")?.GetValue(chart) as IEnumerable;
            var parts = new List<string>();
            if (entries != null)
            {
                foreach (var e in entries)
                {
                    if (e == null) continue;
                    var t = e.GetType();
                    string label = t.GetProperty("Label")?.GetValue(e)?.ToString();
                    string value = t.GetProperty("ValueLabel")?.GetValue(e)?.ToString();
                    if (string.IsNullOrEmpty(value)) value = Convert.ToString(t.GetProperty("Value")?.GetValue(e), System.Globalization.CultureInfo.InvariantCulture);
                    parts.Add(((label ?? "") + " " + (value ?? "")).Trim());
                }
            }
            lines.Add("chart: " + (parts.Count == 0 ? "(no entries)" : string.Join(" | ", parts)));
            return true;
        }

        static void RenderListView(ListView lv, Ctx ctx, int depth, List<string> lines)
        {
            var m = ctx.M;
            if (lv.Header is View hv) Render(hv, ctx, depth + 1, lines);
            else if (lv.Header != null) lines.Add(lv.Header.ToString());

            var til = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            int before = m.Rows.Count;
            if (lv.IsGroupingEnabled)
            {
                for (int g = 0; g < til.Count; g++)
                {
                    var headerCell = til[g];
                    var header = CellText(headerCell, ctx, depth, out _);
                    if (!string.IsNullOrWhiteSpace(header)) lines.Add("  -- " + header + " --");
                    var group = til.GetGroup(g);
                    for (int i = 0; i < group.Count; i++)
                        RenderRow(lv, group[i], g, i, ctx, depth, lines);
                }
            }
            else
            {
                for (int i = 0; i < til.Count; i++)
                    RenderRow(lv, til[i], -1, i, ctx, depth, lines);
            }
            if (m.Rows.Count == before) lines.Add("  (empty list)");

            if (lv.Footer is View fv) Render(fv, ctx, depth + 1, lines);
            else if (lv.Footer != null) lines.Add(lv.Footer.ToString());
        }

        static void RenderRow(ListView lv, Cell cell, int group, int index, Ctx ctx, int depth, List<string> lines)
        {
            var m = ctx.M;
            int number = ++ctx.RowCounter;
            var saved = ctx.Row;
            ctx.Row = number;
            string text;
            try { text = CellText(cell, ctx, depth, out _); }
            finally { ctx.Row = saved; }
            // a row whose view reacts to taps: mark the row once, at its end
            bool tappable = text.Contains(" (tap)") || text.StartsWith("[tap ");
            if (tappable) text = text.Replace(" (tap)", "");
            bool selected = lv.SelectedItem != null && Equals(lv.SelectedItem, cell.BindingContext);
            bool enabled = lv.IsEnabled && cell.IsEnabled;
            lines.Add("  " + number + ". " + text + (tappable ? " (tap)" : "") + (selected ? " (selected)" : "") + (enabled ? "" : " (disabled)"));
            var c = cell;
            m.Rows.Add(new RowTarget
            {
                Number = number, Text = text, Enabled = enabled,
                Select = () =>
                {
                    if (group >= 0) lv.NotifyRowTapped(group, index, c);
                    else lv.NotifyRowTapped(index, c);
                }
            });
        }

        static string CellText(Cell cell, Ctx ctx, int depth, out List<string> parts)
        {
            parts = new List<string>();
            switch (cell)
            {
                case TextCell tc:   // also ImageCell
                    if (!string.IsNullOrEmpty(tc.Text)) parts.Add(tc.Text);
                    if (!string.IsNullOrEmpty(tc.Detail)) parts.Add(tc.Detail);
                    break;
                case SwitchCell sc:
                    parts.Add((sc.Text ?? "") + " [switch " + (sc.On ? "on" : "off") + "]");
                    break;
                case EntryCell ec:
                    parts.Add((ec.Label ?? "") + " [entry " + (ec.Placeholder ?? "") + "] = " + (ec.Text ?? ""));
                    break;
                case ViewCell vc:
                    Render(vc.View, ctx, depth + 2, parts);
                    break;
            }
            return string.Join(" | ", parts.Select(p => p.Replace("\n", " ")));
        }

        static void RenderItemsView(ItemsView iv, Ctx ctx, int depth, List<string> lines)
        {
            var m = ctx.M;
            var items = iv.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (items.Count == 0)
            {
                if (iv.EmptyView is View ev) Render(ev, ctx, depth + 1, lines);
                else lines.Add("  " + (iv.EmptyView?.ToString() ?? "(empty list)"));
                return;
            }
            var cache = s_itemViews.GetOrCreateValue(iv);
            foreach (var item in items)
            {
                int number = ++ctx.RowCounter;
                var parts = new List<string>();
                if (item != null && iv.ItemTemplate != null)
                {
                    if (!cache.TryGetValue(item, out var view))
                    {
                        var template = iv.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, iv) : iv.ItemTemplate;
                        view = template.CreateContent() as View;
                        if (view != null)
                        {
                            view.BindingContext = item;
                            view.Parent = iv;
                            cache[item] = view;
                        }
                    }
                    var saved = ctx.Row;
                    ctx.Row = number;
                    try { Render(view, ctx, depth + 2, parts); }
                    finally { ctx.Row = saved; }
                }
                else parts.Add(item?.ToString() ?? "");
                string text = string.Join(" | ", parts.Select(p => p.Replace("\n", " ")));
                bool selected = iv is SelectableItemsView siv && (Equals(siv.SelectedItem, item) || (siv.SelectedItems?.Contains(item) ?? false));
                lines.Add("  " + number + ". " + text + (selected ? " (selected)" : ""));
                var it = item;
                m.Rows.Add(new RowTarget
                {
                    Number = number, Text = text, Enabled = iv.IsEnabled,
                    Select = () =>
                    {
                        if (iv is SelectableItemsView s)
                        {
                            if (s.SelectionMode == SelectionMode.Single) s.SelectedItem = it;
                            else if (s.SelectionMode == SelectionMode.Multiple)
                            {
                                if (s.SelectedItems.Contains(it)) s.SelectedItems.Remove(it); else s.SelectedItems.Add(it);
                            }
                        }
                    }
                });
            }
        }
    }

    // ==== commands ============================================================================

    internal static class Commands
    {
        /// <summary>Runs on the UI thread: finds what the command means; returns a hint and/or the action (app code).</summary>
        public static (string hint, Action act) Prepare(PhoneHost host, string word, string rest)
        {
            var m = Screens.Build(host);
            // an open dialog is modal: only answer, back (dismiss) and help reach the phone
            if (word != "answer" && word != "back" && word != "help" && word != "?" && IsKnown(word) && DialogBlocks(host, out var blocked))
                return (blocked, null);
            switch (word)
            {
                case "help":
                case "?":
                    return (PhoneHost.CommandHelp, null);
                case "type":
                    return Type(m, rest);
                case "tap":
                case "click":
                    return Tap(host, m, rest);
                case "select":
                    return Select(m, rest);
                case "pick":
                    return Pick(m, rest);
                case "answer":
                    {
                        var d = host.PendingDialog;
                        if (d == null) return ("no dialog is open", null);
                        var hint = host.AnswerDialog(d, rest, out var act);
                        return (hint, act);
                    }
                case "back":
                    return Back(host, m);
                case "menu":
                    if (m.Flyout == null)
                    {
                        var fp = m.Chain.OfType<FlyoutPage>().LastOrDefault();
                        if (fp == null) return ("no menu on this screen", null);
                        m.Flyout = fp;
                    }
                    if (m.Flyout.IsPresented) return ("the menu is already open", null);
                    var flyout = m.Flyout;
                    return (null, () => flyout.IsPresented = true);
                default:
                    return ("unknown command '" + word + "'. " + PhoneHost.CommandHelp, null);
            }
        }

        static bool IsKnown(string word) => new[] { "type", "tap", "click", "select", "pick", "menu" }.Contains(word);

        static string Quote(string s) => "'" + s + "'";

        static bool DialogBlocks(PhoneHost host, out string hint)
        {
            var d = host.PendingDialog;
            hint = d == null ? null : "a dialog is open; answer it first: " + d;
            return d != null;
        }

        /// <summary>Splits "key rest" where key is one of the keys (longest match, case-insensitive, quotes allowed).</summary>
        static bool MatchKey(string args, IEnumerable<string> keys, out string key, out string remainder)
        {
            key = null; remainder = null;
            args = args ?? "";
            if (args.StartsWith("\""))
            {
                int end = args.IndexOf('"', 1);
                if (end > 0)
                {
                    string q = args.Substring(1, end - 1);
                    foreach (var k in keys)
                        if (PhoneHost.Eq(k, q)) { key = k; remainder = args.Substring(end + 1).TrimStart(); return true; }
                    return false;
                }
            }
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
            EntryTarget target = null; string text = null;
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
            var v = target.View;
            if (!v.IsEnabled) return ("that entry is disabled", null);
            if (v.IsReadOnly) return ("that entry is read-only", null);
            if (v.MaxLength >= 0 && text.Length > v.MaxLength) text = text.Substring(0, v.MaxLength);
            return (null, () => v.Text = text);
        }

        static (string, Action) Tap(PhoneHost host, ScreenModel m, string rest)
        {
            if (string.IsNullOrWhiteSpace(rest)) return ("tap what? tap <text> [row]", null);

            string what = rest.Trim();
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
                var clickable = m.Clicks.Select(c => "[" + (c.Text.Length > 0 ? c.Text : c.Names.FirstOrDefault() ?? c.Kind) + "]")
                    .Concat(m.Taps.Select(t => (t.Texts.FirstOrDefault() ?? t.Names.FirstOrDefault() ?? "?") + " (tap)")).Distinct().ToList();
                return ("nothing to tap called " + Quote(what) + (clickable.Count > 0 ? "; tappable: " + string.Join(", ", clickable) : "; nothing tappable on this screen"), null);
            }
            return (hint, act);
        }

        /// <summary>hint == null and act == null: no match at all.</summary>
        static (string, Action) TapText(ScreenModel m, string what, int? row)
        {
            bool RowOk(int? r) => row == null || r == row;

            // 1. buttons, toolbar items, tabs, switches by text, then by name
            var clicks = m.Clicks.Where(c => RowOk(c.Row) && PhoneHost.Eq(c.Text, what)).ToList();
            if (clicks.Count == 0) clicks = m.Clicks.Where(c => RowOk(c.Row) && c.Names.Any(n => PhoneHost.Eq(n, what))).ToList();
            // 2. views with a tap gesture, by a text they contain, then by name
            var taps = m.Taps.Where(t => RowOk(t.Row) && t.Texts.Any(x => PhoneHost.Eq(x, what))).ToList();
            if (taps.Count == 0) taps = m.Taps.Where(t => RowOk(t.Row) && t.Names.Any(n => PhoneHost.Eq(n, what))).ToList();

            if (clicks.Count == 0 && taps.Count == 0)
            {
                // 3. contained text
                clicks = m.Clicks.Where(c => RowOk(c.Row) && c.Text.Length > 0 && c.Text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                taps = m.Taps.Where(t => RowOk(t.Row) && t.Texts.Any(x => x.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            if (clicks.Count > 0)
            {
                if (clicks.Count > 1 && clicks.Select(c => c.Row).Distinct().Count() > 1)
                    return ("several " + Quote(what) + " in rows " + string.Join(", ", clicks.Select(c => c.Row?.ToString() ?? "-")) + "; say which: tap " + what + " <row>", null);
                var c0 = clicks[0];
                if (!c0.Enabled) return (Quote(what) + " is disabled", null);
                return (clicks.Count > 1 ? "several " + Quote(what) + "; tapped the first" : null, c0.Click);
            }
            if (taps.Count > 0)
            {
                // innermost view wins, as the touch goes to it
                int maxDepth = taps.Max(t => t.Depth);
                var inner = taps.Where(t => t.Depth == maxDepth).ToList();
                if (inner.Count > 1 && inner.Select(t => t.Row).Distinct().Count() > 1)
                    return ("several " + Quote(what) + " in rows " + string.Join(", ", inner.Select(t => t.Row?.ToString() ?? "-")) + "; say which: tap " + what + " <row>", null);
                var t0 = inner[0];
                if (!t0.Enabled) return (Quote(what) + " is disabled", null);
                return (null, () =>
                {
                    foreach (var r in t0.Recognizers) r.SendTapped(t0.View);
                });
            }
            // 4. a list row showing that text: tapping it taps the row
            var rows = m.Rows.Where(r => RowOk(r.Number) && r.Text.Split(new[] { " | " }, StringSplitOptions.None).Any(p => PhoneHost.Eq(p, what))).ToList();
            if (rows.Count == 0 && row == null)
                rows = m.Rows.Where(r => r.Text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (rows.Count == 1)
                return rows[0].Enabled ? ((string)null, rows[0].Select) : ("that row is disabled", (Action)null);
            if (rows.Count > 1)
                return ("several rows show " + Quote(what) + ": " + string.Join(", ", rows.Select(r => r.Number)) + "; use select <row>", null);
            return (null, null);
        }

        static (string, Action) Select(ScreenModel m, string rest)
        {
            if (m.Rows.Count == 0) return ("no list rows on this screen", null);
            RowTarget row = null;
            if (int.TryParse(rest.Trim(), out int n))
            {
                row = m.Rows.FirstOrDefault(r => r.Number == n);
                if (row == null) return ("no row " + n + "; rows are 1.." + m.Rows.Count, null);
            }
            else
            {
                var rows = m.Rows.Where(r => r.Text.IndexOf(rest.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (rows.Count == 0) return ("no row shows " + Quote(rest) + "; select <row number>", null);
                if (rows.Count > 1) return ("several rows show " + Quote(rest) + ": " + string.Join(", ", rows.Select(r => r.Number)), null);
                row = rows[0];
            }
            if (!row.Enabled) return ("row " + row.Number + " is disabled", null);
            return (null, row.Select);
        }

        static (string, Action) Pick(ScreenModel m, string rest)
        {
            if (m.Pickers.Count == 0) return ("no picker on this screen", null);
            rest = rest.Trim();

            Action Choose(Picker p, string item, out string hint)
            {
                hint = null;
                var items = p.Items.ToList();
                int idx = items.FindIndex(s => PhoneHost.Eq(s, item));
                if (idx < 0 && int.TryParse(item, out int k) && k >= 1 && k <= items.Count) idx = k - 1;
                if (idx < 0)
                {
                    var contains = items.Select((s, i) => (s, i)).Where(x => x.s.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    if (contains.Count == 1) idx = contains[0].i;
                }
                if (idx < 0) return null;
                if (!p.IsEnabled) { hint = "that picker is disabled"; return null; }
                int chosen = idx;
                return () => p.SelectedIndex = chosen;
            }

            // "pick <picker> <item>"
            foreach (var pt in m.Pickers)
            {
                if (MatchKey(rest, pt.Keys, out _, out var item) && item.Length > 0)
                {
                    var a = Choose(pt.Picker, item, out var h);
                    if (a != null || h != null) return (h, a);
                }
            }
            // "pick <item>" on the only picker that has it
            var matches = m.Pickers.Select(pt => (pt, act: Choose(pt.Picker, rest, out var h), h)).Where(x => x.act != null || x.h != null).ToList();
            if (matches.Count == 1) return (matches[0].h, matches[0].act);
            if (matches.Count > 1)
                return ("several pickers have " + Quote(rest) + "; say which: pick <picker> <item>; pickers: " + string.Join(", ", m.Pickers.Select(p => p.Index + "=" + Quote(p.Keys.First()))), null);
            return ("no picker item " + Quote(rest) + "; options: " + string.Join("; ", m.Pickers.Select(p => Quote(p.Keys.First()) + ": " + string.Join(" | ", p.Picker.Items))), null);
        }

        static (string, Action) Back(PhoneHost host, ScreenModel m)
        {
            var d = host.PendingDialog;
            if (d != null)
            {
                // the back key dismisses a dialog: an alert answers false (cancel), a sheet or prompt null
                return (null, () =>
                {
                    host.RemoveDialog(d);
                    if (d.AlertArgs != null) d.AlertArgs.SetResult(false);
                    if (d.SheetArgs != null) d.SheetArgs.SetResult(null);
                    if (d.PromptArgs != null) d.PromptArgs.SetResult(null);
                });
            }
            var app = host.App;
            var flyout = m.Chain.OfType<FlyoutPage>().LastOrDefault(f => f.IsPresented);
            if (flyout != null) return (null, () => flyout.IsPresented = false);   // back closes an open drawer
            var modals = app.NavigationProxy.ModalStack;
            if (modals.Count > 0)
            {
                var top = modals[modals.Count - 1];
                return (null, () =>
                {
                    if (!top.SendBackButtonPressed()) app.NavigationProxy.PopModalAsync();
                });
            }
            var main = app.MainPage;
            if (main == null) return ("no page", null);
            return (null, () =>
            {
                if (!main.SendBackButtonPressed())
                    host.Note("back on the first page: the phone would leave the app (it keeps running here)");
            });
        }
    }
}
