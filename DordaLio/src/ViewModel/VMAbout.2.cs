using System;
using System.ComponentModel;
using System.Windows.Input;

namespace DordaLio.ViewModel
{
  /// <summary>
  /// Simple about box viewmodel
  /// </summary>
  public class VMAbout : INotifyPropertyChanged
  {
    private string version;
    private string userName;
    private string userAddress;
    private string serialNumber;
    private string formatSerialNumber;
    private string licenceType;
    private string licenceDescription;
    private ICommand licenceCommand;
    private ICommand creditsCommand;
    private ICommand websiteCommand;
    private ICommand logFileCommand;

    /// <summary>
    /// Version of program
    /// </summary>
    public string Version {
      get {
        return this.version;
      }

      set {
        // Ordinal comparison raises no event when the text is unchanged, including null to null.
        // Every string property here follows the same rule.
        if(string.Equals(this.version, value, StringComparison.Ordinal)) {
          return;
        }

        this.version = value;
        // The name string must match the property name exactly, or bound views will not refresh.
        this.OnPropertyChanged("Version");
      }
    }

    /// <summary>
    /// User name of person licensed
    /// </summary>
    public string UserName {
      get {
        return this.userName;
      }

      set {
        if(string.Equals(this.userName, value, StringComparison.Ordinal)) {
          return;
        }

        this.userName = value;
        this.OnPropertyChanged("UserName");
      }
    }

    /// <summary>
    /// Address of person licensed
    /// </summary>
    public string UserAddress {
      get {
        return this.userAddress;
      }

      set {
        if(string.Equals(this.userAddress, value, StringComparison.Ordinal)) {
          return;
        }

        this.userAddress = value;
        this.OnPropertyChanged("UserAddress");
      }
    }

    /// <summary>
    /// Serial number of key
    /// </summary>
    public string SerialNumber {
      get {
        return this.serialNumber;
      }

      set {
        if(string.Equals(this.serialNumber, value, StringComparison.Ordinal)) {
          return;
        }

        this.serialNumber = value;
        // Runs before the SerialNumber event, so FormatSerialNumber is already current and has
        // raised its own event when SerialNumber listeners react.
        this.OnSerialNumberChanged();
        this.OnPropertyChanged("SerialNumber");
      }
    }

    /// <summary>
    /// Formatted serial number
    /// </summary>
    public string FormatSerialNumber {
      get {
        return this.formatSerialNumber;
      }

      // The setter is private because the value is derived only from SerialNumber. It stays null
      // until a serial is first set.
      private set {
        if(string.Equals(this.formatSerialNumber, value, StringComparison.Ordinal)) {
          return;
        }

        this.formatSerialNumber = value;
        this.OnPropertyChanged("FormatSerialNumber");
      }
    }

    /// <summary>
    /// Licence type
    /// </summary>
    public string LicenceType {
      get {
        return this.licenceType;
      }

      set {
        if(string.Equals(this.licenceType, value, StringComparison.Ordinal)) {
          return;
        }

        this.licenceType = value;
        this.OnPropertyChanged("LicenceType");
      }
    }

    /// <summary>
    /// Licence description
    /// </summary>
    public string LicenceDescription {
      get {
        return this.licenceDescription;
      }

      set {
        if(string.Equals(this.licenceDescription, value, StringComparison.Ordinal)) {
          return;
        }

        this.licenceDescription = value;
        this.OnPropertyChanged("LicenceDescription");
      }
    }

    /// <summary>
    /// Command to show licence
    /// </summary>
    public ICommand LicenceCommand {
      get {
        return this.licenceCommand;
      }

      private set {
        // Object.Equals compares by reference unless the command overrides it. Null is accepted.
        if(Equals(this.licenceCommand, value)) {
          return;
        }

        this.licenceCommand = value;
        this.OnPropertyChanged("LicenceCommand");
      }
    }

    /// <summary>
    /// Command to show credits windows
    /// </summary>
    public ICommand CreditsCommand {
      get {
        return this.creditsCommand;
      }

      private set {
        if(Equals(this.creditsCommand, value)) {
          return;
        }

        this.creditsCommand = value;
        this.OnPropertyChanged("CreditsCommand");
      }
    }

    /// <summary>
    /// Command to show www site
    /// </summary>
    public ICommand WebsiteCommand {
      get {
        return this.websiteCommand;
      }

      private set {
        if(Equals(this.websiteCommand, value)) {
          return;
        }

        this.websiteCommand = value;
        this.OnPropertyChanged("WebsiteCommand");
      }
    }

    /// <summary>
    /// Command to show log file
    /// </summary>
    public ICommand LogFileCommand {
      get {
        return this.logFileCommand;
      }

      private set {
        if(Equals(this.logFileCommand, value)) {
          return;
        }

        this.logFileCommand = value;
        this.OnPropertyChanged("LogFileCommand");
      }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="licenceCommand">Command to show licence</param>
    /// <param name="creditsCommand">Command to show credits</param>
    /// <param name="websiteCommand">Command to show www site</param>
    /// <param name="logFileCommand">Command to show log file</param>
    public VMAbout(ICommand licenceCommand, ICommand creditsCommand, ICommand websiteCommand, ICommand logFileCommand)
    {
      // These are demonstration defaults. Version, SerialNumber and the licence fields stay null
      // until a caller sets them.
      this.UserName = "Demonstration Version";
      this.UserAddress = "Please purchase the full-feature version";
      // Commands are stored as passed, with no null check. Only the constructor sets them.
      this.LicenceCommand = licenceCommand;
      this.CreditsCommand = creditsCommand;
      this.WebsiteCommand = websiteCommand;
      this.LogFileCommand = logFileCommand;
    }

    /// <summary>
    /// Called when the serial number changes
    /// </summary>
    private void OnSerialNumberChanged()
    {
      // For example, "1234" gives "Serial number: 1234". A null serial gives "Serial number: "
      // because concatenation treats null as empty.
      this.FormatSerialNumber = "Serial number: " + this.SerialNumber;
    }

    /// <summary>
    /// Property changed event
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises changed handler
    /// </summary>
    /// <param name="propertyName">Name of property which has changed</param>
    public virtual void OnPropertyChanged(string propertyName)
    {
      // The local copy keeps the null check and the call on the same delegate if a handler
      // unsubscribes on another thread.
      var handler = this.PropertyChanged;
      if(handler != null) {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
