/*
 * Builds a TrayIcon against the CoreHost singleton and reads its private menu items by reflection.
 * It checks that Apply enables, checks and labels them from a status dictionary, and that clicking
 * them changes the core's settings. The runner delegate invokes each call at once, so a click has
 * reached the core before the next assertion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZenlaLor.Datalogger;
using ZenlaLor.Visor.App;

namespace ZenlaLor.Visor.Tests
{
    public sealed class TrayIconTests : TestEnv
    {
        static T Field<T>(TrayIcon tray, string name)
        {
            // The names must match TrayIcon's private fields. A renamed field makes GetField
            // return null and the test fail.
            return (T)typeof(TrayIcon).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        }

        [Fact]
        public void MenuFollowsTheStatusAndReachesTheCore()
        {
            CoreHost.Instance.Start();
            // Shell's runCore runs the call on the pool; here it runs at once.
            var tray = new TrayIcon(delegate { }, delegate { }, call => call(), "visor.exe");
            var status = Field<ToolStripMenuItem>(tray, "_status");
            var edit = Field<ToolStripMenuItem>(tray, "_edit");
            var hide = Field<ToolStripMenuItem>(tray, "_hide");
            var mode = Field<ToolStripMenuItem>(tray, "_mode");
            var presets = Field<ToolStripMenuItem[]>(tray, "_presets");
            var restart = Field<ToolStripMenuItem>(tray, "_restart");
            var icon = Field<NotifyIcon>(tray, "_icon");

            // Before any Apply, the menu shows the starting text and mode and edit are disabled.
            Assert.Equal("Starter", status.Text);
            Assert.False(mode.Enabled);
            Assert.False(edit.Enabled);

            // A disabled overlay enables only the mode menu, and preset stream is the third item.
            // The & in the status text is doubled so the menu shows it literally, and the tooltip
            // is cut to MaxTip ending in an ellipsis.
            tray.Apply(new Dictionary<string, string> { { "visor_enabled", "0" }, { "visor_preset", "stream" },
                                                        { "text", "Lang & " + new string('x', 120) } });
            Assert.True(mode.Enabled);
            Assert.False(edit.Enabled || hide.Enabled || restart.Enabled);
            Assert.True(presets[2].Checked);
            Assert.False(presets[0].Checked);
            Assert.StartsWith("Lang && x", status.Text);
            Assert.True(icon.Text.Length <= TrayIcon.MaxTip);
            Assert.EndsWith("…", icon.Text);
            Assert.Equal("Kører i et andet program", TrayIcon.StatusLine(new Dictionary<string, string> { { "locked", "1" } }));

            CoreHost.Instance.SetSetting("visor_enabled", "1");
            var st = CoreHost.Instance.Status();
            tray.Apply(st);
            Assert.True(edit.Enabled && hide.Enabled && restart.Enabled);
            Assert.Equal(st["text"], status.Text);

            var hidden = st["visor_hidden_by_user"];
            hide.PerformClick();
            Assert.NotEqual(hidden, CoreHost.Instance.Status()["visor_hidden_by_user"]);
            var editing = st["visor_edit"];
            edit.PerformClick();
            Assert.NotEqual(editing, CoreHost.Instance.Status()["visor_edit"]);
            // The fourth preset item sets visor_preset to vr.
            presets[3].PerformClick();
            Assert.Equal("vr", CoreHost.Instance.Status()["visor_preset"]);

            CoreHost.Instance.SetSetting("visor_enabled", "0");
            // Restart, clicked while the overlay is disabled, leaves it enabled and the host
            // running.
            restart.PerformClick();
            st = CoreHost.Instance.Status();
            Assert.Equal("1", st["visor_enabled"]);
            Assert.Equal("running", st["visor_host"]);
            tray.Apply(st);
            // The hide item's check mark follows the flipped visor_hidden_by_user.
            Assert.True(hide.Checked != (hidden == "1"));
        }
    }
}
