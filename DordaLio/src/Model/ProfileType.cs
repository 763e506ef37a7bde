// ReSharper disable once CheckNamespace
namespace DordaLio.Model {
   /// <summary> Profile types for the refinement. </summary>
   public enum ProfileType {
      /// <summary> The refinement profile is Delta function. </summary>
      Delta           = 1,
      /// <summary> The refinement profile is Lorentzian function. </summary>
      Lorentzian      = 2,
      /// <summary> The refinement profile is Gaussian function. </summary>
      Gaussian        = 3,
      /// <summary> The refinement profile is pseudo-Voigt function. </summary>
      PseudoVoigt     = 4
   }
}
