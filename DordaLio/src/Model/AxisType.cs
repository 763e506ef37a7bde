// ReSharper disable once CheckNamespace
namespace DordaLio.Model {
   /// <summary>   Values that represent axis. </summary>
   public enum AxisType {
      /// <summary>   An enum constant representing the none option. </summary>
      None,
      /// <summary>   An enum constant representing the TTH option. </summary>
      TTH,
      /// <summary>   An enum constant representing the d option. </summary>
      D,
      /// <summary>   An enum constant representing the d star option. </summary>
      DStar,
      /// <summary>   An enum constant representing the TOF option. </summary>
      TOF,
      /// <summary>   An enum constant representing the EDX option. </summary>
      EDX,
      /// <summary> An enum constant representing the q option. </summary>
      Q,
   }
}
