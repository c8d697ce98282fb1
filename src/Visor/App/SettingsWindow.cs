using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZenlaLor.Datalogger;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// The settings window, built in code: the program's own tab, and the core's tab once the core
    /// has started and gives one.
    /// </summary>
    internal sealed class SettingsWindow : Window
    {
        private readonly TabControl _tabs = new TabControl();
        private readonly TextBlock _status = new TextBlock { Text = "Starter", TextWrapping = TextWrapping.Wrap };
        private bool _viewShown;

        public SettingsWindow(bool coreReady)
        {
            Title = LoaderInfo.Product;
            Width = 560;
            Height = 440;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel own = new StackPanel { Margin = new Thickness(12) };
            own.Children.Add(new TextBlock { Text = LoaderInfo.Product, FontSize = 18, FontWeight = FontWeights.Bold });
            own.Children.Add(new TextBlock { Text = "Version " + LoaderInfo.Version, Margin = new Thickness(0, 2, 0, 10) });
            own.Children.Add(_status);
            _tabs.Items.Add(new TabItem { Header = LoaderInfo.Product, Content = own });
            Content = _tabs;

            // Before the core is ready the status stays "Starter"; Shell calls ShowView then.
            if (coreReady) ShowView();
        }

        /// <summary>Adds the core's tab once, and shows the core's status line or its load error.</summary>
        public void ShowView()
        {
            UpdateStatus();
            if (_viewShown) return;
            _viewShown = true;
            UIElement view = CoreHost.Instance.CreateSettingsView(AppServices.Call);
            // Without a view from the core the program's own tab stands alone.
            if (view == null) return;
            TabItem tab = new TabItem { Header = CoreHost.Instance.MenuTitle() ?? "Overlay", Content = new ScrollViewer { Content = view } };
            _tabs.Items.Add(tab);
            _tabs.SelectedItem = tab;
        }

        // The core is asked on a pool thread, never on the UI thread, like Shell's own calls.
        private void UpdateStatus()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string line, state;
                try
                {
                    Dictionary<string, string> st = CoreHost.Instance.Status();
                    string error = CoreHost.Instance.LastLoadError;
                    line = st.TryGetValue("state", out state) && state == "error" && !string.IsNullOrEmpty(error)
                        ? "Fejl: " + error : TrayIcon.StatusLine(st);
                }
                catch (Exception e) { LoaderLog.Warn("Status til indstillingerne fejlede: " + e.Message); return; }
                try { Dispatcher.BeginInvoke((Action)delegate { _status.Text = line; }); }
                catch (Exception e) { LoaderLog.Warn("Indstillingerne kunne ikke opdateres: " + e.Message); }
            });
        }
    }
}
