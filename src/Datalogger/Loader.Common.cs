/*
 * Holds the constants the program shares: version and protocol numbers, product and host names, a
 * core directory name, an agent string and an RSA public key. TrayIcon shows Version in its menu
 * title and Product in its warning balloon.
 */
namespace ZenlaLor.Datalogger {
    // Fælles konstanter for programmet.
    internal static class LoaderInfo {
        public const string Version  = "1.7.0";
        public const int    Protocol = 3;
        public const string Product  = "Brinotra Visor";   // vises brugeren
        public const string HostName = "Brinotra Visor";
        public const string CoreDirName = "app-core";
        public const string Agent = "ZenlaLor-Visor-App";
    }
}

namespace ZenlaLor.Datalogger.Shared {
    internal static class UpdatePublicKey {
        /// <summary>
        /// The key is in .NET's RSA XML format and carries only Modulus and Exponent, so it can
        /// verify signatures but not create them.
        /// </summary>
        public const string Xml = "<RSAKeyValue><Modulus>zOpGyfUY9UvT74Z7XvRn4rDoaiblLYtCVfwkozEQEYfbYssj965bL9sKY5YJgWQ84f2u0LcU+pAOiOns4+tEfqPKUizym7tg7y1pT3vi9TNqvjucOUxkkg7Z3ZMnRdI5x99IWiPni/SVqd3SzbAd6qE+BQBGJMcMHSZTiqjCfBtVJcXjHH9XSmS+b2Kf8F2MmctGfaY3MeXlxyEFw19IWa+LjJ/ld7nF/CG8ZhU0w8DPtEkd2mowmgjpwlJd2abWKcJR4p+z8teHjR62kExYgm9fGtjRGiBRmsAzP9kyMKzCoZSvFArT108rqNBZrpPw0QvVw/n03mYGcY/1M5prkeXpimtW7YthIlgd4fqIcJGW9F6OJMGP9R79BP6mJNACD0aBfhqQsAmuZNZ9fqPyTmLfd61HfxkQH4mUsUdDQJHsiu1U5E0MGjTDAqo7nJMMHWROAT+IycYWit5Thr12kwqN3vvlGyB7holnJZktnphmPhJguh9Z314Yc2cAJsKB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
