/*
 * Reads and writes Windows registry data for the running program. It looks up installed
 * application paths under App Paths, checking the current user before the local machine. It
 * registers, checks and removes a per-user file-extension association that points at the entry
 * assembly. It also stores binary settings under a Software\{company}\{product} key, built from
 * the entry assembly's version info. Key access goes through GetKey, which tries the 64-bit view
 * and then the 32-bit view, and can create the key. Many public methods catch exceptions and
 * report failure as false or null instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace CymeTec
{
    public static class RegisterHelper
    {
        /// <summary>
        /// The executable name is appended to this path, and the key's default value (name null) is
        /// read as the application's path.
        /// </summary>
        const string CMSyncRegAppPaths = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\";

        const string FileAssociationsKey = "Software\\Classes\\";

        /// <summary>
        /// Filled with CompanyName and ProductName from the entry assembly's version info; a
        /// CompanyName of A and a ProductName of B give Software\A\B.
        /// </summary>
        const string ProgramKey = "Software\\{0}\\{1}";

        /// <summary>
        /// A value under the machine-hive program key; only an integer value of 1 marks a
        /// per-machine installation.
        /// </summary>
        const string PerMachineKey = "AllUsers";

        /// <summary>
        /// Look up the path for the CrystalMaker application
        /// Returns the best match, having checked the user's personal registry branch first
        /// </summary>
        public static string GetCrystalMakerPath()
        {
            string path = null;
            // ReadKey returns null when the key is missing or its default value is not a string,
            // and that null sends the lookup on to the machine hive.
            path = ReadKey<string>(RegistryHive.CurrentUser, CMSyncRegAppPaths + "WinCM.exe", null);
            if (path == null)
            {
                path = ReadKey<string>(RegistryHive.LocalMachine, CMSyncRegAppPaths + "WinCM.exe", null);
            }
            return path;
        }

        /// <summary>
        /// Same two-hive lookup as GetCrystalMakerPath, for WinCD.exe.
        /// </summary>
        public static string GetCrystalDiffractPath()
        {
            string path = null;
            path = ReadKey<string>(RegistryHive.CurrentUser, CMSyncRegAppPaths + "WinCD.exe", null);
            if (path == null)
            {
                path = ReadKey<string>(RegistryHive.LocalMachine, CMSyncRegAppPaths + "WinCD.exe", null);
            }
            return path;
        }

        /// <summary>
        /// Writes the following under HKCU\Software\Classes: the extension's default value is set
        /// to applicationId; the applicationId key gets the description plus DefaultIcon and
        /// shell\Open\Command subkeys. Returns true once the icon is written, even if the command
        /// subkey could not be created. Returns false if the extension key is unavailable or any
        /// step throws.
        /// </summary>
        public static bool AssociateFileWithApplication(string extension, string applicationId, string description, int iconIndex)
        {
            try
            {
                // Step 1: associate the extension with applicationId
                RegistryKey appRegExt = GetKey(RegistryHive.CurrentUser, FileAssociationsKey + extension, true);
                if (appRegExt != null)
                {
                    appRegExt.SetValue(null, applicationId);
                    appRegExt.Close();
                    // CodeBase is a file URI, so LocalPath turns it into a file system path; this
                    // path serves both as the icon source and as the program to launch.
                    string location = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
                    // Created if missing; if GetKey still returned null, the next line would throw
                    // and the catch would return false.
                    RegistryKey appRegId = GetKey(RegistryHive.CurrentUser, FileAssociationsKey + applicationId, true);
                    appRegId.SetValue(null, description);
                    RegistryKey subKey = appRegId.CreateSubKey(@"DefaultIcon");
                    if (subKey != null)
                    {
                        // With iconIndex 0 this stores "location,0", meaning the first icon
                        // resource in the executable.
                        subKey.SetValue(null, string.Format("{0},{1}", location, iconIndex));
                        subKey.Close();
                        RegistryKey subKey2 = appRegId.CreateSubKey(@"shell\Open\Command");
                        if (subKey2 != null)
                        {
                            // we anchor the path with quotes (") in case the install path includes spaces 
                            subKey2.SetValue(null, string.Format(@"""{0}"" ""{1}""", location, "%1"));
                            subKey2.Close();
                        }
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
                // ignored
            }
        }

        /// <summary>
        /// Returns true only when the extension's default value is a non-empty string that exactly
        /// matches applicationId; the comparison is ordinal and case-sensitive. A missing key, a
        /// non-string value or any exception gives false.
        /// </summary>
        public static bool IsFileAssociatedWithApplication(string extension, string applicationId)
        {
            try
            {
                string strValue = null;
                RegistryKey appRegExt = GetKey(RegistryHive.CurrentUser, FileAssociationsKey + extension, false);
                if (appRegExt != null)
                {
                    // Using as String turns a non-string value, such as binary data, into null,
                    // which then counts as not associated.
                    if (appRegExt.GetValue(null) != null)
                        strValue = appRegExt.GetValue(null) as String;
                    appRegExt.Close();
                }
                return (!string.IsNullOrEmpty(strValue) && applicationId == strValue);
            }
            catch
            {
                return false;
                // ignored
            }
        }

        /// <summary>
        /// Clears only the extension's default value and leaves the applicationId key and its
        /// subkeys in place. A missing extension key counts as success. If the key has no default
        /// value, or was opened read-only, DeleteValue throws and the result is false.
        /// </summary>
        public static bool UnAssociateFileWithApplication(string extension, string applicationId)
        {
            try
            {
                RegistryKey appRegExt = GetKey(RegistryHive.CurrentUser, FileAssociationsKey + extension, false);
                if (appRegExt != null)
                {
                    appRegExt.DeleteValue(null);
                    appRegExt.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static object ReadBinaryProgramKeyUser(string key)
        {
            return ReadBinaryProgramKey(key, RegistryHive.CurrentUser);
        }

        public static object ReadBinaryProgramKeyMachine(string key)
        {
            return ReadBinaryProgramKey(key, RegistryHive.LocalMachine);
        }

        public static bool SaveBinaryProgramKeyUser(string key, object value)
        {
            return SaveBinaryProgramKey(key, value, RegistryHive.CurrentUser);
        }

        public static bool SaveBinaryProgramKeyMachine(string key, object value)
        {
            return SaveBinaryProgramKey(key, value, RegistryHive.LocalMachine);
        }

        /// <summary>
        /// Returns the stored object as-is, for example a byte array for binary data. Returns null
        /// when the program key or the value is absent, or when reading the version info or the
        /// registry throws.
        /// </summary>
        static object ReadBinaryProgramKey(string key, RegistryHive hive = RegistryHive.CurrentUser)
        {
            try
            {
                FileVersionInfo info = GetFileVersionInfo();
                string keyPath = string.Format(ProgramKey, info.CompanyName, info.ProductName);
                RegistryKey appRegKey = GetKey(hive, keyPath, false);
                if (appRegKey != null)
                {
                    return appRegKey.GetValue(key);
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Creates the program key if needed. The value is always written as a binary value; if
        /// value is not a byte array, or the key was opened read-only, SetValue throws and false is
        /// returned.
        /// </summary>
        static bool SaveBinaryProgramKey(string key, object value, RegistryHive hive = RegistryHive.CurrentUser)
        {
            try
            {
                FileVersionInfo info = GetFileVersionInfo();
                string keyPath = string.Format(ProgramKey, info.CompanyName, info.ProductName);
                RegistryKey appRegKey = GetKey(hive, keyPath, true);
                if (appRegKey != null)
                {
                    appRegKey.SetValue(key, value, RegistryValueKind.Binary);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // ignore
            }
            return false;
        }

        /// <summary>
        /// A missing value defaults to 0 and gives false. A stored value that is not an int makes
        /// the cast throw, which also gives false.
        /// </summary>
        public static bool IsPerMachineInstallation()
        {
            try
            {
                FileVersionInfo info = GetFileVersionInfo();
                string keyPath = string.Format(ProgramKey, info.CompanyName, info.ProductName);
                RegistryKey appRegKey = GetKey(RegistryHive.LocalMachine, keyPath, false);
                if (appRegKey != null)
                {
                    return (((int)appRegKey.GetValue(PerMachineKey, 0)) == 1);
                }
            }
            catch (Exception ex)
            {
                // ignore
            }
            return false;
        }

        /// <summary>
        /// CompanyName and ProductName come from the version resource of the entry assembly's file,
        /// so the program key depends on the executable that started the process.
        /// </summary>
        static FileVersionInfo GetFileVersionInfo()
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            return info;
        }

        /// <summary>
        /// Reads UninstallString from the fixed CrystalDiffract uninstall entry in the current
        /// user's hive. It is returned only when it is of type T; otherwise null.
        /// </summary>
        public static T ReadStringKey<T>(string key, string name) where T : class
        {
            var localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            using (var rk = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CrystalDiffract", false))
            {
                if (rk != null)
                {
                    var value = rk.GetValue("UninstallString");
                    if (value != null && value is T)
                        return value as T;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the key read-only in the default view, which matches the process's bitness. A null
        /// name reads the key's default value.
        /// </summary>
        static T ReadKey<T>(RegistryHive hive, string key, string name) where T : class
        {
            var localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using (var rk = localKey.OpenSubKey(key, false))
            {
                if (rk != null)
                {
                    var value = rk.GetValue(name);
                    if (value != null && value is T)
                        return value as T;
                }
            }
            return null;
        }

        static RegistryKey GetKey(RegistryHive hive, string key, bool createIfNotExist = false)
        {
            // Looks in the 64-bit view first, then the 32-bit view, so a key written by either a
            // 32-bit or a 64-bit installer is found. Both attempts open the key writable when
            // access allows, and read-only otherwise.
            var localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            var rk = OpenSubKeyBestAccess(localKey, key);
            if (rk != null)
                return rk;
            localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            rk = OpenSubKeyBestAccess(localKey, key);
            if (rk != null)
                return rk;
            // Creation uses the default view, so a new key goes into the view that matches the
            // process's bitness. CreateSubKey returns a writable key and creates any missing
            // intermediate keys.
            return createIfNotExist ? RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(key) : null;
        }

        private static RegistryKey OpenSubKeyBestAccess(RegistryKey baseKey, string key)
        {
            try
            {
                // A SecurityException here means write access is denied, so the key is reopened
                // read-only. Later writes through that key will then fail inside the callers'
                // catch blocks. A missing key yields null on either path.
                return baseKey.OpenSubKey(key, true);
            }
            catch (System.Security.SecurityException)
            {
                return baseKey.OpenSubKey(key, false);
            }
        }
    }
}
