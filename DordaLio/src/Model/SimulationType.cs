// ReSharper disable once CheckNamespace
namespace DordaLio.Model {
  /// <summary>
  /// Values that represent simulation type.
  /// </summary>
  public enum SimulationType {
    /// <summary>   An enum constant representing the none option. </summary>
    None,
    /// <summary>   An enum constant representing the XRD option. </summary>
    XRD,
    /// <summary>   An enum constant representing the neutrons option. </summary>
    Neutrons,
    /// <summary>   An enum constant representing the EDX option. </summary>
    EDX,
    /// <summary>   An enum constant representing the TOF option. </summary>
    TOF,
    /// <summary>   An enum constant representing the TEM option. </summary>
    TEM
  }
}
