/*
 * Shows the program's notification-area icon and menu and keeps them in step with the core's
 * status. The constructor builds the menu once and routes every click through Safe; items that
 * touch the core hand their work to the runCore delegate, which Shell supplies as RunCore so the
 * call leaves the UI thread. Shell's poll passes each status dictionary to Apply, and SetIcon
 * redraws the icon once the core's image arrives. RestartLock and CoreStopping are shared with
 * Shell.StopCore so an overlay restart and the core's shutdown cannot interleave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLor.Datalogger;

namespace ZenlaLor.Visor.App {
    // Ikonet i bakken og dets menu.
    internal sealed class TrayIcon : IDisposable {
        /// <summary>
        /// Paired by index: item i shows PresetNames[i] and sets visor_preset to PresetIds[i], so
        /// both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] PresetIds   = { "race", "practice", "stream", "vr" };
        private static readonly string[] PresetNames = { "Løb", "Træning", "Stream", "VR" };

        // Genstart af overlayet og lukning af kernen udelukker hinanden: CoreStopping
        // sættes under låsen når lukningen begynder, og en senere genstart gør da intet.
        internal static readonly object RestartLock = new object();
        /// <summary>
        /// Read and written only inside RestartLock; Shell.StopCore sets it when shutdown begins,
        /// and nothing here sets it back.
        /// </summary>
        internal static bool CoreStopping;

        private readonly NotifyIcon _icon = new NotifyIcon();
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private readonly Font _bold;
        private readonly ToolStripMenuItem _status;
        private readonly ToolStripMenuItem _edit;
        private readonly ToolStripMenuItem _hide;
        private readonly ToolStripMenuItem _mode;
        private readonly ToolStripMenuItem[] _presets = new ToolStripMenuItem[PresetIds.Length];
        private readonly ToolStripMenuItem _restart;
        private readonly ToolStripMenuItem _autostart;
        private readonly Action<Action> _runCore;
        private readonly string _exe;

        /// <summary>
        /// The Icon and the handle from GetHicon are tracked apart because Icon.FromHandle does not
        /// take ownership of the handle; both are released on replacement and in Dispose.
        /// </summary>
        private Icon _current;
        private IntPtr _hicon = IntPtr.Zero;

        public TrayIcon(Action openSettings, Action quit, Action<Action> runCore, string exe) {
            _runCore = runCore;
            _exe = exe;

            var title = new ToolStripMenuItem("Brinotra Visor " + LoaderInfo.Version);
            title.Enabled = false;
            _status = new ToolStripMenuItem("Starter");
            _status.Enabled = false;
            var settings = new ToolStripMenuItem("Indstillinger…");
            _bold = new Font(settings.Font, FontStyle.Bold);
            settings.Font = _bold;
            settings.Click += Safe(openSettings);
            _edit = new ToolStripMenuItem("Rediger placering");
            _edit.Click += Safe(() => Core(() => CoreHost.Instance.OnAction("Visor.Edit")));
            _hide = new ToolStripMenuItem("Skjul kort");
            _hide.Click += Safe(() => Core(() => CoreHost.Instance.OnAction("Visor.Toggle")));
            _mode = new ToolStripMenuItem("Tilstand");
            for (int i = 0; i < PresetIds.Length; i++) {
                // id is copied into a per-iteration local so each click lambda captures its own
                // preset; capturing i would see its value after the loop.
                string id = PresetIds[i];
                var item = new ToolStripMenuItem(PresetNames[i]);
                item.Click += Safe(() => Core(() => CoreHost.Instance.SetSetting("visor_preset", id)));
                _presets[i] = item;
                _mode.DropDownItems.Add(item);
            }
            _restart = new ToolStripMenuItem("Genstart overlay");
            _restart.Click += Safe(() => Core(RestartOverlay));
            _autostart = new ToolStripMenuItem("Start med Windows");
            _autostart.Click += Safe(ToggleAutostart);   // virker uden kernen også
            var exit = new ToolStripMenuItem("Afslut");
            exit.Click += Safe(quit);

            _menu.Items.AddRange(new ToolStripItem[] {
                title, _status, new ToolStripSeparator(), settings,
                _edit, _hide, _mode, _restart,
                new ToolStripSeparator(), _autostart,
                new ToolStripSeparator(), exit
            });
            // The checkmark is reread on every opening, so a change made outside the program shows
            // before ToggleAutostart inverts it.
            _menu.Opening += delegate {
                try { _autostart.Checked = Autostart.IsOn(); }
                catch (Exception e) { LoaderLog.Warn("Start med Windows kunne ikke læses: " + e.Message); }
            };

            Apply(new Dictionary<string, string>());   // menuens tilstand sættes med det samme

            _icon.ContextMenuStrip = _menu;
            _icon.DoubleClick += Safe(openSettings);
            SetIcon(null);                             // standardmærket indtil kernen er klar
            _icon.Visible = true;
        }

        private void Core(Action a) {
            _runCore(a);
        }

        // Fejl i menuens handlinger logges.
        private static EventHandler Safe(Action a) {
            return delegate {
                try { a(); }
                catch (Exception e) { LoaderLog.Warn("Bakkemenuen: " + e); }
            };
        }

        private void ToggleAutostart() {
            // The new state is the inverse of the checkmark last read on opening; the checkmark
            // changes only after Autostart.Set succeeds, and on failure it stays and a warning
            // balloon appears.
            bool on = !_autostart.Checked;
            try {
                Autostart.Set(on, _exe);
                _autostart.Checked = on;
                LoaderLog.Info("Start med Windows " + (on ? "slået til" : "slået fra"));
            } catch (Exception e) {
                LoaderLog.Warn("Start med Windows kunne ikke ændres: " + e.Message);
                _icon.ShowBalloonTip(5000, LoaderInfo.Product,
                    "Start med Windows kunne ikke ændres.", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and may hold RestartLock for about five seconds.
        /// Shell.StopCore needs the same lock to set CoreStopping, so shutdown waits for a restart
        /// in progress, and a restart queued after shutdown began returns without re-enabling the
        /// overlay.
        /// </summary>
        private static void RestartOverlay() {
            lock (RestartLock) {
                // Er lukningen begyndt, genstartes intet.
                if (CoreStopping) return;
                // Overlayet slukkes, der ventes op til 5 sekunder på at det er stoppet,
                // og det tændes igen.
                CoreHost.Instance.SetSetting("visor_enabled", "0");
                // Status is checked every 100 ms, about 50 times, until visor_enabled is "0" and
                // visor_host is "stopped"; if the deadline passes first, the overlay is re-enabled
                // anyway.
                DateTime until = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < until) {
                    Dictionary<string, string> st = CoreHost.Instance.Status();
                    if (Get(st, "visor_enabled") == "0" && Get(st, "visor_host") == "stopped")
                        break;
                    System.Threading.Thread.Sleep(100);
                }
                CoreHost.Instance.SetSetting("visor_enabled", "1");
            }
            LoaderLog.Info("Overlayet er genstartet fra menuen");
        }

        // --- status -----------------------------------------------------------

        // Menuen og tooltippet følger kernens status.
        public void Apply(Dictionary<string, string> st) {
            if (st == null) return;
            string line = StatusLine(st);
            string menu = Clip(line, 80).Replace("&", "&&");   // & ville ellers blive en genvej
            if (_status.Text != menu) _status.Text = menu;

            // Tooltippet har sin egen grænse.
            string tip = Clip("Brinotra Visor: " + line, MaxTip);
            if (_icon.Text != tip) _icon.Text = tip;

            // The mode menu needs only a reported visor_enabled, while edit, hide and restart need
            // "1": {"visor_enabled":"0"} enables the mode menu and disables the other three, and
            // the constructor's empty dictionary disables all four.
            bool state = st.ContainsKey("visor_enabled");    // uden kernens svar er tilstanden ukendt
            bool on = Get(st, "visor_enabled") == "1";
            _edit.Enabled = on;
            _edit.Checked = Get(st, "visor_edit") == "1";
            _hide.Enabled = on;
            _hide.Checked = Get(st, "visor_hidden_by_user") == "1";
            _mode.Enabled = state;
            string preset = Get(st, "visor_preset");
            for (int i = 0; i < PresetIds.Length; i++) _presets[i].Checked = PresetIds[i] == preset;
            _restart.Enabled = on;
        }

        // En hjælpelinje i bakken taler til brugeren.
        internal static string StatusLine(Dictionary<string, string> st) {
            // A lock takes priority over text: locked "1" with an empty locked_by gives "Kører i
            // et andet program", and without a lock a missing or empty text gives "Starter".
            if (Get(st, "locked") == "1") {
                string other = Get(st, "locked_by");
                return "Kører i " + (other.Length > 0 ? other : "et andet program");
            }
            string text = Get(st, "text");
            return text.Length > 0 ? text : "Starter";
        }

        // Tooltippet tåler højst 63 tegn, og menu-tekster tåler ikke linjeskift.
        public const int MaxTip = 63;

        /// <summary>
        /// Null becomes empty and line breaks become spaces; a longer string keeps max - 1
        /// characters plus an ellipsis, so the result is exactly max long. A 60-character line plus
        /// the 16-character "Brinotra Visor: " prefix is 76, cut to 62 plus "…". max must be at
        /// least 1.
        /// </summary>
        internal static string Clip(string s, int max) {
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ');
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        private static string Get(Dictionary<string, string> d, string key) {
            string v;
            // Returns "" for a null dictionary, a missing key or a null value, so callers compare
            // and read Length without null checks.
            return d != null && d.TryGetValue(key, out v) && v != null ? v : "";
        }

        // --- ikon -------------------------------------------------------------

        // Kernens menuikon (eller standardmærket) tegnes på en afrundet mørk baggrund.
        public void SetIcon(byte[] png) {
            // The side follows the system's small-icon width clamped to 16–64 pixels: a width of
            // 20 stays 20, a width of 8 becomes 16.
            int size = Math.Max(16, Math.Min(64,
                SystemInformation.SmallIconSize.Width));
            using (Bitmap mark = LoadMark(png))
            using (Bitmap frame = Compose(mark, size)) {
                IntPtr handle = frame.GetHicon();
                Icon icon = Icon.FromHandle(handle);
                // The new icon is assigned before the old Icon and handle are released, so the
                // NotifyIcon never refers to a destroyed handle.
                _icon.Icon = icon;
                Icon prev = _current;
                IntPtr prevHandle = _hicon;
                _current = icon;
                _hicon = handle;
                if (prev != null) prev.Dispose();
                if (prevHandle != IntPtr.Zero) DestroyIcon(prevHandle);
            }
        }

        // PNG'en læses ind i sin egen kopi, og strømmen lukkes med det samme: et Bitmap
        // holder strømmen åben, indtil det kasseres.
        private static Bitmap LoadMark(byte[] png) {
            // A null or unreadable PNG falls back to IconFactory.MenuIcon.
            if (png != null) {
                try {
                    using (var ms = new System.IO.MemoryStream(png))
                    using (var loaded = new Bitmap(ms))
                        return new Bitmap(loaded);
                } catch (Exception e) {
                    LoaderLog.Warn("Kernens menuikon kunne ikke læses: " + e.Message);
                }
            }
            return IconFactory.MenuIcon();
        }

        // Afrundet firkant med mærket indenfor en margen.
        private static Bitmap Compose(Bitmap mark, int size) {
            var canvas = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(canvas))
            using (var background = new SolidBrush(Color.FromArgb(255, 16, 17, 18)))
            using (var mask = new System.Drawing.Drawing2D.GraphicsPath()) {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // The corner radius is a fifth of the side: at size 16, r = 3.2 and d = 6.4, and
                // arcs placed against max = 15 keep the right and bottom edges inside the bitmap.
                float r = size / 5f, d = r * 2, max = size - 1;
                mask.AddArc(0, 0, d, d, 180, 90);
                mask.AddArc(max - d, 0, d, d, 270, 90);
                mask.AddArc(max - d, max - d, d, d, 0, 90);
                mask.AddArc(0, max - d, d, d, 90, 90);
                mask.CloseFigure();
                g.FillPath(background, mask);

                // The margin is a tenth of the side, at least 1: size 16 gives a 14×14 mark at (1,
                // 1), size 32 a 26×26 mark at (3, 3).
                int u = Math.Max(1, size / 10);
                g.DrawImage(mark, new Rectangle(u, u, size - 2 * u, size - 2 * u));
            }
            return canvas;
        }

        /// <summary>
        /// Hiding first takes the icon out of the notification area; the native handle is destroyed
        /// only after the Icon wrapping it is disposed.
        /// </summary>
        public void Dispose() {
            try { _icon.Visible = false; }
            catch (Exception) { /* ikonet kan allerede være væk under lukningen */ }
            _icon.Dispose();
            _menu.Dispose();
            _bold.Dispose();
            if (_current != null) { _current.Dispose(); _current = null; }
            if (_hicon != IntPtr.Zero) { DestroyIcon(_hicon); _hicon = IntPtr.Zero; }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
