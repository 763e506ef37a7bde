namespace CymeTec
{
    using System;

    /// <summary>
    /// A 3×3 matrix of doubles, used for metric tensors and anisotropic displacement tensors.
    /// </summary>
    public class CMMatrix : ICloneable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMMatrix" /> class. All cells are zero.
        /// </summary>
        public CMMatrix()
        {
            this.Matrix = new double[3, 3];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMMatrix" /> class from its cells, row by row.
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
        public CMMatrix(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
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
        public double[,] Matrix { get; }

        /// <summary>
        /// Gets or sets the cell at [row, column], indexed from 0.
        /// </summary>
        public double this[int row, int column]
        {
            get { return this.Matrix[row, column]; }
            set { this.Matrix[row, column] = value; }
        }

        /// <summary>
        /// Makes a copy of the matrix.
        /// </summary>
        /// <returns>A new <see cref="CMMatrix" /> with its own copy of the cells.</returns>
        public object Clone()
        {
            // The cell array is copied, not shared, so changing the copy leaves this matrix alone.
            var ret = new CMMatrix();
            Array.Copy(this.Matrix, ret.Matrix, this.Matrix.Length);
            return ret;
        }
    }
}
