/*
 * Handles the Help, licence and update menu actions of the main window view model. A static
 * constructor reads the product name, major version, version string and GUID from the executing
 * assembly once, and the URL and file-name templates below are filled from those values. Local
 * help pages open in a non-modal HelpViewer, while tutorials, web pages and the log folder go to
 * the shell through Process.Start. Licence state lives in Preferences. VerifyLicense
 * re-authenticates the stored encrypted licence and updates IsDemoVersion, so callers run it
 * before reading that flag. SaveLicenceData writes new licence data and pushes the demo flag to
 * both graph models.
 */
using Prism.Commands;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using CymeTec;
using DordaLio.Model;
using DordaLio.View;
using CMControlLibrary;
using System.Printing;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Xps;
using AutoMapper;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using CMDragDrop.Wpf;
using CMGraphView;
using CMGraphView.Model;
using log4net;
using System.Windows.Threading;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        #region Members
        internal static readonly string CMWebSiteURL = "http://www.vendor.example";
        /// <summary>
        /// Filled with the site URL, the lower-cased product name and the major version; product
        /// name "Demo" with Version 5 yields "{site}/demo/release-notes/win/5/index.html".
        /// </summary>
        private static readonly string HelpReleaseNotesHTML = "{0}/{1}/release-notes/win/{2}/index.html";
        private static readonly string HelpWebSupportResources = "{0}/support/";
        private static readonly string HelpTutorial = "{0} Tutorial.pdf";
        private static readonly string HelpUserGuide = "{0} User's Guide.pdf";
        private static readonly string WhatsNewPage = "WhatsNew.html";
        private static readonly string CreditsPage = "Credits.html";
        private static readonly string ScatteringFactorsPage = "EditFactors.html";
        private static readonly string HelpPage = "Index.html";
        /// <summary>
        /// Slot {1} takes the whole query string from BuildHelpInfo, which begins with '?', so the
        /// register page is followed directly by the installation details.
        /// </summary>
        internal static readonly string WebRegisterURLString = "{0}/support/register/index.html{1}";
        private static readonly string WebRequestURLString = "{0}/contact/support.html{1}";
        /// <summary>
        /// Query string with nine slots: OS product text, OS major.minor(build), service pack.build
        /// number, product code, version string and serial. For example, OS version 10.0 build
        /// 19045 with service pack 0 and build number 0 fills the osversion slot as
        /// "10.0(19045)/0.0".
        /// </summary>
        private static readonly string HelpInstallationInfo = "?platform={0}&osversion={1}.{2}({3})/{4}.{5}&product={6}&version={7}&serial={8}";
        internal static readonly string WebSalesURLString = "{0}/sales";

        /// <summary>
        /// Filled once by the static constructor from the executing assembly, and only read by the
        /// methods below.
        /// </summary>
        private static string AssemblyName;
        private static string ProductName;
        public static string VersionString;
        public static int Version;
        private static Guid ProductGuid;
        /// <summary>
        /// Unescaped code-base URI of the assembly, so %20-style escapes appear as literal
        /// characters.
        /// </summary>
        public static string AssemblyDirectory;

        private CymeTec.Preferences<CDPreferences> _preferences;
        private CDPreferences _userPreferences;
        private CMIGraphModel _graphModel;
        private ObservableCollection<String> _history;
        private IEnumerable<CDPattern> _selectionPatterns;
        /// <summary>
        /// Backing field of IsDemoVersion; it is written through the property so that bindings are
        /// notified.
        /// </summary>
        private bool _isDemoVersion;
        private String _documentName;

        private ICommand _addBackgroundCommand;
        private ICommand _deleteBackgroundCommand;
        private ICommand _addPointCommand;
        private ICommand _addMarkerCommand;
        private ICommand _deleteMarkerCommand;
        private ICommand _addCurveCommand;
        private ICommand _deleteCurveCommand;
        private ICommand _cloneCurveCommand;
        private ICommand _cutCommand;
        private ICommand _copyCommand;
        private ICommand _pasteCommand;
        private ICommand _exportCommand;
        private ICommand _openDocumentCommand;
        private ICommand _exportDataCommand;
        private ICommand _exportDataQuietCommand;
        private ICommand _importDataCommand;
        private ICommand _printCommand;
        private ICommand _saveDocumentCommand;
        private ICommand _saveDocumentAsCommand;
        private ICommand _closeCommand;
        private ICommand _selectAllCommand;
        private ICommand _deleteCommand;
        private ICommand _undoCommand;
        private ICommand _redoCommand;
        private ICommand _tutorialCommand;
        private ICommand _usersGuideCommand;
        private ICommand _releaseNotesCommand;
        private ICommand _whatsNewCommand;
        private ICommand _technicalSupportCommand;
        private ICommand _webSupportResourcesCommand;
        private ICommand _requestTechnicalSupportCommand;
        private ICommand _checkForUpdateCommand;
        private ICommand _registerCommand;
        private ICommand _scatteringFactorsHelpCommand;
        private ICommand _helpCommand;
        private ICommand _zoomInCommand;
        private ICommand _zoomOutCommand;
        private ICommand _showInfoPanelCommand;
        private ICommand _showInspectorWindowCommand;
        private ICommand _showWavelengthWindowCommand;
        private ICommand _showPreferencesWindowCommand;
        private ICommand _showAtomWindowCommand;
        private ICommand _aboutCommand;
        private ICommand _getDiffractionCommand;
        private ICommand _getStructureReportCommand;
        private ICommand _getHklReportCommand;
        private ICommand _showFullRangesCommand;
        private ICommand _showGraticulesCommand;
        private ICommand _showPeakAnnotationsCommand;
        private ICommand _showPeakMarkersCommand;
        private ICommand _showLegendCommand;
        private ICommand _addNobCommand;
        private ICommand _showMillerIndicesCommand;
        private ICommand _showTrueTypeFontsCommand;
        private ICommand _showDspacingAsTextCommand;
        private ICommand _showTwoThetaCommand;
        private ICommand _show2ThetaCommand;
        private ICommand _showXRayIntensitiesCommand;
        private ICommand _showEhklNumbersCommand;
        private ICommand _showXScaleAsDspaceCommand;
        private ICommand _showXScaleAsTwoThetaCommand;
        private ICommand _showBondsCommand;
        private ICommand _showHklIndicesCommand;
        private ICommand _gotoAnnotationAndMarkersCommand;
        private ICommand _gotoAxisCommand;
        private ICommand _gotoBackgroundCommand;
        private ICommand _gotoCurveLabelsCommand;
        private ICommand _gotoFullRangesCommand;
        private ICommand _gotoGraticulesCommand;
        private ICommand _gotoGraticulesLabelCommand;
        private ICommand _gotoTopicCommand;
        private String _helpFilter;
        private ICommand _openAboutCommand;
        private ICommand _openCreateCustomPatternCommand;
        private ICommand _openAddPointCommand;
        private ICommand _openDeletePointCommand;
        private ICommand _openAddMarkerCommand;
        private ICommand _openHklMarkersCommand;
        private ICommand _openAddCurveCommand;
        private ICommand _openDeleteCurveCommand;
        private ICommand _openFreeCurvesHelpCommand;
        private ICommand _openPointCommand;
        private ICommand _openDeleteMarkerCommand;
        private ICommand _openDemoCommand;
        private ICommand _openDoCommand;
        private ICommand _openDspacingCommand;
        private ICommand _openExportCommand;
        private ICommand _openBackgroundCommand;
        private ICommand _openAxesCommand;
        private ICommand _openFontsCommand;
        private ICommand _openFormulaCommand;
        private ICommand _openHelpTopicCommand;
        private ICommand _openHelpIndexCommand;

        private ICommand _editFactorsCommand;

        private ICommand _deleteCustomAtomCommand;

        private ICommand _saveFactorsCommand;

        private ICommand _undoFactorCommand;

        private ICommand _redoFactorCommand;

        private ICommand _revertFactorCommand;

        private ICommand _revertAllFactorsCommand;

        private CDReflexion _selectedReflexion;

        private ICommand _toggleSelectedAtomicSymbolFactorSetCommand;

        private ICommand _nobUpCommand;
        private ICommand _nobDownCommand;
        private ICommand _nobRevertToDefaultCommand;

        #region Private managedpatterns
        private ObservableCollection<CDPattern> _managedPatterns;
        private ObservableCollection<CDPattern> _displayedPatterns;
        private CDPattern _currentPattern;
        #endregion

        /// <summary>
        /// Excluded from serialization, so subscribed handlers are not carried along if the view
        /// model is serialized.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler _propertyChanged;
        #endregion

        static VMMainWindow()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = FileVersionInfo.GetVersionInfo(assembly.Location);
            AssemblyDirectory = System.Uri.UnescapeDataString(assembly.CodeBase);

            AssemblyName = assembly.GetName().Name;
            ProductName = info.ProductName;
            Version = assembly.GetName().Version.Major;
            VersionString = VersionUtils.GetStringCMVersion(assembly.GetName().Version);

            // Takes the first GuidAttribute found, so the assembly is expected to declare one.
            var guidAttribute = (GuidAttribute)assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];
            ProductGuid = new Guid(guidAttribute.Value);
        }

        private void OnTutorialCommand()
        {
            // A bare file name, for example "Demo Tutorial.pdf", is handed to the shell. The shell
            // resolves it against the current working directory and opens it with the associated
            // application, unlike OpenHelp, which anchors paths to the assembly folder.
            Process.Start(String.Format(HelpTutorial, ProductName));
        }

        private void OnUsersGuideCommand()
        {
            Process.Start(String.Format(HelpUserGuide, ProductName));
        }

        private void OnReleaseNotesCommand()
        {
            // ToLower makes the product segment of the path lower-case, while Version supplies
            // only the major number.
            Process.Start(String.Format(HelpReleaseNotesHTML, CMWebSiteURL, ProductName.ToLower(), Version));
        }

        private void OpenWebSupportResources()
        {
            Process.Start(String.Format(HelpWebSupportResources, CMWebSiteURL));
        }

        private void OpenWebSales()
        {
            Process.Start(String.Format(WebSalesURLString, CMWebSiteURL));
        }

        private void OpenHelp(String uri)
        {
            // Relative help paths are anchored to the folder of the executing assembly, so help
            // pages are found whatever the working directory is.
            var directory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var page = System.IO.Path.Combine(directory, uri);
            var source = CymeTec.PathUtilities.GetLocalPath(page);
            var vm = new VMHelpViewer { Source = source };
            // Show rather than ShowDialog leaves the main window usable while help is open. Owning
            // the viewer keeps it above the main window and closes it together with it.
            HelpViewer dlg = new HelpViewer { DataContext = vm, Owner = Application.Current.MainWindow };
            dlg.Show();
        }

        private void OnHelpCommand()
        {
            OpenHelp(Path.Combine(HelpDirectory, HelpPage));
        }

        private void OnWhatsNewCommand()
        {
            // The page sits in a pages subfolder joined with backslashes; HelpDirectory "Help"
            // gives "Help\pages\WhatsNew.html".
            OpenHelp(string.Format(@"{0}\{1}", HelpDirectory, "pages\\" + WhatsNewPage));
        }

        private void OnScatteringFactorsHelpCommand()
        {
            OpenHelp(string.Format(@"{0}\{1}", HelpDirectory, "pages\\" + ScatteringFactorsPage));
        }

        private void OnWebSupportResourcesCommand()
        {
            OpenWebSupportResources();
        }

        private void OnRequestTechnicalSupportCommand()
        {
            // BuildHelpInfo supplies the query string, so the support form opens with OS, product,
            // version and serial already in the URL.
            Process.Start(String.Format(WebRequestURLString, CMWebSiteURL, BuildHelpInfo()));
        }

        private void OnRegisterCommand()
        {
            Process.Start(String.Format(WebRegisterURLString, CMWebSiteURL, BuildHelpInfo()));
        }

        private void OnAboutCommand()
        {
            // For demo installs the parameters stay empty, so the About view receives no licence
            // or user details.
            var parameters = new Prism.Regions.NavigationParameters();

            // VerifyLicense runs first because it refreshes IsDemoVersion, which the check below
            // reads.
            var license = VerifyLicense();

            if (!IsDemoVersion)
            {
                parameters[nameof(VMAbout.LicenceType)] = license.LicenceLimitString();
                parameters[nameof(VMAbout.LicenceDescription)] = license.LicenceWarningString();
                parameters[nameof(VMAbout.UserName)] = Preferences.LicenceName;
                parameters[nameof(VMAbout.UserAddress)] = Preferences.LicenceAddress;
                parameters[nameof(VMAbout.SerialNumber)] = license.SerialNumber.ToString();
            }

            NavigationService.ShowAbout(parameters, null);
        }

        private void OnResetLicenceCommand()
        {
            // SaveLicenceData is the dialog's callback, so whatever the user enters goes through
            // the same path that sets demo mode and saves preferences. Demo installs start with
            // empty name and address fields.
            var vm = new VMPersonalize(SaveLicenceData)
            {
                UserName = (IsDemoVersion) ? null : Preferences.LicenceName,
                UserAddress = (IsDemoVersion) ? null : Preferences.LicenceAddress,
                Version = VersionString,
                MajorVersion = Version,
                BlackList = Preferences.BlackList
            };

            Personalize pdlg = new Personalize { DataContext = vm, Owner = Application.Current.MainWindow };
            pdlg.ShowDialog();

        }

        private void OnAcceptLicensingCommand()
        {
            // Saving straight away keeps the acceptance even if the program exits without another
            // save.
            Preferences.LastProgramVersion = VersionString;
            Preferences.Save();
        }

        private void OnDeclineLicensingCommand()
        {
            // Only a licensed install is reset. SaveLicenceData with nulls switches to demo mode
            // and clears the stored licence, then Preferences.Reset(true) runs; for a demo install
            // nothing changes.
            if (!IsDemoVersion)
            {
                SaveLicenceData(null, null, null);
                Preferences.Reset(true);
            }
        }

        private void OnCheckForUpdateCommand(bool autoCheck)
        {
            // Updates are checked only for licensed installs. VerifyLicense refreshes
            // IsDemoVersion first and supplies the serial number passed to the updater.
            var license = VerifyLicense();

            if (!IsDemoVersion)
            {
                var updater = new CymeTec.CMUpdater
                {
                    Preferences = Preferences,
                    Product = ProductName,
                    SerialNumber = license.SerialNumber.ToString(),
                    Version = VersionString,
                    OnNotifyUser = OnNotifyUserUpdate
                };

                updater.CheckForUpdate(autoCheck);

                // Saved after the check, so anything the updater recorded in the shared
                // Preferences object is persisted.
                Preferences.Save();
            }
        }

        private void SaveLicenceData(string userName, string userAddress, string licence)
        {
            // A missing name or a missing licence key means demo mode, while the address is
            // optional. For example, ("A", null, "KEY") is licensed and ("A", "B", "") is demo.
            if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(licence))
            {
                IsDemoVersion = true;
            }
            else
            {
                IsDemoVersion = false;
            }

            string encryptedLicence = String.Empty;

            // Demo mode resets preferences first and then writes empty strings over the licence
            // fields, so nulls passed in are stored as empty strings.
            if (IsDemoVersion)
            {
                userName = "";
                userAddress = "";
                encryptedLicence = "";
                Preferences.Reset(true);
            }
            else
            {
                // The plain key is wrapped in CMLicense and only its encrypted form is stored;
                // VerifyLicense later reads it back from LicenceEncrypted.
                var license = new CymeTec.CMLicense(licence);
                encryptedLicence = license.EncryptLicence;
            }

            Preferences.LicenceName = userName;
            Preferences.LicenceAddress = userAddress;
            Preferences.LicenceEncrypted = encryptedLicence;
            Preferences.LastProgramVersion = VersionString;

            Preferences.Save();

            // The main graph model and the scattering-factors graph model get the same flag, so
            // both views agree on demo mode.
            GraphModel.DemoMode = IsDemoVersion;
            VMScatteringFactors.Instance.GraphModel.DemoMode = IsDemoVersion;
        }

        private void ShowLicenceAgreement(bool canCancel = false)
        {
            // The dialog is owned by the main window only while that window is active; otherwise
            // it opens without an owner.
            var owner = (Application.Current.MainWindow.IsActive) ? Application.Current.MainWindow : null;

            var dlg = new MenuWindow { DataContext = new VMLicenseAgreement(), Owner = owner };
            var result = dlg.ShowDialog();

            // Accepting or declining changes preferences only when canCancel is true. With the
            // default false, the dialog result is ignored.
            if (result == true)
            {
                if (canCancel)
                    OnAcceptLicensingCommand();
            }
            else
            {
                if (canCancel)
                    OnDeclineLicensingCommand();
            }
        }

        private void OnLogFileCommand()
        {
            // Any failure to start Explorer is caught and ignored, so the command then simply does
            // nothing.
            try
            {
                var directory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var path = System.IO.Path.Combine(directory, "crystaldiffract.log");
                // Explorer's /select switch opens the containing folder with the log file
                // highlighted, and the quotes keep a path with spaces as one argument.
                string argument = @"/e, /select, " + "\"" + path + "\"";

                System.Diagnostics.Process.Start(new ProcessStartInfo()
                {
                    FileName = "explorer",
                    Arguments = argument
                });
            }
            catch (Exception)
            {
            }
        }

        private string BuildHelpInfo()
        {
            var os = Environment.OSVersion;
            var product = CymeTec.SystemInfo.OSInfo();
            // Both values stay 0 unless GetServicePack sets them through its ref parameters.
            int servicePack = 0, buildNum = 0;

            CymeTec.PathUtilities.GetServicePack(ref servicePack, ref buildNum);

            var license = VerifyLicense();

            // The product slot takes the last two characters of the assembly name in lower case,
            // so assembly name "DordaLio" gives "io".
            var postRequest = String.Format(HelpInstallationInfo, product, os.Version.Major, os.Version.Minor, os.Version.Build, servicePack, buildNum, AssemblyName.Substring(AssemblyName.Count() - 2, 2).ToLower(), VersionString, license.SerialNumber);

            return postRequest;
        }

        private CymeTec.CMLicense VerifyLicense()
        {
            // Starts from an empty licence and overlays the stored encrypted form only when one
            // exists, so with nothing stored, Authenticate checks an empty licence.
            var license = new CymeTec.CMLicense("");

            if (!String.IsNullOrEmpty(Preferences.LicenceEncrypted))
            {
                license.EncryptLicence = Preferences.LicenceEncrypted;
            }

            // Every caller relies on this side effect: IsDemoVersion becomes the opposite of the
            // authentication result. The check covers product, platform, major version and the
            // preference black list.
            IsDemoVersion = !license.Authenticate(ProductCode.CrystalDiffract, PlatformType.Windows, Version, Preferences.BlackList).Valid;

            return license;
        }

        #region Properties

        #region IsDemoVersion
        public bool IsDemoVersion
        {
            get
            {
                return _isDemoVersion;
            }

            private set
            {
                // Equal values return early, so PropertyChanged fires only on real changes even
                // though VerifyLicense assigns the property on every call.
                if (_isDemoVersion == value)
                {
                    return;
                }

                _isDemoVersion = value;
                OnPropertyChanged("IsDemoVersion");
            }
        }

        #endregion

        #endregion
    }
}
