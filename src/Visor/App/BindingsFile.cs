using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZenlaLor.Datalogger;
using ZenlaLor.Datalogger.Shared;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// Key and button bindings of the program's actions, kept in app-keys.json.
    /// </summary>
    internal static class BindingsFile
    {
        /// <summary>How many bindings are kept.</summary>
        public const int MaxBindings = 128;

        /// <summary>Reads the file; a missing or unreadable one is a list without bindings.</summary>
        public static Dictionary<string, string> Read(string path)
        {
            // Ordinal, so action names that differ only in case are separate bindings.
            Dictionary<string, string> bindings = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(path)) return bindings;
                Dictionary<string, object> json = MiniJson.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                foreach (KeyValuePair<string, object> entry in json)
                {
                    // Values that are not strings give null here and the entry is skipped with a
                    // warning instead of failing the whole file.
                    string action = ActionName(entry.Key), key = Normalize(entry.Value as string);
                    if (action == null || key == null) { LoaderLog.Warn("app-keys.json: " + entry.Key + " springes over"); continue; }
                    // The limit is checked after the skip, so refused entries never count toward
                    // MaxBindings; a valid entry after the limit ends the loop.
                    if (bindings.Count >= MaxBindings) break;
                    bindings[action] = key;
                }
            }
            catch (Exception e) { LoaderLog.Warn("app-keys.json kunne ikke læses: " + e.Message); }
            return bindings;
        }

        /// <summary>Writes through a temporary file, sorted on the action name.</summary>
        public static bool Write(string path, Dictionary<string, string> bindings)
        {
            try
            {
                List<string> actions = new List<string>(bindings.Keys);
                actions.Sort(StringComparer.Ordinal);
                Dictionary<string, object> json = new Dictionary<string, object>();
                foreach (string action in actions) json[action] = bindings[action];
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The new content is complete on disk before the real file is touched, so a failed
                // write leaves the old bindings in place.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, MiniJson.Serialize(json), new UTF8Encoding(false));
                // File.Replace needs an existing target, so a first save moves the temporary file
                // instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { LoaderLog.Warn("app-keys.json kunne ikke skrives: " + e.Message); return false; }
        }

        /// <summary>
        /// A key or a mouse button, in the dialog's spelling; anything both forms refuse yields null.
        /// </summary>
        public static string Normalize(string text)
        {
            return ButtonText.IsButton(text) ? text : KeyText.Normalize(text);
        }

        /// <summary>
        /// Why a key or a button can't be given to an action — one that already has one, or because the
        /// list is full — or null when it can; key receives the normalized binding.
        /// </summary>
        public static string Refusal(Dictionary<string, string> bindings, string action, string binding, out string key)
        {
            key = Normalize(binding);
            // An action name that ActionName would change or reject is refused, so only names in
            // their stored form are bound.
            if (key == null || ActionName(action) != action) return "Den tast kan ikke bruges.";
            foreach (KeyValuePair<string, string> entry in bindings)
            {
                // Rebinding an action to the key it already has is not a duplicate.
                if (entry.Key != action && entry.Value == key)
                    return ButtonText.IsButton(key) ? "Knappen bruges allerede til en anden handling." : "Tasten bruges allerede til en anden handling.";
            }
            // Replacing an existing binding is allowed even when the list is full.
            if (!bindings.ContainsKey(action) && bindings.Count >= MaxBindings) return "Der er for mange taster.";
            return null;
        }

        /// <summary>A bindable action name, without a leading "ZenlaLor."; null when the name isn't safe.</summary>
        public static string ActionName(string name)
        {
            if (name == null) return null;
            // The whole prefix comes off, so "ZenlaLor.Visor.Edit" is bound as "Visor.Edit".
            if (name.StartsWith("ZenlaLor.", StringComparison.Ordinal)) name = name.Substring("ZenlaLor.".Length);
            return CoreHost.IsSafeName(name) ? name : null;
        }
    }
}
