/*
 * Checks the autostart registry entry, the key-bindings file and the key-text rules through their
 * static members. Each fact works in the data folder that TestEnv prepares. Autostart is read back
 * from the current user's registry. BindingsFile is checked by writing, reading and feeding it
 * hand-made JSON. KeyText and BindingsFile.Normalize are checked on key and mouse-button texts.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZenlaLor.Visor.App;

namespace ZenlaLor.Visor.Tests
{
    public sealed class BindingTests : TestEnv
    {
        [Fact]
        public void AutostartIsSetAndCleared()
        {
            // Set(true) must store the quoted exe path followed by --tray under the Run key, and
            // Set(false) must make IsOn false again.
            Autostart.Set(true, "/opt/visor/ZenlaLor.Visor.App.exe");
            Assert.True(Autostart.IsOn());
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Autostart.RunKey))
                Assert.Equal("\"/opt/visor/ZenlaLor.Visor.App.exe\" --tray", key.GetValue("Brinotra Visor"));
            Autostart.Set(false, "/opt/visor/ZenlaLor.Visor.App.exe");
            Assert.False(Autostart.IsOn());
        }

        [Fact]
        public void BindingsAreWrittenReadAndCheckedUnderTheActionName()
        {
            Assert.Equal("Visor.Edit", BindingsFile.ActionName("ZenlaLor.Visor.Edit"));
            // A name holding a slash gives null rather than a shortened name.
            Assert.Null(BindingsFile.ActionName("ZenlaLor.Visor/Edit"));

            var path = Path.Combine(DataDir, "keys", "app-keys.json");
            var bindings = new Dictionary<string, string> { { "Visor.Edit", "Ctrl+Alt+E" }, { "Visor.Toggle", ButtonText.X1 } };
            Assert.True(BindingsFile.Write(path, bindings));
            Assert.Equal(bindings, BindingsFile.Read(path));

            // Unbindable entries are skipped; the prefix comes off; the list stops at MaxBindings.
            var lines = new List<string> { "\"ZenlaLor.Visor.Edit\":\"shift+ctrl+e\"", "\"Visor.Bad\":\"A\"", "\"Visor.Num\":7", "\"Visor/x\":\"F2\"" };
            // Adds MaxBindings + 5 valid entries after the four crafted ones, so the count proves
            // the cap and not only the skipping. Of the crafted entries only the first survives,
            // as Visor.Edit with its modifiers reordered to Ctrl+Shift+E.
            for (var i = 0; i < BindingsFile.MaxBindings + 5; i++) lines.Add("\"Visor.A" + i + "\":\"F1\"");
            File.WriteAllText(path, "{" + string.Join(",", lines) + "}");
            var read = BindingsFile.Read(path);
            Assert.Equal(BindingsFile.MaxBindings, read.Count);
            Assert.Equal("Ctrl+Shift+E", read["Visor.Edit"]);
            Assert.False(read.ContainsKey("Visor.Bad") || read.ContainsKey("Visor.Num"));
            // A JSON array instead of an object reads as an empty set.
            File.WriteAllText(path, "[1]");
            Assert.Empty(BindingsFile.Read(path));

            string key;
            // Texts are compared after normalizing, so alt+ctrl+E collides with the Ctrl+Alt+E
            // bound to Visor.Edit. A mouse button gets its own message, and rebinding an action to
            // its own key passes.
            Assert.Equal("Tasten bruges allerede til en anden handling.", BindingsFile.Refusal(bindings, "Visor.Toggle", "alt+ctrl+E", out key));
            Assert.Equal("Knappen bruges allerede til en anden handling.", BindingsFile.Refusal(bindings, "Visor.Edit", ButtonText.X1, out key));
            Assert.Null(BindingsFile.Refusal(bindings, "Visor.Edit", "Ctrl+Alt+E", out key));
            Assert.Null(BindingsFile.Refusal(bindings, "Visor.Edit", "NumAdd", out key));
            // On success the out key holds the normalized text.
            Assert.Equal("NumAdd", key);
            // A prefixed action name gets the same refusal as an unusable key, and so does the
            // lower-case text mousex1.
            Assert.Equal("Den tast kan ikke bruges.", BindingsFile.Refusal(bindings, "ZenlaLor.Visor.Edit", "F2", out key));
            Assert.Equal("Den tast kan ikke bruges.", BindingsFile.Refusal(bindings, "Visor.Edit", "mousex1", out key));
            var full = new Dictionary<string, string>();
            for (var i = 0; i < BindingsFile.MaxBindings; i++) full["Visor.A" + i] = "F1";
            // With MaxBindings entries a new action is refused, but an action that is already
            // bound may still be rebound.
            Assert.Equal("Der er for mange taster.", BindingsFile.Refusal(full, "Visor.New", "Ctrl+Alt+Z", out key));
            Assert.Null(BindingsFile.Refusal(full, "Visor.A0", "Ctrl+Alt+Z", out key));
        }

        [Fact]
        public void KeysParseFormatAndRefuseByTheRules()
        {
            // Modifiers come out in the fixed order Ctrl, Alt, Shift, Win, and control is accepted
            // as Ctrl.
            Assert.Equal("Ctrl+Alt+Shift+Win+Home", KeyText.Normalize("win+shift+alt+control+home"));
            int mods, vk;
            Assert.True(KeyText.TryParse("Ctrl+NumDivide", out mods, out vk));
            Assert.Equal(KeyText.ModCtrl, mods);
            Assert.Equal(KeyText.VkDivide, vk);
            Assert.False(KeyText.TryParse("Hyper+A", out mods, out vk));
            Assert.False(KeyText.TryParse("Ctrl+Enter", out mods, out vk));

            // F10 alone and Alt+F4 are refused, but Ctrl+Alt+F4 is allowed. A letter alone or with
            // Shift is refused, while Win plus a letter is allowed. F24 and the numpad digit pass,
            // and 0x6C is refused.
            Assert.Contains("F10", KeyText.Refusal(0, KeyText.VkF10));
            Assert.Contains("Alt+F4", KeyText.Refusal(KeyText.ModAlt, KeyText.VkF4));
            Assert.Null(KeyText.Refusal(KeyText.ModAlt | KeyText.ModCtrl, KeyText.VkF4));
            Assert.NotNull(KeyText.Refusal(0, 0x41));
            Assert.NotNull(KeyText.Refusal(KeyText.ModShift, 0x41));
            Assert.Null(KeyText.Refusal(KeyText.ModWin, 0x41));
            Assert.Null(KeyText.Refusal(0, KeyText.VkF24));
            Assert.Null(KeyText.Refusal(0, KeyText.VkNum0));
            Assert.NotNull(KeyText.Refusal(0, 0x6C));

            // The three bindable mouse buttons come back unchanged, and MouseLeft gives null.
            foreach (var button in new[] { ButtonText.Middle, ButtonText.X1, ButtonText.X2 })
                Assert.Equal(button, BindingsFile.Normalize(button));
            Assert.Null(BindingsFile.Normalize("MouseLeft"));
        }
    }
}
