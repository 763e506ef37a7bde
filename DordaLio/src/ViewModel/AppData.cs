using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using CymeTec;
using DordaLio.Utils;
using Prism.Commands;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// Facts about the running program that several windows show: its version and its log file.
    /// </summary>
    public static class AppData
    {
        /// <summary>Gets the program's version as "major.minor.build".</summary>
        public static string Version { get; } = VersionUtils.GetStringCMVersion(Assembly.GetExecutingAssembly().GetName().Version);

        /// <summary>Gets the program's major version, the one a licence is checked against.</summary>
        public static int MajorVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version.Major;

        /// <summary>
        /// Gets the log file. App.config sends the log4net root logger to this same path
        /// (%envFolderPath{LocalApplicationData}\WinCD\WinCD.log); the two must be changed together.
        /// </summary>
        public static string LogFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinCD", "WinCD.log");

        /// <summary>
        /// Gets the command that opens the log file with the program the system associates with
        /// it. A failure (no log written yet, no associated program) is logged and not thrown.
        /// </summary>
        public static ICommand LogFileCommand { get; } = new DelegateCommand(() =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(LogFilePath) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Log file {0} not opened: {1}", LogFilePath, e.Message);
            }
        });
    }
}
