/*
 * Turns on visual styles, then runs DownloadForm on the STA main thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace PelroVan
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new DownloadForm());
        }
    }
}
