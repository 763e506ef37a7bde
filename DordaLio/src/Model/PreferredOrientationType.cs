namespace DordaLio.Model {
   /// <summary>   Values that represent preferred orientation possibilities. </summary>
   public enum PreferredOrientationType {
      /// <summary> A plates as Preferred Orientation option. </summary>
      Plates     = 1,
      /// <summary> A needles as Preferred Orientation option. </summary>
      Needles    = 2
   }
}
