using Microsoft.Win32;
using ZenlaLor.Datalogger;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// "Start med Windows": a value named after the product under the current user's Run key,
    /// which starts the program in the tray.
    /// </summary>
    internal static class Autostart
    {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsOn()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(LoaderInfo.Product) != null;
        }

        /// <summary>Writes "&lt;exe&gt;" --tray, or deletes the value; errors reach the caller.</summary>
        public static void Set(bool on, string exe)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(LoaderInfo.Product, "\"" + exe + "\" --tray");
                else key.DeleteValue(LoaderInfo.Product, false);
            }
        }
    }
}
