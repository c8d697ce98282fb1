/*
 * Answers the overlay's requests by name with a string: versions, update status, the data
 * directory, and where the core was loaded from. A null or unknown name gives an empty string.
 */
using System.Globalization;
using ZenlaLor.Datalogger;

namespace ZenlaLor.Visor.App
{
    // Svar på overlayets forespørgsler om programmets version, datamappe og opdateringer.
    internal static class AppServices
    {
        public static string Call(string name, string arg)
        {
            switch (name ?? "")
            {
                case "loader_version": return LoaderInfo.Version;
                case "loader_protocol": return LoaderInfo.Protocol.ToString(CultureInfo.InvariantCulture);
                // A downloaded program setup waiting to be installed is reported before the core
                // updater's status.
                case "update_status": return AppUpdater.Instance.PendingText ?? Updater.Instance.StatusText;
                // Wakes both updater threads and returns at once; the checks themselves run on
                // those threads.
                case "check_update":
                    Updater.Instance.CheckNow();
                    AppUpdater.Instance.CheckNow();
                    return "";
                case "data_dir": return CoreHost.DataDir;
                case "core_from": return CoreHost.Instance.LoadedFrom ?? "";
                default: return "";
            }
        }
    }
}
