// Stand-in for the client installer that PelroVan downloads and starts: it only says that it
// was started, and from where.
using System;
using System.Reflection;

namespace PelroVan.Stubs
{
    internal static class Setup
    {
        private static int Main()
        {
            Console.WriteLine("cymevex-setup stand-in started from " + Assembly.GetEntryAssembly().Location);
            return 0;
        }
    }
}
