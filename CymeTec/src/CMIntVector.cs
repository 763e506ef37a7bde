namespace CymeTec
{
    /// <summary>
    /// A three-component vector of integers, mostly used for Miller indices hkl.
    /// </summary>
    public class CMIntVector
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMIntVector" /> class. All components are zero.
        /// </summary>
        public CMIntVector()
            : this(0, 0, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMIntVector" /> class.
        /// </summary>
        /// <param name="x">First component (h).</param>
        /// <param name="y">Second component (k).</param>
        /// <param name="z">Third component (l).</param>
        public CMIntVector(int x, int y, int z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        /// <summary>
        /// Gets or sets the first component.
        /// </summary>
        public int X { get; set; }

        /// <summary>
        /// Gets or sets the second component.
        /// </summary>
        public int Y { get; set; }

        /// <summary>
        /// Gets or sets the third component.
        /// </summary>
        public int Z { get; set; }

        /// <summary>
        /// Gets or sets the Miller index h. Same value as <see cref="X" />.
        /// </summary>
        public int H
        {
            get { return this.X; }
            set { this.X = value; }
        }

        /// <summary>
        /// Gets or sets the Miller index k. Same value as <see cref="Y" />.
        /// </summary>
        public int K
        {
            get { return this.Y; }
            set { this.Y = value; }
        }

        /// <summary>
        /// Gets or sets the Miller index l. Same value as <see cref="Z" />.
        /// </summary>
        public int L
        {
            get { return this.Z; }
            set { this.Z = value; }
        }
    }
}
