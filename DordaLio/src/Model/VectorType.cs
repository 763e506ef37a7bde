namespace DordaLio.Model {
   /// <summary> Values that represent vector types. </summary>
   public enum VectorType {
      /// <summary> The Vector type is a PlaneNormal. </summary>
      PlaneNormal     = 1,
      /// <summary> The Vector type is a LatticeVector. </summary>
      LatticeVector   = 2
   }
}
