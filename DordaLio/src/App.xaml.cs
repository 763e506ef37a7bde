/*
 * Starts the WPF application. The constructor sets up logging, numeric tolerance and the
 * AutoMapper copy rules once per process. OnStartup then either runs a windowless command and
 * exits, or builds the interactive session. For a session it fixes the culture, fills a Unity
 * container, publishes it through both service locators, and shows the main window; it then
 * registers the services that need that window's view model and opens a pattern file named on the
 * command line. An unhandled exception on the UI thread ends in a logged shutdown after a message
 * box.
 */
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
using CMGraphView.Model;
using Prism.Events;

namespace DordaLio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // With no arguments, XmlConfigurator.Configure reads the log4net section of the
            // application config file, so logging works from here on.
            XmlConfigurator.Configure(); //Logger configuration
            MathExtension.SetMachineEpsilon(); //Important: Needed only for compilers previous than Visual c++ 2012 for our library compilation
           
            //AutoMapper definition
            //Default don't copy Points. They are copied on the SerieCopyHelper class
            Mapper.Initialize(cfg =>
            {
                // The ignored members are skipped on this same-type map, so a mapped copy keeps
                // the destination's own data points and name.
                cfg.CreateMap<CMGraphView.Model.CMISerie, CMGraphView.Model.CMISerie>()
                    .ForMember(s => s.DataPoints, opt => opt.Ignore())
                    .ForMember(s => s.Name, opt => opt.Ignore()); //We don't want to rename the datasources when we change the serie

                //Copy the nodes because the copy sould be independent of the original thus or the copy or the original can be changed and seen independently
                cfg.CreateMap<CMGraphView.Model.CMIObservedSerie, CMGraphView.Model.CMIObservedSerie>()
                    .ForMember(s => s.BackgroundNodes, opt => opt.Ignore());
            });

            // Throws at startup if any destination member of these maps is neither mapped nor
            // ignored, instead of failing on the first copy.
            Mapper.AssertConfigurationIsValid();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Subscribed before the command line runs, so a failure in the windowless commands
            // also reaches the handler.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // The licence registration and the preferences commands run without a window.
            if (CommandLine.Run(e.Args))
            {
                // Exit code 0 and an early return, so no culture, container or window is set up
                // for these commands.
                Shutdown(0);
                return;
            }

            //Change culture
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            // WPF bindings convert values with the element's Language, not with the thread
            // culture, so overriding the default for every FrameworkElement makes both use en-US.
            // This must run before any element is created and only once per process.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentCulture.Name)));

            //Initialize Unit
            // The container is filled before the window, whose view model resolves these services.
            var container = new UnityContainer();

            container.RegisterInstance<IDisplayMessage>(new DisplayMessage());
            container.RegisterInstance<DordaLio.Services.IPrinting>(new Printing());
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            container.RegisterInstance<INavigationService>(new NavigationService());
            container.RegisterInstance<IProgressBarService>(new ProgressBarService());
            // Unlike the instances above, these are built by the container on first resolve and
            // shared after that.
            container.RegisterSingleton<VMLibrary>();
            container.RegisterSingleton<RecentFilesManager>();

            var locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            // Both locators wrap the same container, so code using either one sees the same
            // registrations.
            ContainerLocator.SetContainerExtension(() => locator);

            //Loads Main
            var win = new MainWindow();
            // The view model comes from the window's DataContext, and the registrations below are
            // made only after the window exists, so the view model's constructor cannot resolve
            // them.
            var vm = win.DataContext as VMMainWindow;

            // The window's graph model is the one that the patterns, importers and refinement draw on.
            container.RegisterInstance<IMessageSender>(new MessageSender(MainWindow));
            // The message sender registered just above takes the Application.MainWindow property,
            // which WPF has set to the window created here.
            container.RegisterInstance<CMIGraphModel>(vm.GraphModel);
            container.RegisterInstance<IPatternFactory>(new CDPatternFactory(vm.UserPreferences, vm.GraphModel));

            string fileOpenAtStart = "";
            if (e.Args.Length > 0)
            {
                // Three arguments take the third as the file and one argument takes the only one;
                // any other count leaves no file, so "a b c" opens c.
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

            // The window is shown first, so any file loads with the main window already visible.
            win.Show();


            bool fileExists = System.IO.File.Exists(fileOpenAtStart);
            // A pattern loads only when the chosen argument names an existing file; otherwise
            // nothing is loaded.
            if (fileExists)
            {
                vm.LoadPatternCommand.Execute(fileOpenAtStart);
            }
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF's default termination, so the message box
            // and the log entry come before the controlled shutdown with exit code -10.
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
