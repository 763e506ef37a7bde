namespace CymeTec
{
    using System;
    using System.Linq;

    /// <summary>
    /// Program version strings, as "major.minor.build", and their comparable integer form.
    /// </summary>
    public static class VersionUtils
    {
        public static string GetStringCMVersion(Version version)
        {
            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, Math.Max(version.Build, 0));
        }

        /// <summary>
        /// "6.9.3" gives 60903: two decimal digits each for the minor and build numbers. Parts
        /// that are missing or not numbers count as 0.
        /// </summary>
        public static uint GetVersionInteger(string version)
        {
            uint[] parts = version.Split('.').Take(3)
                .Select(p => uint.TryParse(p, out uint number) ? number : 0)
                .Concat(new uint[3]).Take(3).ToArray();
            return (parts[0] * 10000) + (parts[1] * 100) + parts[2];
        }
    }
}
