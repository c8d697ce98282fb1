using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenlaLor.Datalogger.Shared
{
    // Kontrol af hubbens manifest: versionens form og rækkefølge, sha256 og de to
    // RSA-signaturer (SHA-256, PKCS#1 v1.5) lavet med kodesignaturnøglens private halvdel.
    internal static class ManifestSignature
    {
        /// <summary>Digits and single dots, e.g. "1.8.0"; the version becomes a folder name.</summary>
        public static bool IsSafeVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            foreach (var part in v.Split('.'))
            {
                if (part.Length == 0) return false;
                foreach (var c in part) if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>Numeric, part by part; a missing part counts as 0, so "1.0" equals "1".</summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                // Leading zeros are dropped and the digits compared by length, then in order, so a
                // part of any length compares without overflow.
                var x = i < pa.Length ? pa[i].TrimStart('0') : "";
                var y = i < pb.Length ? pb[i].TrimStart('0') : "";
                if (x.Length != y.Length) return x.Length < y.Length ? -1 : 1;
                var c = string.CompareOrdinal(x, y);
                if (c != 0) return c < 0 ? -1 : 1;
            }
            return 0;
        }

        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (var b in sha.ComputeHash(bytes)) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>The text "sig" signs: version, url, sha256 and min_loader, one a line.</summary>
        public static string SignedText(UpdateManifest m)
        {
            return (m.Version ?? "") + "\n" + (m.Url ?? "") + "\n" + (m.Sha256 ?? "") + "\n"
                + m.MinLoader.ToString(CultureInfo.InvariantCulture) + "\n";
        }

        /// <summary>The text "files_sig" signs: "sha256  name" a line, sorted by name.</summary>
        public static string SignedFilesText(UpdateManifest m)
        {
            var names = new List<string>(m.Files.Keys);
            names.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (var n in names) sb.Append(m.Files[n]).Append("  ").Append(n).Append('\n');
            return sb.ToString();
        }

        public static bool Verify(UpdateManifest m, string keyXml)
        {
            return m != null && Check(SignedText(m), m.Sig, keyXml);
        }

        public static bool VerifyFiles(UpdateManifest m, string keyXml)
        {
            return m != null && Check(SignedFilesText(m), m.FilesSig, keyXml);
        }

        // A missing or malformed signature or key verifies nothing.
        static bool Check(string text, string sig, string keyXml)
        {
            if (string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(keyXml)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(keyXml);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(sig),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { return false; }
        }
    }
}
