// Stand-in for the update check: there is no update server here, so no connection is made and no
// update is ever found.
namespace CymeTec
{
    using System;

    /// <summary>
    /// Checks for a newer build of the product and tells the user.
    /// </summary>
    public class CMUpdater
    {
        public IPreferences Preferences { get; set; }

        public string Product { get; set; }

        public string SerialNumber { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Gets or sets what shows the user a message about the check.
        /// </summary>
        public Action<string> OnNotifyUser { get; set; }

        /// <summary>
        /// Checks for an update. An automatic check runs only when the user asked for updates;
        /// only a check the user started reports that there is none.
        /// </summary>
        public void CheckForUpdate(bool autoCheck)
        {
            if (autoCheck && !Preferences.CheckForUpdates)
            {
                return;
            }

            Preferences.LastUpdateCheck = DateTime.Now;
            if (!autoCheck)
            {
                OnNotifyUser?.Invoke(string.Format("{0} {1} is the latest version available.", Product, Version));
            }
        }
    }
}
