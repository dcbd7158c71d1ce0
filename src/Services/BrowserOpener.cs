/*
 * Passes a URL to Process.Start, and when that throws, tries once more by launching IExplore.exe
 * with the URL.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace CalroLia.Services
{
    public static class BrowserOpener
    {
        public static void Open(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception exception)
            {
                // The exception's type name is compared as a string, so a Win32Exception ends the
                // call with no retry, and a failed retry is swallowed.
                if (exception.GetType().ToString() != "System.ComponentModel.Win32Exception")
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo("IExplore.exe", url));
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
        }
    }
}
