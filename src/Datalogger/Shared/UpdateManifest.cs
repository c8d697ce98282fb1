using System;
using System.Collections.Generic;

namespace ZenlaLor.Datalogger.Shared
{
    // Hubbens manifest for en udgivelse: kernen (version, url, sha256), den mindste
    // loaderprotokol, programmets setup og listen over filer, hver med sin signatur.
    internal sealed class UpdateManifest
    {
        public string Version, Url, Sha256, LauncherUrl;
        public int MinLoader;
        /// <summary>File name to lowercase sha256; empty when the manifest lists none.</summary>
        public Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Base64 RSA signatures: Sig over the core's fields, FilesSig over Files.</summary>
        public string Sig, FilesSig;

        public static UpdateManifest FromJson(string json)
        {
            var o = MiniJson.ParseObject(json);
            var m = new UpdateManifest
            {
                Version = MiniJson.Str(o, "version"),
                Url = MiniJson.Str(o, "url"),
                Sha256 = MiniJson.Str(o, "sha256"),
                LauncherUrl = MiniJson.Str(o, "launcher_url"),
                Sig = MiniJson.Str(o, "sig"),
                FilesSig = MiniJson.Str(o, "files_sig"),
            };
            // A value outside int's range can't be a protocol number this loader speaks.
            m.MinLoader = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, MiniJson.Long(o, "min_loader", 0)));
            object files;
            if (o.TryGetValue("files", out files) && files is Dictionary<string, object>)
                foreach (var e in (Dictionary<string, object>)files)
                    if (e.Value is string) m.Files[e.Key] = (string)e.Value;
            return m;
        }
    }
}
