using System;
using System.Linq;
using System.Runtime.InteropServices;
using CymeTec;
using DordaLio.Model;
using System.Reflection;

namespace DordaLio
{
    /// <summary>
    /// The command-line jobs that App runs before any window: the licence registration
    /// (/Code= /User= [/Org=]) and /Preferences key value.
    /// </summary>
    public static class CommandLine
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(Int32 dwProcessId);

        const Int32 ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        /// <summary>
        /// Attaches to or frees the console of the process that started the program, through
        /// kernel32; where there is none (Mono off Windows) the output already goes to that console.
        /// </summary>
        private static bool Console32(Func<bool> call)
        {
            try
            {
                return call();
            }
            catch (TypeLoadException)
            {
                // A missing kernel32 or entry point (DllNotFoundException, EntryPointNotFoundException).
                return false;
            }
        }

        /// <summary>The major version, which licences are for, as the main view model reads it.</summary>
        private static int Version => Assembly.GetExecutingAssembly().GetName().Version.Major;

        private static string VersionString => VersionUtils.GetStringCMVersion(Assembly.GetExecutingAssembly().GetName().Version);

        /// <summary>Runs the job the arguments name; false when they name none, and the program starts.</summary>
        public static bool Run(string[] args)
        {
            if (args.Length > 0)
            {
                string licenceCode = args.FirstOrDefault(arg => arg.StartsWith("/Code="));
                string licenceUser = args.FirstOrDefault(arg => arg.StartsWith("/User="));
                string licenceOrganization = args.FirstOrDefault(arg => arg.StartsWith("/Org="));
                // Register licence
                if (licenceCode != null && licenceUser != null)
                {
                    Console32(() => AttachConsole(ATTACH_PARENT_PROCESS));

                    string licence = licenceCode.Substring("/Code=".Length);
                    string owner = licenceUser.Substring("/User=".Length);
                    string org = licenceOrganization != null ? licenceOrganization.Substring("/Org=".Length) : null;

                    CMLicense lic = new CMLicense(licence.Replace("-", ""));

                    AuthenticateResult res = lic.Authenticate(ProductCode.CrystalDiffract, PlatformType.Windows, Version);
                    if (res.Valid)
                    {
                        var prefs = Preferences<CDPreferences>.Load();
                        prefs.LicenceName = owner;
                        prefs.LicenceAddress = org;
                        prefs.LicenceEncrypted = lic.EncryptLicence;
                        prefs.LastProgramVersion = VersionString;//Truco para liberar la licencia de la versión de test actual
                        prefs.Save();
                    }
                    else
                    {
                        Console.WriteLine("{0}: {1}", res.Error, res.DetailError);
                    }

                    Console32(FreeConsole);
                    return true;
                }
                else if (args[0] == "/Preferences")
                {
                    Console32(() => CMWin32.AttachConsole(ATTACH_PARENT_PROCESS));
                    bool okParam = false;

                    if (args.Length == 3)
                    {
                        var key = args[1];
                        bool value;
                        var prefs = Preferences<CDPreferences>.Load();
                        var userPrefs = prefs.UserPreferences;
                        if (Boolean.TryParse(args[2], out value))
                        {
                            if (key == userPrefs.GetMemberName(p => p.ShowRuler))
                            {
                                userPrefs.SetValue(key, value);
                            }
                            else if (key == prefs.GetMemberName(p => p.CheckForUpdates))
                            {
                                prefs.SetValue(key, value);
                            }
                            Console.WriteLine("Value set correctly" + Environment.NewLine);
                            okParam = true;
                            prefs.Save();
                        }
                    }

                    if (!okParam)
                    {
                        Console.WriteLine("Preferences commmand: Invalid args");
                    }

                    Console32(CMWin32.FreeConsole);
                    return true;
                }
            }
            return false;
        }
    }
}
