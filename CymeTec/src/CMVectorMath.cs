namespace CymeTec
{
    using System;

    /// <summary>
    /// Vector and tensor helper functions.
    /// </summary>
    public static class CMVectorMath
    {
        /// <summary>
        /// Most sweeps the Jacobi method runs; a symmetric 3×3 matrix normally needs fewer than ten.
        /// </summary>
        private const int MaxJacobiSweeps = 50;

        /// <summary>
        /// Tests whether two vectors agree component by component.
        /// </summary>
        /// <param name="a">First vector.</param>
        /// <param name="b">Second vector.</param>
        /// <param name="tolerance">Largest allowed difference (exclusive) for each component.</param>
        /// <returns>True if every component differs by less than the tolerance.</returns>
        public static bool AreWithinTolerance(CMVector a, CMVector b, float tolerance)
        {
            return Math.Abs(a.X - b.X) < tolerance
                && Math.Abs(a.Y - b.Y) < tolerance
                && Math.Abs(a.Z - b.Z) < tolerance;
        }

        /// <summary>
        /// Eigen-decomposition of a symmetric 3×3 matrix by the cyclic Jacobi method.
        /// </summary>
        /// <param name="a">The symmetric matrix. It is used as working space and is left (nearly) diagonal.</param>
        /// <param name="eigenvalues">Receives the three eigenvalues, in no particular order.</param>
        /// <param name="eigenvectors">Receives the unit eigenvectors as columns: column i belongs to eigenvalue i.</param>
        public static void DiagonalizeTensor(double[,] a, double[] eigenvalues, double[,] eigenvectors)
        {
            const int n = 3;

            // The eigenvectors start as the identity and collect every rotation applied to a.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    eigenvectors[i, j] = i == j ? 1.0 : 0.0;
                }
            }

            for (int sweep = 0; sweep < MaxJacobiSweeps; sweep++)
            {
                double offDiagonal = 0.0;
                for (int p = 0; p < n - 1; p++)
                {
                    for (int q = p + 1; q < n; q++)
                    {
                        offDiagonal += Math.Abs(a[p, q]);
                    }
                }

                if (offDiagonal == 0.0)
                {
                    break;
                }

                for (int p = 0; p < n - 1; p++)
                {
                    for (int q = p + 1; q < n; q++)
                    {
                        double apq = a[p, q];
                        double app = a[p, p];
                        double aqq = a[q, q];

                        // An element too small to change either diagonal term in double precision
                        // is simply dropped; this is what lets the sweeps end.
                        double g = 100.0 * Math.Abs(apq);
                        if (Math.Abs(app) + g == Math.Abs(app) && Math.Abs(aqq) + g == Math.Abs(aqq))
                        {
                            a[p, q] = a[q, p] = 0.0;
                            continue;
                        }

                        // Rotation angle that zeroes a[p, q]; t = tan(angle) is the smaller root
                        // of t^2 + 2 t theta - 1 = 0, which keeps the rotation below 45 degrees.
                        double theta = (aqq - app) / (2.0 * apq);
                        double t;
                        if (Math.Abs(theta) > 1e150)
                        {
                            t = 0.5 / theta;
                        }
                        else
                        {
                            t = 1.0 / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                            if (theta < 0.0)
                            {
                                t = -t;
                            }
                        }

                        double c = 1.0 / Math.Sqrt(t * t + 1.0);
                        double s = t * c;

                        a[p, p] = app - t * apq;
                        a[q, q] = aqq + t * apq;
                        a[p, q] = a[q, p] = 0.0;

                        for (int k = 0; k < n; k++)
                        {
                            if (k != p && k != q)
                            {
                                double akp = a[k, p];
                                double akq = a[k, q];
                                a[k, p] = a[p, k] = c * akp - s * akq;
                                a[k, q] = a[q, k] = s * akp + c * akq;
                            }

                            double vkp = eigenvectors[k, p];
                            double vkq = eigenvectors[k, q];
                            eigenvectors[k, p] = c * vkp - s * vkq;
                            eigenvectors[k, q] = s * vkp + c * vkq;
                        }
                    }
                }
            }

            for (int i = 0; i < n; i++)
            {
                eigenvalues[i] = a[i, i];
            }
        }

        /// <summary>
        /// Determinant of a 3×3 matrix.
        /// </summary>
        /// <param name="m">The matrix.</param>
        /// <returns>The determinant.</returns>
        public static double Determinant(CMMatrix m)
        {
            double[,] x = m.Matrix;
            return x[0, 0] * (x[1, 1] * x[2, 2] - x[1, 2] * x[2, 1])
                - x[0, 1] * (x[1, 0] * x[2, 2] - x[1, 2] * x[2, 0])
                + x[0, 2] * (x[1, 0] * x[2, 1] - x[1, 1] * x[2, 0]);
        }

        /// <summary>
        /// Picks the preferred of two equivalent reflexion indices, e.g. hkl and -h-k-l.
        /// </summary>
        /// <param name="a">First set of indices.</param>
        /// <param name="b">Second set of indices.</param>
        /// <returns>
        /// A copy of whichever has fewer negative indices; on a tie, the one that is larger comparing
        /// h, then k, then l. If both are the same, a copy of <paramref name="a" />.
        /// </returns>
        public static CMIntVector CMIntVectorWithBestIndices(CMIntVector a, CMIntVector b)
        {
            int negativesA = CountNegatives(a);
            int negativesB = CountNegatives(b);

            CMIntVector best;
            if (negativesA != negativesB)
            {
                best = negativesA < negativesB ? a : b;
            }
            else if (a.H != b.H)
            {
                best = a.H > b.H ? a : b;
            }
            else if (a.K != b.K)
            {
                best = a.K > b.K ? a : b;
            }
            else
            {
                best = a.L >= b.L ? a : b;
            }

            // A copy is returned because callers reuse the vectors they pass in.
            return new CMIntVector(best.H, best.K, best.L);
        }

        /// <summary>
        /// Counts the negative components of an index vector.
        /// </summary>
        /// <param name="v">The indices.</param>
        /// <returns>0 to 3.</returns>
        private static int CountNegatives(CMIntVector v)
        {
            return (v.H < 0 ? 1 : 0) + (v.K < 0 ? 1 : 0) + (v.L < 0 ? 1 : 0);
        }
    }
}
