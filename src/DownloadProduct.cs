/*
 * Supplies the installer download settings, each read once when the class is first used, from an
 * environment variable or else from its built-in value.
 */
using System;

namespace PelroVan {
    internal static class DownloadProduct {
        internal const string Version = "0.1.22";
        internal static readonly string Url = Setting("PELROVAN_URL", "https://cdn-primary.example/installers/cymevex-setup-0.1.22.exe");
        internal static readonly string FallbackUrl = Setting("PELROVAN_FALLBACK_URL", "https://cdn-fallback.example/installers/cymevex-setup-0.1.22.exe");
        /// <summary>
        /// A non-numeric override makes long.Parse throw, so the first use of the class fails with
        /// a TypeInitializationException.
        /// </summary>
        internal static readonly long Size = long.Parse(Setting("PELROVAN_SIZE", "102572061"));
        internal static readonly string Sha256 = Setting("PELROVAN_SHA256", "9bb51f18f88e179096c1f4bae850c12cfcd00d740e6284ead795f2bbcabc290e");

        /// <summary>
        /// An environment variable, when set, points the download at another build; else the
        /// compiled value stands.
        /// </summary>
        private static string Setting(string name, string compiled) {
            return Environment.GetEnvironmentVariable(name) ?? compiled;
        }
    }
}
