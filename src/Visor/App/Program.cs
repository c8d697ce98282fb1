/*
 * Runs the program as a single instance. Main installs error logging for the AppDomain, WinForms
 * and the WPF dispatcher, then takes a named mutex before starting anything else. A start that
 * fails to get the mutex exits; without --tray or --after-update, it first signals the running
 * instance through a named auto-reset event. The owner creates that event, starts the Shell, and
 * runs a background thread that turns each signal into an OpenSettings call on the UI thread. The
 * mutex is released by the Shell's callback and again after Run returns, and the second call does
 * nothing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZenlaLor.Datalogger;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// Entry point. Without an argument it opens the settings window, --tray stays in the tray,
    /// and --after-update is the relaunch of an update: it waits up to 20 seconds for the older
    /// instance to release the mutex and gives up otherwise.
    /// </summary>
    internal static class Program
    {
        public const string MutexName = "ZenlaLorVisorApp";
        public const string ShowEventName = "ZenlaLorVisorApp.Show";
        private const int AfterUpdateWaitMs = 20000;
        private static Mutex _mutex;
        /// <summary>
        /// Records whether this process holds the mutex; ReleaseMutex calls Mutex.ReleaseMutex only
        /// when this is true, since releasing a mutex the thread doesn't own throws.
        /// </summary>
        private static bool _owned;

        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>Full path of this program's assembly.</summary>
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        [STAThread]
        private static int Main(string[] args)
        {
            bool tray = HasArg(args, "--tray");
            bool afterUpdate = HasArg(args, "--after-update");
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { LoaderLog.Error("Uventet fejl" + (e.IsTerminating ? " (programmet stopper)" : "") + ": " + e.ExceptionObject); };
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { LoaderLog.Error("Uventet fejl i ikonet: " + e.Exception); };
            System.Windows.Forms.Application.EnableVisualStyles();
            // Losing the mutex exits with 1 only for an --after-update relaunch; a plain second
            // start ends with 0.
            if (!TakeMutex(tray, afterUpdate)) return afterUpdate ? 1 : 0;
            LoaderLog.Info("Brinotra Visor " + LoaderInfo.Version + " starter" + (args.Length > 0 ? " (" + string.Join(" ", args) + ")" : "") + " fra " + ExePath);
            int code = 0;
            try
            {
                // The named event is created only once the mutex is held, and AutoReset makes each
                // Set wake exactly one WaitOne in ListenForShow.
                using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName))
                {
                    Application app = new Application();
                    // With OnExplicitShutdown the application keeps running with no window open,
                    // and Run returns only after an explicit Shutdown.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Shell shell = new Shell(app, delegate { ReleaseMutex(); });
                    // Marking the exception handled logs it and keeps the dispatcher running
                    // instead of ending the process.
                    app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e) { LoaderLog.Error("Uventet fejl: " + e.Exception); e.Handled = true; };
                    app.SessionEnding += shell.OnSessionEnding;
                    app.Startup += delegate
                    {
                        // True only on a plain start, so --tray and --after-update start without
                        // opening the settings window.
                        shell.Start(!tray && !afterUpdate);
                        ListenForShow(show, app.Dispatcher, shell);
                    };
                    code = app.Run();
                }
            }
            catch (Exception e) { LoaderLog.Error("Programmet stoppede med en fejl: " + e); code = 1; }
            ReleaseMutex();
            LoaderLog.Info("Brinotra Visor er lukket");
            // Environment.Exit ends the process even if foreground threads remain, so the return
            // below is not reached.
            Environment.Exit(code);
            return code;
        }

        private static bool HasArg(string[] args, string name)
        {
            foreach (string a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Takes the single-instance mutex; after an update it waits for the old instance, otherwise a
        /// second start without --tray asks the running instance to open its settings window.
        /// </summary>
        private static bool TakeMutex(bool tray, bool afterUpdate)
        {
            // With initiallyOwned true, _owned comes back true only when this call both created
            // and took the mutex.
            try { _mutex = new Mutex(true, MutexName, out _owned); }
            catch (Exception e) { LoaderLog.Error("Mutex'en " + MutexName + " kunne ikke åbnes: " + e.Message); return false; }
            if (!_owned && afterUpdate)
            {
                // An AbandonedMutexException means the old owner ended without releasing it; the
                // wait has still acquired the mutex, so it counts as owned.
                try { _owned = _mutex.WaitOne(AfterUpdateWaitMs); }
                catch (AbandonedMutexException) { _owned = true; }
            }
            if (_owned) return true;
            if (afterUpdate) LoaderLog.Warn("Den gamle instans lukkede ikke inden for " + (AfterUpdateWaitMs / 1000) + " s; denne start opgives");
            else if (!tray) SignalShow();
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        private static void ReleaseMutex()
        {
            Mutex m = _mutex;
            if (m == null) return;
            // The field is cleared before release, so a second call, from the Shell callback or
            // from Main, returns at the null check.
            _mutex = null;
            try { if (_owned) m.ReleaseMutex(); }
            catch (Exception e) { LoaderLog.Warn("Mutex'en kunne ikke frigives: " + e.Message); }
            _owned = false;
            m.Dispose();
        }

        /// <summary>Signals the running instance to open its settings window, retrying briefly while it is starting.</summary>
        private static void SignalShow()
        {
            try
            {
                // Passing -1 lets any process, including the running instance, bring its window to
                // the foreground.
                AllowSetForegroundWindow(-1);
                // Ten tries 200 ms apart give an instance that is still starting about two seconds
                // to create the event; after that, the signal is silently dropped.
                for (int retry = 0; retry < 10; retry++)
                {
                    EventWaitHandle h;
                    if (EventWaitHandle.TryOpenExisting(ShowEventName, out h)) { using (h) { h.Set(); } return; }
                    Thread.Sleep(200);
                }
            }
            catch (Exception e) { LoaderLog.Warn("Den kørende instans kunne ikke nås: " + e.Message); }
        }

        /// <summary>A background thread waits for the signal and opens the settings window on the UI thread.</summary>
        private static void ListenForShow(EventWaitHandle show, Dispatcher ui, Shell shell)
        {
            new Thread(delegate ()
            {
                try
                {
                    // The loop wakes once per Set and stops sending signals once Shell.Exiting is
                    // true; IsBackground keeps this thread from holding the process open.
                    while (show.WaitOne())
                    {
                        if (shell.Exiting) return;
                        // BeginInvoke queues OpenSettings on the dispatcher's thread, which owns
                        // the WPF windows.
                        ui.BeginInvoke((Action)shell.OpenSettings);
                    }
                }
                catch (Exception e) { LoaderLog.Warn("Signalet fra en anden start stoppede: " + e.Message); }
            }) { IsBackground = true, Name = "ZenlaLor.Visor.Show" }.Start();
        }
    }
}
