using System;
using System.Windows;
using log4net.Config;
using CymeTec;
using DordaLio.ViewModel;
using Unity;
using CommonServiceLocator;
using Prism.Ioc;
using DordaLio.Services;
using System.Runtime.InteropServices;
using System.Threading;
using AutoMapper;
using System.Linq;
using DordaLio.Model;

namespace DordaLio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(Int32 dwProcessId);

        const Int32 ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        public App()
        {
            InitializeComponent();
            XmlConfigurator.Configure(); //Logger configuration
            MathExtension.SetMachineEpsilon(); //Important: Needed only for compilers previous than Visual c++ 2012 for our library compilation
           
            //AutoMapper definition
            //Default don't copy Points. They are copied on the SerieCopyHelper class
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<CMGraphView.Model.CMISerie, CMGraphView.Model.CMISerie>()
                    .ForMember(s => s.DataPoints, opt => opt.Ignore())
                    .ForMember(s => s.Name, opt => opt.Ignore()); //We don't want to rename the datasources when we change the serie

                //Copy the nodes because the copy sould be independent of the original thus or the copy or the original can be changed and seen independently
                cfg.CreateMap<CMGraphView.Model.CMIObservedSerie, CMGraphView.Model.CMIObservedSerie>()
                    .ForMember(s => s.BackgroundNodes, opt => opt.Ignore());
            });

            Mapper.AssertConfigurationIsValid();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            if (e.Args.Length > 0)
            {
                string licenceCode = e.Args.FirstOrDefault(arg => arg.StartsWith("/Code="));
                string licenceUser = e.Args.FirstOrDefault(arg => arg.StartsWith("/User="));
                string licenceOrganization = e.Args.FirstOrDefault(arg => arg.StartsWith("/Org="));
                // Register licence
                if (licenceCode != null && licenceUser != null)
                {
                    AttachConsole(ATTACH_PARENT_PROCESS);

                    string licence = licenceCode.Substring("/Code=".Length);
                    string owner = licenceUser.Substring("/User=".Length);
                    string org = licenceOrganization != null ? licenceOrganization.Substring("/Org=".Length) : null;

                    CMLicense lic = new CMLicense(licence.Replace("-", ""));

                    AuthenticateResult res = lic.Authenticate(ProductCode.CrystalDiffract, PlatformType.Windows, VMMainWindow.Version);
                    if (res.Valid)
                    {
                        var prefs = Preferences<CDPreferences>.Load();
                        prefs.LicenceName = owner;
                        prefs.LicenceAddress = org;
                        prefs.LicenceEncrypted = lic.EncryptLicence;
                        prefs.LastProgramVersion = VMMainWindow.VersionString;//Truco para liberar la licencia de la versión de test actual
                        prefs.Save();
                    }
                    else
                    {
                        Console.WriteLine("{0}: {1}", res.Error, res.DetailError);
                    }

                    FreeConsole();
                    Shutdown(0);
                    return;
                }
                else if (e.Args[0] == "/Preferences")
                {
                    CMWin32.AttachConsole(ATTACH_PARENT_PROCESS);
                    bool okParam = false;

                    if (e.Args.Length == 3)
                    {
                        var key = e.Args[1];
                        bool value;
                        var prefs = Preferences<CDPreferences>.Load();
                        var userPrefs = prefs.UserPreferences;
                        if (Boolean.TryParse(e.Args[2], out value))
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

                    CMWin32.FreeConsole();
                    Shutdown(0);
                    return;
                }
            }

            //Change culture
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentCulture.Name)));

            //Loads Main
            var win = new MainWindow();

            //Initialize Unit
            var container = new UnityContainer();

            container.RegisterInstance<IMessageSender>(new MessageSender(MainWindow));
            container.RegisterInstance<IDisplayMessage>(new DisplayMessage());
            container.RegisterInstance<DordaLio.Services.IPrinting>(new Printing());

            var locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            ContainerLocator.SetContainerExtension(() => locator);

            string fileOpenAtStart = "";
            if (e.Args.Length > 0)
            {
                if (e.Args.Length == 3)
                {
                    fileOpenAtStart = e.Args[2]; //User opened file
                }
                else if (e.Args.Length == 1)
                {
                    fileOpenAtStart = e.Args[0]; //User opened file
                }
                //else ignore args options
            }

            win.Show();


            bool fileExists = System.IO.File.Exists(fileOpenAtStart);
            if (fileExists)
            {
                var vm = win.DataContext as VMMainWindow;                

                vm.LoadPatternCommand.Execute(fileOpenAtStart);
            }
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            MessageBox.Show("CrystalDiffract has detected an unexpected error, check the log for more information. The program now will close.", "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
            DordaLio.Utils.Logger.Instance.ErrorFormat("Unexpected error: {0}", e.Exception.ToString());

            //Application.Current.Shutdown is OK but sometimes donsen't close immediately because others thread
            //are wiating for releasing the mutex and only after that the application return the error und 
            //close application. The Shutdown() is determinist
            Shutdown(-10); 
        }
    }
}
