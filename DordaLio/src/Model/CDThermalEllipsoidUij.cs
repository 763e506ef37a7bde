using CymeTec;


namespace DordaLio.Model
{
        /// <summary>
        /// Holds an anisotropic displacement tensor in UAni and keeps UIso at the mean of its
        /// principal values. Only the U1 to U6 setters and the tensor constructor refresh UIso.
        /// </summary>
        public class CDThermalEllipsoidUij : CDThermalEllipsoid
        {
            /// <summary>Initializes a new instance of the <see cref="CDThermalEllipsoidUij"/> class.</summary>
            public CDThermalEllipsoidUij()
            {
                // UIso is not computed here and keeps whatever value the base class gives it.
                UAni = new CMMatrix();
            }

            /// <summary>Initializes a new instance of the <see cref="CDThermalEllipsoidUij"/> class.</summary>
            /// <param name="uij">The uij.</param>
            public CDThermalEllipsoidUij(CMMatrix uij)
            {
                // The given matrix is kept as is, so later edits made straight to its elements do
                // not update UIso.
                UAni = uij;
                UIso = UIsoEquivalent();
            }

            /// <summary>
            /// Gets or sets the uani.
            /// </summary>
            /// <value>
            /// The uani.
            /// </value>
            public CMMatrix UAni { get; set; }

            /// <summary>
            /// Gets or sets the u1.
            /// </summary>
            /// <value>
            /// The u1.
            /// </value>
            public double U1
            {
                get { return UAni.Matrix[0,0]; }
                set
                {
                    UAni.Matrix[0,0] = value;
                    // Recompute so that UIso follows every single-element change.
                    UIso = UIsoEquivalent();
                }
            }

            /// <summary>
            /// Gets or sets the u2.
            /// </summary>
            /// <value>
            /// The u2.
            /// </value>
            public double U2
            {
                get { return UAni.Matrix[1,1]; }
                set
                {
                    UAni.Matrix[1,1] = value;
                    UIso = UIsoEquivalent();
                }
            }

            /// <summary>
            /// Gets or sets the u3.
            /// </summary>
            /// <value>
            /// The u3.
            /// </value>
            public double U3
            {
                get { return UAni.Matrix[2,2]; }
                set
                {
                    UAni.Matrix[2,2] = value;
                    UIso = UIsoEquivalent();
                }
            }

            /// <summary>
            /// Gets or sets the u4.
            /// </summary>
            /// <value>
            /// The u4.
            /// </value>
            public double U4
            {
                get { return UAni.Matrix[1,2]; }
                set
                {
                    UAni.Matrix[1,2] = value;
                    UIso = UIsoEquivalent();
                }
            }

            /// <summary>
            /// Gets or sets the u5.
            /// </summary>
            /// <value>
            /// The u5.
            /// </value>
            public double U5
            {
                get { return UAni.Matrix[0,2]; }
                set
                {
                    UAni.Matrix[0,2] = value;
                    UIso = UIsoEquivalent();
                }
            }

            /// <summary>
            /// Gets or sets the u6.
            /// </summary>
            /// <value>
            /// The u6.
            /// </value>
            public double U6
            {
                get { return UAni.Matrix[0,1]; }
                set
                {
                    UAni.Matrix[0,1] = value;
                    UIso = UIsoEquivalent();
                }
            }

            /// <summary>
            ///     UIsoのEquivalent値を計算して返す。
            /// </summary>
            /// <returns>
            ///     UIsoのEquivalent値
            /// </returns>
            private double UIsoEquivalent()
            {
                // Diagonalization runs on a separate array, so UAni.Matrix is not changed by it.
                var mat = new double[3, 3];
                for (var i = 0; i < 3; i++)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        mat[i, j] = UAni.Matrix[i,j];
                    }
                }

                var values = new double[3];
                var vectors = new double[3,3];

                // Only the principal values are used; the vectors are discarded.
                CMVectorMath.DiagonalizeTensor(mat, values, vectors);

                // Mean of the three principal values. For example, 0.010, 0.020 and 0.030 give
                // 0.020.
                return (values[0] + values[1] + values[2]) / 3.0;
            }

            /// <summary>
            /// Returns the same instance as UAni, so changes made through it bypass the UIso
            /// update.
            /// </summary>
            public override CMMatrix MatrixRec
            {
                get { return UAni; }
            }
        }
}
