using System;
using System.Collections.Generic;
using System.Text;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// Spelling of the key bindings in app-keys.json: "Ctrl+Shift+F5", "F1", "NumDivide", "Home".
    /// </summary>
    internal static class KeyText
    {
        public const int ModAlt = 0x1, ModCtrl = 0x2, ModShift = 0x4, ModWin = 0x8;
        public const int VkF1 = 0x70, VkF4 = 0x73, VkF10 = 0x79, VkF24 = 0x87;
        public const int VkNum0 = 0x60, VkDivide = 0x6F;

        private static readonly Dictionary<int, string> Names = BuildNames();
        private static readonly Dictionary<string, int> Codes = BuildCodes();

        private static Dictionary<int, string> BuildNames()
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            // Codes 0x70..0x87 become F1..F24.
            for (int i = 0; i < 24; i++) names[VkF1 + i] = "F" + (i + 1);
            // Virtual-key codes of letters and digits equal their ASCII codes, so 0x41 is "A" and
            // 0x30 is "0".
            for (int c = 0; c < 26; c++) names[0x41 + c] = ((char)(0x41 + c)).ToString();
            for (int d = 0; d < 10; d++) names[0x30 + d] = ((char)(0x30 + d)).ToString();
            for (int n = 0; n < 10; n++) names[VkNum0 + n] = "Num" + n;
            names[0x6A] = "NumMultiply"; names[0x6B] = "NumAdd"; names[0x6D] = "NumSubtract"; names[0x6E] = "NumDecimal"; names[VkDivide] = "NumDivide";
            names[0x13] = "Pause"; names[0x20] = "Space"; names[0x21] = "PageUp"; names[0x22] = "PageDown"; names[0x23] = "End"; names[0x24] = "Home";
            names[0x25] = "Left"; names[0x26] = "Up"; names[0x27] = "Right"; names[0x28] = "Down"; names[0x2D] = "Insert"; names[0x2E] = "Delete";
            return names;
        }

        private static Dictionary<string, int> BuildCodes()
        {
            // Case-insensitive, so "home" and "HOME" parse to the same key; Format always writes
            // the spelling from Names.
            Dictionary<string, int> codes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<int, string> entry in Names) codes[entry.Value] = entry.Key;
            return codes;
        }

        /// <summary>"Ctrl+Alt+S", fixed modifier order; null when the virtual-key code has no spelling.</summary>
        public static string Format(int mods, int vk)
        {
            string name;
            // Only keys in Names are bindable; any other code gives null, which Normalize turns
            // into a refusal.
            if (!Names.TryGetValue(vk, out name)) return null;
            StringBuilder sb = new StringBuilder();
            // The order here is the one stored, whatever order the text had, so "Shift+Ctrl+A" and
            // "Ctrl+Shift+A" normalize to the same string and are caught as duplicates.
            if ((mods & ModCtrl) != 0) sb.Append("Ctrl+");
            if ((mods & ModAlt) != 0) sb.Append("Alt+");
            if ((mods & ModShift) != 0) sb.Append("Shift+");
            if ((mods & ModWin) != 0) sb.Append("Win+");
            return sb.Append(name).ToString();
        }

        /// <summary>Split by "+"; the last part is the key, the others are modifiers.</summary>
        public static bool TryParse(string text, out int mods, out int vk)
        {
            mods = vk = 0;
            // The length cap keeps the split and lookup small for text from the file.
            if (string.IsNullOrEmpty(text) || text.Length > 64) return false;
            // A key spelled "+" can't be written, because the split always treats a "+" as a
            // separator.
            string[] parts = text.Split('+');
            // Every part but the last must be a modifier; repeating one is harmless since the
            // flags are OR-ed.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i].Trim().ToLowerInvariant())
                {
                    case "ctrl": case "control": mods |= ModCtrl; break;
                    case "alt": mods |= ModAlt; break;
                    case "shift": mods |= ModShift; break;
                    case "win": case "windows": mods |= ModWin; break;
                    default: return false;
                }
            }
            return Codes.TryGetValue(parts[parts.Length - 1].Trim(), out vk);
        }

        /// <summary>
        /// Why a key isn't used, or null when it is possible. F10 is left to the overlay,
        /// Alt+F4 closes the window in Windows, and a key other than the F-keys and the numeric
        /// keypad needs Ctrl, Alt or Win.
        /// </summary>
        public static string Refusal(int mods, int vk)
        {
            if (!Names.ContainsKey(vk)) return "Den tast kan ikke bruges.";
            if (vk == VkF10) return "F10 bruges af overlayet til at flytte kortene.";
            // Only plain Alt+F4 is refused; Ctrl+Alt+F4 is allowed.
            if (vk == VkF4 && mods == ModAlt) return "Alt+F4 lukker vinduer i Windows.";
            // VkNum0..VkDivide covers Num0..Num9 and the keypad operators; 0x6C inside the range
            // has no name and is already refused above.
            bool freeAlone = (vk >= VkF1 && vk <= VkF24) || (vk >= VkNum0 && vk <= VkDivide);
            // Shift alone does not count, so Shift+A is refused like A.
            if (!freeAlone && (mods & (ModAlt | ModCtrl | ModWin)) == 0) return "Brug Ctrl, Alt eller Win sammen med tasten. F-tasterne og det numeriske tastatur kan bruges alene.";
            return null;
        }

        /// <summary>Normalized spelling, or null when the text can't be parsed or the key is refused.</summary>
        public static string Normalize(string text)
        {
            int mods, vk;
            // Format runs only after both checks pass, so the result is either a bindable spelling
            // or null.
            return TryParse(text, out mods, out vk) && Refusal(mods, vk) == null ? Format(mods, vk) : null;
        }
    }
}
