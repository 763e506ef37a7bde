/*
 * Turns the running system's reported OS version into a short Windows name string, checking the
 * platform first and then the major and minor version numbers.
 */
namespace CymeTec
{
    using System;

    /// <summary>
    /// Provides information about the system
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Gets the industry standard system naming for OS
        /// </summary>
        /// <returns>strings corresponding to the os of the computer</returns>
        public static string OSInfo()
        {
            OperatingSystem os = System.Environment.OSVersion;
            // Fallback kept for any platform other than Win32NT and for any major/minor pair not
            // matched below, such as major 6 with minor 4.
            string operatingSystem = "win";
            if (os.Platform == PlatformID.Win32NT)
            {
                // Major 5 gives "winxp" for minor 1 or 2; minor 0 keeps "win".
                if (os.Version.Major == 5)
                {
                    if (1 == os.Version.Minor)
                    {
                        operatingSystem = "winxp";
                    }
                    else if (2 == os.Version.Minor)
                    {
                        operatingSystem = "winxp";
                    }
                }
                else if (6 == os.Version.Major)
                {
                    // Under major 6, minors 0 to 3 each map to their own name; minor 3 gives
                    // "win8_1".
                    if (os.Version.Minor == 0)
                    {
                        operatingSystem = "winvista";
                    }
                    else if (1 == os.Version.Minor)
                    {
                        operatingSystem = "win7";
                    }
                    else if (2 == os.Version.Minor)
                    {
                        operatingSystem = "win8";
                    }
                    else if (3 == os.Version.Minor)
                    {
                        operatingSystem = "win8_1";
                    }
                }
                else if (os.Version.Major == 10)
                {
                    // The minor number is not checked here, so every major 10 version gives
                    // "win10".
                    operatingSystem = "win10";
                }
            }

            return operatingSystem;
        }
    }
}
