namespace CymeTec
{
    /// <summary>
    /// Matrix helper functions.
    /// </summary>
    public static class CMMatrixMath
    {
        /// <summary>
        /// Builds a symmetric 3×3 tensor from its six independent components.
        /// </summary>
        /// <param name="b11">Component 11.</param>
        /// <param name="b12">Component 12, also stored as 21.</param>
        /// <param name="b13">Component 13, also stored as 31.</param>
        /// <param name="b22">Component 22.</param>
        /// <param name="b23">Component 23, also stored as 32.</param>
        /// <param name="b33">Component 33.</param>
        /// <returns>The symmetric tensor.</returns>
        public static CMMatrix CMTensorFromComponents(double b11, double b12, double b13, double b22, double b23, double b33)
        {
            return new CMMatrix(
                b11, b12, b13,
                b12, b22, b23,
                b13, b23, b33);
        }
    }
}
