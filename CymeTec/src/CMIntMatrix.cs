namespace CymeTec
{
    /// <summary>
    /// A 3×3 matrix of integers, used for the rotation part of a symmetry operator.
    /// </summary>
    public class CMIntMatrix
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMIntMatrix" /> class. All cells are zero.
        /// </summary>
        public CMIntMatrix()
        {
            this.Matrix = new int[3, 3];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMIntMatrix" /> class from its cells, row by row.
        /// </summary>
        /// <param name="m11">Row 1, column 1.</param>
        /// <param name="m12">Row 1, column 2.</param>
        /// <param name="m13">Row 1, column 3.</param>
        /// <param name="m21">Row 2, column 1.</param>
        /// <param name="m22">Row 2, column 2.</param>
        /// <param name="m23">Row 2, column 3.</param>
        /// <param name="m31">Row 3, column 1.</param>
        /// <param name="m32">Row 3, column 2.</param>
        /// <param name="m33">Row 3, column 3.</param>
        public CMIntMatrix(int m11, int m12, int m13, int m21, int m22, int m23, int m31, int m32, int m33)
            : this()
        {
            this.Matrix[0, 0] = m11;
            this.Matrix[0, 1] = m12;
            this.Matrix[0, 2] = m13;
            this.Matrix[1, 0] = m21;
            this.Matrix[1, 1] = m22;
            this.Matrix[1, 2] = m23;
            this.Matrix[2, 0] = m31;
            this.Matrix[2, 1] = m32;
            this.Matrix[2, 2] = m33;
        }

        /// <summary>
        /// Gets the 3×3 cells, indexed [row, column] from 0.
        /// </summary>
        public int[,] Matrix { get; }
    }
}
