using System;
using System.ComponentModel;

namespace DordaLio.ViewModel
{
  /// <summary>
  /// View model for help viewer
  /// </summary>
  public class VMHelpViewer : INotifyPropertyChanged
  {
    private string source;

    public string Source {
      get {
        return this.source;
      }

      set {
        // Unchanged text, including null to null, raises no event, so bound views are not
        // refreshed needlessly.
        if(string.Equals(this.source, value, StringComparison.Ordinal)) {
          return;
        }

        this.source = value;
        this.OnPropertyChanged("Source");
      }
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
      // The local copy guards against a handler unsubscribing between the check and the call.
      var handler = this.PropertyChanged;
      if(handler != null) {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
