using System;
using System.Collections.Generic;

namespace CymeTec
{
    public interface IPreferences
    {
        /// <summary>
        /// User Requests  Whether we should check for updates.
        /// </summary>

        bool CheckForUpdates
        {
            get;set;
        }

        /// <summary>
        /// When we last checked for an update.
        /// </summary>
        DateTime LastUpdateCheck
        {
            get;set;
        }
        /// <summary>
        /// The build number of the available update.
        /// </summary>
        uint LastUpdate
        {
            // Stored as unsigned, unlike the signed build numbers in BlackList, so comparing the
            // two needs a conversion.
            get;set;
        }

        /// <summary>
        /// The licence expiry time, when we last upgraded
        /// </summary>
        uint LastUpgrade
        {
            get;set;
        }
        /// <summary>
        /// A List of Build Numbers that we are not interested in.
        /// </summary>
        List<int> BlackList
        {
            // The build numbers listed here are ones the user has chosen to skip.
            get;
            set;
        }

        string LastProgramVersion
        {
            get;set;
        }

        /// <summary>
        /// The licensee of an installation.
        /// </summary>
        string LicenceName
        {
            get;set;
        }

        /// <summary>
        /// The address of the licensee of an installation.
        /// </summary>
        string LicenceAddress
        {
            get;set;
        }
        /// <summary>
        /// The licensee of an installation, encrypted.
        /// stored as text for safety, but really binary data, a collection of
        /// encrypted characters
        /// </summary>
        string LicenceEncrypted
        {
            get;set;
        }

    }

    
}
