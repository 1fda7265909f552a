using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;

namespace PelroVan {
    internal static class DownloadProduct {
        internal const string Version = "0.1.22";
        internal const string Url = "https://cdn-primary.example/installers/cymevex-setup-0.1.22.exe";
        internal const string FallbackUrl = "https://cdn-fallback.example/installers/cymevex-setup-0.1.22.exe";
        /// <summary>
        /// File size in bytes.
        /// </summary>
        internal const long Size = 102572061L;
        /// <summary>
        /// Expected checksum of the downloaded installer as lowercase hex; it must change whenever
        /// Url, FallbackUrl or Size point at another build.
        /// </summary>
        internal const string Sha256 = "9bb51f18f88e179096c1f4bae850c12cfcd00d740e6284ead795f2bbcabc290e";
    }
}
