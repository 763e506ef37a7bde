namespace CymeTec
{
    using System;

    /// <summary>
    /// A three-component vector of doubles, used for fractional coordinates, origin shifts and
    /// symmetry translations.
    /// </summary>
    public class CMVector
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMVector" /> class. All components are zero.
        /// </summary>
        public CMVector()
            : this(0.0, 0.0, 0.0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMVector" /> class.
        /// </summary>
        /// <param name="x">First component.</param>
        /// <param name="y">Second component.</param>
        /// <param name="z">Third component.</param>
        public CMVector(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        /// <summary>
        /// Gets or sets the first component.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the second component.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the third component.
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// Gets or sets the first component. Same value as <see cref="X" />.
        /// </summary>
        public double X1
        {
            get { return this.X; }
            set { this.X = value; }
        }

        /// <summary>
        /// Gets or sets the second component. Same value as <see cref="Y" />.
        /// </summary>
        public double X2
        {
            get { return this.Y; }
            set { this.Y = value; }
        }

        /// <summary>
        /// Gets or sets the third component. Same value as <see cref="Z" />.
        /// </summary>
        public double X3
        {
            get { return this.Z; }
            set { this.Z = value; }
        }

        /// <summary>
        /// Gets a component by index: 0 is X, 1 is Y and 2 is Z.
        /// </summary>
        /// <param name="i">Component index, 0 to 2.</param>
        /// <returns>The component value.</returns>
        /// <exception cref="IndexOutOfRangeException">The index is not 0, 1 or 2.</exception>
        public double this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0:
                        return this.X;
                    case 1:
                        return this.Y;
                    case 2:
                        return this.Z;
                    default:
                        throw new IndexOutOfRangeException("CMVector index must be 0, 1 or 2.");
                }
            }
        }

        /// <summary>
        /// Component-wise difference of two vectors.
        /// </summary>
        /// <param name="a">Vector to subtract from.</param>
        /// <param name="b">Vector to subtract.</param>
        /// <returns>A new vector a - b.</returns>
        public static CMVector operator -(CMVector a, CMVector b)
        {
            return new CMVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Tests whether every component is within <see cref="MathExtension.AlmostZero" /> of zero.
        /// </summary>
        /// <returns>True if all three components are below 1e-5 in magnitude.</returns>
        public bool IsZero()
        {
            // The tolerance absorbs the rounding in stored shifts, so the difference of two
            // translations that agree to 1e-5 counts as zero.
            return Math.Abs(this.X) < MathExtension.AlmostZero
                && Math.Abs(this.Y) < MathExtension.AlmostZero
                && Math.Abs(this.Z) < MathExtension.AlmostZero;
        }
    }
}
