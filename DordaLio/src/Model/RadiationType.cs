// ReSharper disable once CheckNamespace
namespace DordaLio.Model {
   /// <summary>   Values that represent radiation type. </summary>
   public enum RadiationType {
      /// <summary> Unknown. </summary>
      Undefined   = 0,
      /// <summary> Electrons radiation. </summary>
      Electrons   = 1,
      /// <summary> XRays radiation. </summary>
      XRays       = 2,
      /// <summary> Neutrons radiation. </summary>
      Neutrons    = 3
   }
}
