// Stand-in for the overlay core (ZenlaLor.Datalogger.Core), which is not in this repository.
// It has only the members that Brinotra Visor calls, keeps the overlay's settings in memory and
// answers GetStatus from them; it draws no overlay. The program embeds it and CoreHost loads it
// by reflection like the real core.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZenlaLor.Datalogger.Core
{
    public sealed class CoreEntry
    {
        static readonly string[][] Actions =
        {
            new[] { "ZenlaLor.Visor.Edit", "Rediger placering" },
            new[] { "ZenlaLor.Visor.Toggle", "Skjul kort" },
        };

        readonly object _lock = new object();
        readonly Dictionary<string, string> _settings = new Dictionary<string, string>
        {
            { "visor_enabled", "1" }, { "visor_preset", "race" }, { "visor_edit", "0" }, { "visor_hidden_by_user", "0" },
        };
        bool _running;
        Action<int, string> _log;
        Func<string, string, object> _bindingFactory;

        public void Start(string dataDir, string hostVersion, Action<int, string> log)
        {
            lock (_lock) { _running = true; _log = log; }
            if (log != null) log(1, "Kernen (stand-in) startet for " + hostVersion + " i " + dataDir);
        }

        public void Stop()
        {
            lock (_lock) _running = false;
        }

        public Dictionary<string, string> GetStatus()
        {
            lock (_lock)
            {
                var st = new Dictionary<string, string>(_settings);
                var shown = _running && _settings["visor_enabled"] == "1";
                st["visor_host"] = shown ? "running" : "stopped";
                st["state"] = _running ? "running" : "stopped";
                st["text"] = !_running ? "Kernen er stoppet"
                    : !shown ? "Overlayet er slået fra"
                    : _settings["visor_edit"] == "1" ? "Placeringen redigeres"
                    : _settings["visor_hidden_by_user"] == "1" ? "Kortene er skjult"
                    : "Overlayet kører (" + _settings["visor_preset"] + ")";
                return st;
            }
        }

        public void OnAction(string name)
        {
            lock (_lock)
            {
                if (name == "Visor.Edit") Flip("visor_edit");
                else if (name == "Visor.Toggle") Flip("visor_hidden_by_user");
                else if (_log != null) _log(2, "Ukendt handling: " + name);
            }
        }

        void Flip(string key) { _settings[key] = _settings[key] == "1" ? "0" : "1"; }

        public void SetSetting(string key, string value)
        {
            lock (_lock) _settings[key] = value ?? "";
        }

        public void SetBindingFactory(Func<string, string, object> factory)
        {
            lock (_lock) _bindingFactory = factory;
        }

        // The core's tab: a key control for each action and the program's update status.
        public object CreateSettingsView(Func<string, string, string> host)
        {
            Func<string, string, object> factory;
            lock (_lock) factory = _bindingFactory;
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "Taster", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            foreach (var a in Actions)
            {
                var control = factory != null ? factory(a[0], a[1]) as UIElement : null;
                if (control != null) panel.Children.Add(control);
            }
            var status = new TextBlock { Text = host("update_status", ""), Margin = new Thickness(0, 12, 0, 6), TextWrapping = TextWrapping.Wrap };
            var check = new Button { Content = "Søg efter opdatering", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2) };
            check.Click += delegate
            {
                host("check_update", "");
                status.Text = host("update_status", "");
            };
            panel.Children.Add(status);
            panel.Children.Add(check);
            return panel;
        }
    }
}
