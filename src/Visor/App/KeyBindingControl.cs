using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// One action's binding in the core's tab: the friendly name, the key or mouse button, and a
    /// button that removes it. A click on the binding records the next key with its modifiers, or
    /// the middle or a side mouse button pressed on it; Escape cancels.
    /// </summary>
    internal sealed class KeyBindingControl : StackPanel
    {
        private readonly Hotkeys _hotkeys;
        private readonly string _action;
        private readonly Button _key;
        private readonly Button _remove;
        private readonly TextBlock _note;
        private bool _recording;

        public KeyBindingControl(Hotkeys hotkeys, string action, string friendly)
        {
            _hotkeys = hotkeys;
            _action = action;
            Margin = new Thickness(0, 0, 0, 8);
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = friendly, Width = 160, VerticalAlignment = VerticalAlignment.Center });
            _key = new Button { MinWidth = 150, Padding = new Thickness(8, 2, 8, 2) };
            _key.Click += delegate { _recording = true; Show(null); };
            _key.PreviewKeyDown += OnKey;
            _key.PreviewMouseDown += OnMouse;
            // Leaving the control ends the recording without a change.
            _key.LostKeyboardFocus += delegate { if (_recording) Done(null); };
            row.Children.Add(_key);
            _remove = new Button { Content = "Fjern", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            _remove.Click += delegate { Done(_hotkeys.Unbind(_action)); };
            row.Children.Add(_remove);
            Children.Add(row);
            _note = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(160, 2, 0, 0) };
            Children.Add(_note);
            Show(null);
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (!_recording) return;
            e.Handled = true;
            // With Alt held, or for F10, WPF reports the key as System.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { Done(null); return; }
            // A modifier alone waits for the key it goes with.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin) return;
            ModifierKeys held = Keyboard.Modifiers;
            int mods = ((held & ModifierKeys.Control) != 0 ? KeyText.ModCtrl : 0)
                     | ((held & ModifierKeys.Alt) != 0 ? KeyText.ModAlt : 0)
                     | ((held & ModifierKeys.Shift) != 0 ? KeyText.ModShift : 0)
                     | ((held & ModifierKeys.Windows) != 0 ? KeyText.ModWin : 0);
            int vk = KeyInterop.VirtualKeyFromKey(key);
            string why = KeyText.Refusal(mods, vk);
            Done(why ?? _hotkeys.Bind(_action, KeyText.Format(mods, vk)));
        }

        private void OnMouse(object sender, MouseButtonEventArgs e)
        {
            if (!_recording) return;
            string button = e.ChangedButton == MouseButton.Middle ? ButtonText.Middle
                          : e.ChangedButton == MouseButton.XButton1 ? ButtonText.X1
                          : e.ChangedButton == MouseButton.XButton2 ? ButtonText.X2 : null;
            // The left button's click starts the recording; it and the right button bind nothing.
            if (button == null) return;
            e.Handled = true;
            Done(_hotkeys.Bind(_action, button));
        }

        private void Done(string note)
        {
            _recording = false;
            Show(note);
        }

        private void Show(string note)
        {
            string binding = _hotkeys.BindingOf(_action);
            _key.Content = _recording ? "Tryk en tast eller museknap…" : binding ?? "Ingen tast";
            _remove.IsEnabled = !_recording && binding != null;
            _note.Text = note ?? "";
            _note.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
