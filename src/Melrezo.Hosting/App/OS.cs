/*
 * Thin wrappers over RuntimeInformation.IsOSPlatform that report whether the process runs on
 * Windows, macOS or Linux.
 */
using System.Runtime.InteropServices;

namespace Melrezo.Hosting
{
    public static class OS
    {
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
    }
}
