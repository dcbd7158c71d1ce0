using System;

namespace CalroLia.Helpers
{
    public static class OperatingSystemHelper
    {
        public static string GetOperatingSystemInfo()
        {
            return $"{Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")} bit)";
        }
    }
}
