using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CymeTec;
using DordaLio.Model;
using DordaLio.View;
using DordaLio.View.Utils;
using DordaLio.ViewModel;
using log4net;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;

namespace DordaLio.Services
{
    /// <summary>
    /// Opens the program's secondary windows, on the window's thread whichever thread asks.
    /// Dialogs are modal and owned by the active window.
    /// </summary>
    public class NavigationService : INavigationService
    {
        /// <summary>The maker's sales page, at the web address the main view model holds.</summary>
        private static string WebSalesURL => string.Format(VMMainWindow.WebSalesURLString, VMMainWindow.CMWebSiteURL);

        private OutputLog outputLog;
        private Refinement refinementWindow;
        private RefinementTrajectory refinementTrajectory;
        private RefinementCorrelation refinementCorrelation;

        /// <summary>
        /// Shows the preferences as stored, and stores them again when the window closes.
        /// </summary>
        public void ShowPreferencesWindow()
        {
            OnWindowThread(() =>
            {
                var preferences = Preferences<CDPreferences>.Load(false);
                new Preferences { DataContext = preferences, Owner = ActiveWindow() }.ShowDialog();
                preferences.Save();
            });
        }

        /// <returns>true if the user accepted the agreement.</returns>
        public bool? ShowLicenceAgreement()
        {
            return OnWindowThread(() => new MenuWindow { DataContext = new VMLicenseAgreement(), Owner = ActiveWindow() }.ShowDialog());
        }

        /// <returns>true if the dialog was closed with OK.</returns>
        public bool? ShowMenuWindow(VMMenuBase viewModel)
        {
            return OnWindowThread(() => new MenuWindow { DataContext = viewModel, Owner = ActiveWindow() }.ShowDialog());
        }

        /// <summary>The demonstration notice, from which a licence can be bought or entered.</summary>
        public bool? ShowDemo()
        {
            var vm = new VMDemo(new DelegateCommand(() => OpenWebPage(WebSalesURL)), new DelegateCommand(() => ShowPersonalize()));
            return OnWindowThread(() => new Demo { DataContext = vm, Owner = ActiveWindow() }.ShowDialog());
        }

        /// <summary>
        /// The licence entry. A licence code that passes the licence check is stored in the
        /// preferences with the licensee's name and organisation.
        /// </summary>
        /// <returns>true if a licence was stored.</returns>
        public bool? ShowPersonalize()
        {
            var preferences = Preferences<CDPreferences>.Load(false);
            var vm = new VMPersonalize((userName, userAddress, licence) =>
            {
                preferences.LicenceName = userName;
                preferences.LicenceAddress = userAddress;
                preferences.LicenceEncrypted = new CMLicense(licence).EncryptLicence;
                preferences.LastProgramVersion = AppData.Version;
                preferences.Save();
            })
            {
                UserName = preferences.LicenceName,
                UserAddress = preferences.LicenceAddress,
                Version = AppData.Version,
                MajorVersion = AppData.MajorVersion,
                BlackList = preferences.BlackList
            };
            return OnWindowThread(() => new Personalize { DataContext = vm, Owner = ActiveWindow() }.ShowDialog());
        }

        /// <summary>
        /// The About box. The licence fields are taken from inputParameters under the names of
        /// VMAbout's properties (UserName, UserAddress, SerialNumber, LicenceType,
        /// LicenceDescription); those not given keep VMAbout's demonstration texts.
        /// outParameters is not used.
        /// </summary>
        public void ShowAbout(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            var vm = new VMAbout { Title = "About" };
            if (inputParameters != null)
            {
                vm.UserName = Parameter(inputParameters, nameof(VMAbout.UserName)) ?? vm.UserName;
                vm.UserAddress = Parameter(inputParameters, nameof(VMAbout.UserAddress)) ?? vm.UserAddress;
                vm.SerialNumber = Parameter(inputParameters, nameof(VMAbout.SerialNumber)) ?? vm.SerialNumber;
                vm.LicenceType = Parameter(inputParameters, nameof(VMAbout.LicenceType)) ?? vm.LicenceType;
                vm.LicenceDescription = Parameter(inputParameters, nameof(VMAbout.LicenceDescription)) ?? vm.LicenceDescription;
            }
            OnWindowThread(() => new About { DataContext = vm, Owner = ActiveWindow() }.ShowDialog());
        }

        /// <summary>
        /// Opens the maker's registration page. The parameters, if any, are passed to it as its
        /// query string (for example platform, version and serial).
        /// </summary>
        public void ShowRegistration(NavigationParameters parameters)
        {
            string query = parameters == null || parameters.Count == 0
                ? string.Empty
                : "?" + string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(Convert.ToString(p.Value) ?? string.Empty)));
            OpenWebPage(string.Format(VMMainWindow.WebRegisterURLString, VMMainWindow.CMWebSiteURL, query));
        }

        /// <summary>The gallery of example structures and recent files; shown at start it has no owner.</summary>
        public bool? ShowGallery(bool inNewWindow = true, bool startup = false)
        {
            return OnWindowThread(() => new Gallery { DataContext = new VMGallery(), Owner = startup ? null : ActiveWindow() }.ShowDialog());
        }

        /// <summary>The structure library that ships with the program.</summary>
        public bool? ShowLibrary()
        {
            return OnWindowThread(() => new Library { DataContext = ContainerLocator.Container.Resolve<VMLibrary>(), Owner = ActiveWindow() }.ShowDialog());
        }

        /// <summary>Opens the refinement window on a refinement, or brings it forward.</summary>
        public void ShowRefinement(VMRefinement refinement)
        {
            OnWindowThread(() =>
            {
                if (refinementWindow == null)
                {
                    refinementWindow = new Refinement { DataContext = refinement };
                    refinementWindow.Closed += (s, e) => refinementWindow = null;
                    ShowOwned(refinementWindow);
                }
                else
                {
                    refinementWindow.Activate();
                }
            });
        }

        /// <summary>
        /// Opens the refinement trajectory window, or brings it forward; with keepOpen (as at the
        /// start of a cycle) an open window is left as it is.
        /// </summary>
        public void ShowRefinementTrajectory(bool keepOpen = false)
        {
            OnWindowThread(() =>
            {
                if (refinementTrajectory == null)
                {
                    refinementTrajectory = new RefinementTrajectory();
                    refinementTrajectory.Closed += (s, e) => refinementTrajectory = null;
                    ShowOwned(refinementTrajectory);
                }
                else if (!keepOpen)
                {
                    refinementTrajectory.Activate();
                }
            });
        }

        public void HideRefinementTrajectory()
        {
            OnWindowThread(() => refinementTrajectory?.Close());
        }

        /// <summary>
        /// Opens the correlation matrix window, or brings it forward; with keepOpen an open window
        /// is left as it is.
        /// </summary>
        public void ShowRefinementCorrelationMatrix(bool keepOpen = false)
        {
            OnWindowThread(() =>
            {
                if (refinementCorrelation == null)
                {
                    refinementCorrelation = new RefinementCorrelation();
                    refinementCorrelation.Closed += (s, e) => refinementCorrelation = null;
                    ShowOwned(refinementCorrelation);
                }
                else if (!keepOpen)
                {
                    refinementCorrelation.Activate();
                }
            });
        }

        public void HideRefinementCorrelationMatrix()
        {
            OnWindowThread(() => refinementCorrelation?.Close());
        }

        /// <summary>Shows a window that is not modal, owned by the main window while that is shown.</summary>
        private static void ShowOwned(Window window)
        {
            window.Owner = Application.Current.MainWindow?.IsVisible == true ? Application.Current.MainWindow : null;
            window.Show();
        }

        /// <summary>
        /// Shows the "Output Log" window, which WindowLoggerAppender writes the WindowLog logger
        /// to; the messages logged while it was closed are shown at once.
        /// </summary>
        public void ShowOutputLog()
        {
            OnWindowThread(() =>
            {
                if (outputLog == null)
                {
                    outputLog = new OutputLog { Owner = Application.Current.MainWindow?.IsVisible == true ? Application.Current.MainWindow : null };
                    outputLog.Closed += (s, e) => outputLog = null;
                    outputLog.Show();
                    foreach (var appender in LogManager.GetRepository().GetAppenders().OfType<WindowLoggerAppender>())
                    {
                        appender.Flush();
                    }
                }
                outputLog.Activate();
            });
        }

        /// <summary>Opens, shows or closes windows on the window's thread, whichever thread asks.</summary>
        private static void OnWindowThread(Action show)
        {
            Application.Current.Dispatcher.Invoke(show);
        }

        private static T OnWindowThread<T>(Func<T> show)
        {
            return Application.Current.Dispatcher.Invoke(show);
        }

        private static Window ActiveWindow()
        {
            return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        }

        private static string Parameter(NavigationParameters parameters, string name)
        {
            return parameters.TryGetValue(name, out object value) ? value as string : null;
        }

        private static void OpenWebPage(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception e)
            {
                DordaLio.Utils.Logger.Instance.ErrorFormat("Web page {0} not opened: {1}", url, e.Message);
            }
        }
    }
}
