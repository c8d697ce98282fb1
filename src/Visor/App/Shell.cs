using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZenlaLor.Datalogger;

namespace ZenlaLor.Visor.App {
    // Programmets liv i Windows: kernens start og stop, bakkeikonet, tasterne og
    // indstillingsvinduet. Kaldes kun fra UI-tråden, undtagen det der står i sin egen
    // kommentar.
    internal sealed class Shell {
        /// <summary>
        /// Upper bound for the whole stop: StopCore waits this long for the starter thread, Exit
        /// polls the stopper for this long, and Windows' session end joins the stopper for this
        /// long before the program goes on without it.
        /// </summary>
        public const int StopCapMs = 12000;

        private readonly Application _app;
        private readonly Dispatcher _ui;
        private readonly Action _releaseMutex;

        private TrayIcon _tray;
        private Hotkeys _keys;
        private SettingsWindow _settings;
        private DispatcherTimer _poll;
        private DispatcherTimer _activate;
        private DispatcherTimer _stopWait;
        private Thread _starter;
        private Thread _stopper;

        // Kernens start er afsluttet: status og aktivering må først hentes nu.
        private volatile bool _coreReady;

        // Lukningen er begyndt; sættes aldrig tilbage.
        private volatile bool _exiting;
        // Kerne som allerede ventede ved start; den aktiveres ikke i denne kørsel.
        private volatile string _stuckStaged;
        /// <summary>
        /// These three flags are touched only on the UI thread, so they need no lock; _polling and
        /// _activating each allow one background request at a time.
        /// </summary>
        private bool _polling;
        private bool _activating;
        private bool _finished;
        private Dictionary<string, string> _status = new Dictionary<string, string>();

        public Shell(Application app, Action releaseMutex) {
            _app = app;
            _ui = app.Dispatcher;
            _releaseMutex = releaseMutex;
        }

        public bool Exiting { get { return _exiting; } }

        // --- start ------------------------------------------------------------

        // Viser programmet med det samme — ikonet og indstillingsvinduet åbner i
        // sekunder i stedet for at vente på kernen — mens kernen starter i baggrunden.
        public void Start(bool openSettings) {
            try {
                // Each part is set up in its own try so a failing icon, hotkey file or binding
                // factory leaves the rest running; _tray and _keys stay null then, and every later
                // use checks for that.
                _tray = new TrayIcon(OpenSettings, () => Exit(null), RunCore, Program.ExePath);
            } catch (Exception e) {
                LoaderLog.Error("Ikonet kunne ikke vises: " + e);
            }

            try {
                _keys = new Hotkeys(Path.Combine(CoreHost.DataDir, "app-keys.json"), Trigger);
            } catch (Exception e) {
                LoaderLog.Error("Tasterne kunne ikke startes: " + e);
            }
            try {
                // The factory must be handed over before the core starts, because the core asks
                // BindingFor for its key controls; BindingFor returns null while _keys is null.
                CoreHost.Instance.SetBindingFactory(BindingFor);
            } catch (Exception e) {
                LoaderLog.Error("Tasternes kontrol kunne ikke gives til kernen: " + e);
            }

            _starter = new Thread(StartCore);
            // A background thread, so a core start that hangs never keeps the process alive after
            // WPF shuts down.
            _starter.IsBackground = true;
            _starter.Name = "ZenlaLor.Visor.Start";
            _starter.Start();

            // Status hentes hvert sekund; Poll venter selv til kernen er klar.
            _poll = Every(TimeSpan.FromSeconds(1), Poll);

            // Hvert minut spørges om en ny version eller kerne venter på at blive aktiveret.
            _activate = Every(TimeSpan.FromSeconds(60), CheckActivation);

            if (openSettings) OpenSettings();
        }

        // Kernens start kan være langsom og foregår udenfor UI-tråden. Fejl logges, så
        // programmet kører videre uden kernen.
        private void StartCore() {
            // If Exit came first, the core is not started at all, but OnCoreStarted is still
            // posted so _coreReady becomes true and the shutdown path behaves the same.
            if (_exiting) { Post(OnCoreStarted); return; }
            try {
                CoreHost.Instance.Start();
            } catch (Exception e) {
                LoaderLog.Error("Kernen kunne ikke startes: " + e);
            }
            try {
                // Et skift som stadig venter efter start uden at iRacing kører, kunne
                // kernen ikke aktivere; det forsøges ikke igen i denne kørsel.
                string staged = CoreHost.ReadState().Staged;
                if (staged != null && !CoreHost.IracingRunning()) {
                    _stuckStaged = staged;
                    LoaderLog.Warn("Kerne " + staged +
                                   " venter stadig efter start og aktiveres ikke i denne kørsel");
                }
            } catch (Exception e) {
                LoaderLog.Warn("Kernens tilstand kunne ikke læses: " + e.Message);
            }
            // The update checks are only started when no shutdown is under way, since StopCore
            // stops them only after this thread is joined.
            if (!_exiting) {
                try { Updater.Instance.Start(); }
                catch (Exception e) { LoaderLog.Error("Opdateringstjek kunne ikke startes: " + e); }
                try { AppUpdater.Instance.Start(); }
                catch (Exception e) { LoaderLog.Error("Programmets opdateringstjek kunne ikke startes: " + e); }
            }
            // Posted even when every step above failed, so the tray never stays waiting for a core
            // that will not arrive.
            Post(OnCoreStarted);
        }

        private void OnCoreStarted() {
            // Set before the _exiting check so that OpenSettings, when it runs later, builds the
            // window as ready.
            _coreReady = true;
            if (_exiting) return;
            // Kernens rigtige ikon, når den viser et — ellers bliver standardikonet.
            if (_tray != null) _tray.SetIcon(CoreHost.Instance.MenuIconPng());
            // Et allerede åbent vindue viser nu kernens visning.
            if (_settings != null) _settings.ShowView();
            // Tilstanden hentes straks i stedet for ved næste tick.
            Poll();
        }

        // Kernekald foregår i en trådpool-tråd, aldrig i UI-tråden. Fejler kaldet,
        // logges det, og status hentes bagefter.
        private void RunCore(Action call) {
            ThreadPool.QueueUserWorkItem(delegate {
                try { call(); }
                catch (Exception e) { LoaderLog.Warn("Kald til kernen fejlede: " + e.Message); }
                // Status is fetched again after every action, so the menu shows the action's
                // effect without waiting for the next one-second tick.
                Post(Poll);
            });
        }

        // En genvejstast kører som alle brugerhandlinger via RunCore.
        private void Trigger(string action) {
            RunCore(delegate { CoreHost.Instance.OnAction(action); });
        }

        // Kernen får en tastekontrol til hver handling der har et navn i tastefilen.
        private object BindingFor(string full, string friendly) {
            var keys = _keys;
            string name = BindingsFile.ActionName(full);
            if (keys == null || name == null) return null;
            return new KeyBindingControl(keys, name, string.IsNullOrEmpty(friendly) ? name : friendly);
        }

        // --- status -----------------------------------------------------------

        // Status læses én gang i sekundet til bakkens menu og tooltip. Kun én
        // forespørgsel ad gangen; en fejl logges.
        private void Poll() {
            // A tick that arrives while a request is still out is dropped rather than queued, so a
            // slow core never builds up a backlog of threads.
            if (_polling || _exiting || !_coreReady) return;   // først efter kernens start
            _polling = true;
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, string> st = null;
                try { st = CoreHost.Instance.Status(); }
                catch (Exception e) { LoaderLog.Warn("Status fejlede: " + e.Message); }
                Post(delegate {
                    // Cleared on the UI thread even on failure or during shutdown; otherwise
                    // polling would stop for good.
                    _polling = false;
                    if (st == null || _exiting) return;
                    _status = st;
                    if (_tray != null) _tray.Apply(st);
                });
            });
        }

        // Mens placeringen redigeres, sker ingen aktivering.
        private bool Editing {
            get { string v; return _status.TryGetValue("visor_edit", out v) && v == "1"; }
        }

        // --- aktivering -------------------------------------------------------

        // Spørger i baggrunden om en bekræftet setup eller en ny kerne venter, og
        // aktiverer den når indstillingerne er lukket og der ikke redigeres.
        private void CheckActivation() {
            // These flags are read on the UI thread before handing off; Activate checks them again
            // when the result comes back, because the window may have opened in the meantime.
            if (_exiting || _activating || !_coreReady || _settings != null || Editing) return;
            bool pending = AppUpdater.Instance.HasPending;
            string stuck = _stuckStaged;
            _activating = true;
            ThreadPool.QueueUserWorkItem(delegate {
                string step = null;
                try {
                    // Taking the setup here only confirms that one is verified; InstallSetup takes
                    // it again after stop, and if it is gone by then a relaunch happens instead.
                    if (pending && AppUpdater.Instance.TakeVerifiedSetup() == null) pending = false;
                    // Kernen som allerede ventede ved start springes over.
                    string staged = CoreHost.ReadState().Staged;
                    if (staged == stuck) staged = null;
                    // Næste trin beregnes kun når noget venter.
                    if (pending || staged != null)
                        step = AppUpdater.NextStep(pending, staged,
                                                   CoreHost.IracingRunning(), false, false);
                } catch (Exception e) { LoaderLog.Warn("Aktiveringstjek fejlede: " + e.Message); }
                // _activating is cleared on the UI thread before Activate runs, so an exception
                // inside Activate does not block later checks.
                Post(delegate { _activating = false; Activate(step); });
            });
        }

        private void Activate(string step) {
            if (step == null || _exiting || _settings != null || Editing) return;
            if (step == AppUpdater.StepSetup) {
                LoaderLog.Info("Programmet lukker og installerer den nye version");
                // Setup'en startes først når programmet er stoppet og mutex'en frigivet.
                Exit(InstallSetup);
            } else {
                LoaderLog.Info("En ny kerne venter: programmet starter igen");
                // Exit only happens after the new process has actually been started; if the launch
                // fails, the program keeps running.
                if (Relaunch()) Exit(null);
            }
        }

        private void InstallSetup() {
            string path = AppUpdater.Instance.TakeVerifiedSetup();
            if (path != null) {
                try {
                    // Marked before starting, so a setup that fails is not picked up again as new
                    // after the next start.
                    AppUpdater.Instance.MarkTried(path);
                    Process.Start(new ProcessStartInfo(path, AppUpdater.SetupArgs) {
                        UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)
                    }).Dispose();
                    LoaderLog.Info("Setup'en er startet: " + path + " " + AppUpdater.SetupArgs);
                    return;
                } catch (Exception e) {
                    LoaderLog.Error("Setup'en kunne ikke startes: " + e.Message);
                }
            }
            Relaunch();   // kunne setup'en ikke startes, starter programmet igen alligevel
        }

        // Programmet starter sig selv igen med opdateringsflaget.
        private static bool Relaunch() {
            try {
                Process.Start(new ProcessStartInfo(Program.ExePath, "--after-update") {
                    UseShellExecute = false
                }).Dispose();
                return true;
            } catch (Exception e) {
                LoaderLog.Error("Programmet kunne ikke startes igen: " + e.Message);
                return false;
            }
        }

        // --- indstillinger ----------------------------------------------------

        // Må kun kaldes fra UI-tråden.
        public void OpenSettings() {
            try {
                // Under lukningen åbnes intet vindue.
                if (_exiting) return;
                if (_settings == null) {
                    var w = new SettingsWindow(_coreReady);
                    // Clears the field only if it still points at this window, so a stale Closed
                    // event cannot clear a newer window.
                    w.Closed += delegate { if (_settings == w) _settings = null; };
                    _settings = w;
                    w.Show();
                }
                // A second open, from the menu or a double-click, brings the existing window
                // forward instead of opening another.
                if (_settings.WindowState == WindowState.Minimized) _settings.WindowState = WindowState.Normal;
                _settings.Activate();
            } catch (Exception e) {
                LoaderLog.Error("Indstillingerne kunne ikke åbnes: " + e);
            }
        }

        // --- lukning ----------------------------------------------------------

        // Må kun kaldes fra UI-tråden. Stopper alt, og er der noget som først kan ske
        // når kernen er stoppet — et genstartet program eller en opdateringsinstaller —
        // kører det når kernen er stoppet eller tiden er udløbet.
        public void Exit(Action after) {
            // Every later exit request, including a second setup activation, is ignored; the first
            // caller's after-action is the one that runs.
            if (_exiting) return;
            _exiting = true;
            LoaderLog.Info("Brinotra Visor lukker");
            StopUi();
            StartStopper();
            DateTime until = DateTime.UtcNow.AddMilliseconds(StopCapMs);
            _stopWait = Every(TimeSpan.FromMilliseconds(100), delegate {
                // The wait polls on the UI thread instead of blocking it, so WPF keeps pumping
                // messages while the core stops.
                if (_stopper.IsAlive && DateTime.UtcNow < until) return;
                _stopWait.Stop();
                Finish(after);
            });
        }

        // Windows lukker (genstart, log off): kernen stoppes inden Windows standser
        // programmet — ellers overlever processen lige til den dør hårdt. Svar inden for
        // Windows' egen frist og vis ikke noget modalt, ellers stoppes programmet midt i.
        public void OnSessionEnding(object sender, SessionEndingCancelEventArgs e) {
            try {
                LoaderLog.Info("Windows lukker (" + e.ReasonSessionEnding + ")");
                // Exit may already be in progress; then only its timer is stopped and Finish is
                // called directly, and the _finished flag keeps Finish from running twice.
                if (!_exiting) {
                    _exiting = true;
                    StopUi();
                    StartStopper();
                }
                if (_stopWait != null) _stopWait.Stop();
                // This blocks the UI thread on purpose: WPF closes the session once this handler
                // returns.
                if (_stopper != null && !_stopper.Join(StopCapMs))
                    LoaderLog.Warn("Kernen stoppede ikke i tide");
                Finish(null);
            } catch (Exception ex) {
                LoaderLog.Error("Fejl ved Windows' lukning: " + ex);
            }
        }

        // Timere, vindue, taster og ikon fjernes her på UI-tråden — den eneste tråd der
        // må røre dem.
        private void StopUi() {
            if (_poll != null) _poll.Stop();
            if (_activate != null) _activate.Stop();
            if (_settings != null) {
                try { _settings.Close(); }
                catch (Exception e) { LoaderLog.Warn("Indstillingerne kunne ikke lukkes: " + e.Message); }
                _settings = null;
            }
            if (_keys != null) { _keys.Dispose(); _keys = null; }
            if (_tray != null) {
                try { _tray.Dispose(); }
                catch (Exception e) { LoaderLog.Warn("Ikonet kunne ikke fjernes: " + e.Message); }
                _tray = null;
            }
            try { AppUpdater.Instance.Stop(); }
            catch (Exception e) { LoaderLog.Warn("Programmets opdatering kunne ikke stoppes: " + e.Message); }
        }

        private void StartStopper() {
            _stopper = new Thread(StopCore);
            _stopper.IsBackground = true;
            _stopper.Name = "ZenlaLor.Visor.Stop";
            _stopper.Start();
        }

        // Udenfor UI-tråden: venter på starten og stopper derefter opdateringstjekket
        // og kernen.
        private void StopCore() {
            var starter = _starter;
            // Waits for the start to finish first, so Stop cannot run before or during Start;
            // after StopCapMs it goes on anyway.
            if (starter != null) starter.Join(StopCapMs);
            try { Updater.Instance.Stop(); }
            catch (Exception e) { LoaderLog.Warn("Opdateringstjekket kunne ikke stoppes: " + e.Message); }
            // Stopped again here, since the starter may have started it after StopUi stopped it.
            try { AppUpdater.Instance.Stop(); }
            catch (Exception e) { LoaderLog.Warn("Programmets opdatering kunne ikke stoppes: " + e.Message); }

            // Under låsen markeres stoppet, så en genstart af overlayet fra menuen ikke
            // tænder det igen.
            lock (TrayIcon.RestartLock) { TrayIcon.CoreStopping = true; }
            try { CoreHost.Instance.Stop(); }
            catch (Exception e) { LoaderLog.Error("Fejl ved stop: " + e.Message); }
        }

        // Kernens stopkald er færdigt eller tiden udløb: mutex'en frigives, det
        // efterfølgende trin køres og WPF lukkes.
        void Finish(Action after) {
            if (_finished) return;
            // Guards against the timer and the session-end path both calling Finish.
            _finished = true;

            if (_stopper != null && _stopper.IsAlive)
                LoaderLog.Warn("Kernen stoppede ikke inden for " + StopCapMs / 1000 +
                               " s; programmet lukker alligevel");

            // The mutex is released before the after-action, so a relaunched program or the
            // installer does not find this instance still holding it.
            try { _releaseMutex(); }
            catch (Exception e) { LoaderLog.Warn("Mutex'en kunne ikke frigives: " + e.Message); }

            if (after != null)
                try { after(); }
                catch (Exception e) { LoaderLog.Error("Fejl efter stop: " + e); }

            try { _app.Shutdown(); }
            catch (Exception e) { LoaderLog.Error("WPF kunne ikke lukkes: " + e.Message); }
        }

        // Kører a på UI-tråden; fejl fanges af Guard.
        private void Post(Action a) {
            try {
                // Fails once the dispatcher has shut down; such late results are only logged.
                _ui.BeginInvoke((Action)delegate { Guard(a); });
            } catch (Exception e) {
                LoaderLog.Warn("UI-tråden kunne ikke nås: " + e.Message);
            }
        }

        private DispatcherTimer Every(TimeSpan every, Action tick) {
            // Background priority lets ticks give way to input and rendering, and each tick goes
            // through Guard so that one exception does not take the program down.
            var timer = new DispatcherTimer(DispatcherPriority.Background, _ui);
            timer.Interval = every;
            timer.Tick += delegate { Guard(tick); };
            timer.Start();
            return timer;
        }

        // En fejl i en handling logges i stedet for at stoppe programmet.
        private static void Guard(Action a) {
            try { a(); }
            catch (Exception e) { LoaderLog.Error("Uventet fejl: " + e); }
        }
    }
}
