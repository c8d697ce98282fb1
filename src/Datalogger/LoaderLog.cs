/*
 * Appends timestamped, level-tagged lines to one log file in the data directory, with a single
 * lock serialising writers. Before each append the file is moved to a ".1" copy once it has
 * reached MaxBytes, so there are at most the live file and one older file. Failures in writing or
 * rotating are swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ZenlaLor.Datalogger.Shared;

namespace ZenlaLor.Datalogger
{
    // Programmets log (visor-app.log) i datamappen; den roteres, når den bliver for stor.
    internal static class LoaderLog
    {
        /// <summary>
        /// This is 1 MiB (1,048,576 bytes). The size is checked before the append, so the live file
        /// can exceed this by one line before it is moved aside.
        /// </summary>
        public const long MaxBytes = 1L * 1024 * 1024;

        static readonly object Gate = new object();
        static string _path;

        public static string PathOf
        {
            get { return Path.Combine(CoreHost.DataDir, "visor-app.log"); }
        }

        public static void Info(string msg)  { Write("INFO", msg); }
        public static void Warn(string msg)  { Write("WARN", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        // Kernens fejl (niveau 3 og op) skrives også her.
        public static void FromCore(int level, string msg)
        {
            if (level >= 3) Write("ERROR", "Kernen: " + msg);
        }

        static void Write(string level, string msg)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",
                                CultureInfo.InvariantCulture)
                            + " " + level + " " + (msg ?? "") + "\r\n";
                lock (Gate)
                {
                    // The path is resolved, and its directory created, only on the first write;
                    // later writes reuse it.
                    if (_path == null)
                    {
                        _path = PathOf;
                        Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    }
                    Rotate(_path, MaxBytes);
                    File.AppendAllText(_path, line, new UTF8Encoding(false));
                }
            }
            catch (Exception) { /* loggen må aldrig vælte programmet */ }
        }

        internal static void Rotate(string path, long maxBytes)
        {
            try
            {
                var fi = new FileInfo(path);
                // For example, a file of exactly 1,048,576 bytes is renamed to .1, replacing any
                // older .1, and the next line starts a new file.
                if (!fi.Exists || fi.Length < maxBytes) return;
                string old = path + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(path, old);
            }
            catch (Exception) { }
        }
    }
}
