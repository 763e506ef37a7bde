using DordaLio.Services;
using DordaLio.Utils;
using CymeTec;
using Prism.Commands;
using Prism.Ioc;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DordaLio.ViewModel
{
  /// <summary>
  /// ViewModel for the About dialog
  /// </summary>
  public class VMAbout : INotifyPropertyChanged
  {
    /// <summary>
    /// Accessor to the properties of the application
    /// </summary>
    public string Version { get { return AppData.Version; } }

    /// <summary>
    /// The account name of the user currently using the software
    /// </summary>
    public string UserName { get => _userName; set { if (string.Equals(_userName, value, StringComparison.Ordinal)) return; _userName = value; RaisePropertyChanged(nameof(UserName)); } }
    /// <summary>
    /// Each setter compares values ordinally and raises no notification when the value is
    /// unchanged.
    /// </summary>
    private string _userName;

    /// <summary>
    /// The address of the user current using the software
    /// </summary>
    public string UserAddress { get => _userAddress; set { if (string.Equals(_userAddress, value, StringComparison.Ordinal)) return; _userAddress = value; RaisePropertyChanged(nameof(UserAddress)); } }
    private string _userAddress;

    /// <summary>
    /// Device serial number
    /// </summary>
    public string SerialNumber { get => _serialNumber; set { if (string.Equals(_serialNumber, value, StringComparison.Ordinal)) return; _serialNumber = value; OnSerialNumberChanged(); RaisePropertyChanged(nameof(SerialNumber)); } }
    private string _serialNumber;
    /// <summary>
    /// Device serial number, formatted for display
    /// </summary>
    public string FormatSerialNumber { get => _formatSerialNumber; private set { if (string.Equals(_formatSerialNumber, value, StringComparison.Ordinal)) return; _formatSerialNumber = value; RaisePropertyChanged(nameof(FormatSerialNumber)); } }
    private string _formatSerialNumber;

    /// <summary>
    /// Rmain licence type
    /// </summary>
    public string LicenceType { get => _licenceType; set { if (string.Equals(_licenceType, value, StringComparison.Ordinal)) return; _licenceType = value; RaisePropertyChanged(nameof(LicenceType)); } }
    private string _licenceType;

    /// <summary>
    /// Licence description
    /// </summary>
    public string LicenceDescription { get => _licenceDescription; set { if (string.Equals(_licenceDescription, value, StringComparison.Ordinal)) return; _licenceDescription = value; RaisePropertyChanged(nameof(LicenceDescription)); } }
    private string _licenceDescription;

    /// <summary>
    /// Command to launch the licence dialog
    /// </summary>
    public ICommand LicenceCommand { get => _licenceCommand; private set { if (object.Equals(_licenceCommand, value)) return; _licenceCommand = value; RaisePropertyChanged(nameof(LicenceCommand)); } }
    private ICommand _licenceCommand;

    /// <summary>
    /// Command to open the website
    /// </summary>
    public ICommand WebsiteCommand { get => _websiteCommand; private set { if (object.Equals(_websiteCommand, value)) return; _websiteCommand = value; RaisePropertyChanged(nameof(WebsiteCommand)); } }
    private ICommand _websiteCommand;

    /// <summary>
    /// Command to open the logfile
    /// </summary>
    public ICommand LogFileCommand { get => _logFileCommand; private set { if (object.Equals(_logFileCommand, value)) return; _logFileCommand = value; RaisePropertyChanged(nameof(LogFileCommand)); } }
    private ICommand _logFileCommand;
    #region Bindings
    /// <summary>
    /// The window title
    /// </summary>
    public string Title { get => _title; set { if (string.Equals(_title, value, StringComparison.Ordinal)) return; _title = value; RaisePropertyChanged(nameof(Title)); } }
    private string _title;
    #endregion Bindings

    #region Commands        
    /// <summary>
    /// Navigation service
    /// </summary>
    private INavigationService NavigationService;

    /// <summary>
    /// viewmodel constructor
    /// </summary>
    public VMAbout()
    {
      // The service comes from the global Prism container, which must be set up before this view
      // model is created.
      NavigationService = ContainerLocator.Container.Resolve<INavigationService>();

      // These demonstration texts stay until a caller sets UserName and UserAddress.
      UserName = "Demonstration Version";
      UserAddress = "Please purchase the full-feature version";

      LicenceCommand = new DelegateCommand(() => {
        NavigationService.ShowLicenceAgreement();
      });

      // A failure to open the website is logged and swallowed, so the command never throws into
      // the UI.
      WebsiteCommand = new DelegateCommand(() => { try { CymeTec.CMHelpUtils.OpenWebMain(); } catch (Exception e) { Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "WebMain exception: {0}", e); } });
      // The log file command is the shared instance held by AppData, not a new one.
      LogFileCommand = AppData.LogFileCommand;
    }
    #endregion

    /// <summary>
    /// This runs from the SerialNumber setter before that property's own notification, so
    /// FormatSerialNumber is raised first. For example, "A12" becomes "Serial number: A12", and
    /// null gives "Serial number: ".
    /// </summary>
    private void OnSerialNumberChanged()
    {
      FormatSerialNumber = "Serial number: " + SerialNumber;
    }
    #region INPC
    /// <summary>
    /// Change notification
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the change notification for a property
    /// </summary>
    protected void RaisePropertyChanged(string propertyName)
    {
      // With no subscribers the null check skips the call.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
  }
}
