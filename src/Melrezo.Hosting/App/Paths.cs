/*
 * Works out where the node keeps its settings file and its installed packages, both inside one
 * melrezo data folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melrezo.Hosting
{
    public static class Paths
    {
        /// <summary>
        /// Enable usage of Windows ProgramData (system profile) instead of the user specific profile.
        /// </summary>
        public static bool UseSystemProfile { get; set; }

        public static string SettingsFile
        {
            get
            {
                return Path.Combine(MelrezoAppData, "settings.json");
            }
        }

        public static string PackageRoot
        {
            get
            {
                return Path.Combine(MelrezoAppData, "packages");
            }
        }

        /// <summary>
        /// On Windows with UseSystemProfile set, the path is built from the SystemRoot variable
        /// into the system profile's AppData\Local. In every other case it uses the current user's
        /// local application data, which is created if missing. The flag has no effect on other
        /// platforms.
        /// </summary>
        private static string MelrezoAppData
        {
            get
            {
                if (UseSystemProfile && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Path.Combine(new[]
                    {
                        System.Environment.GetEnvironmentVariable("SystemRoot"),
                        "system32", "config", "systemprofile", "AppData", "Local",
                        "melrezo"
                    });
                }

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "melrezo");
            }
        }
    }
}
