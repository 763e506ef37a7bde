/*
 * Checks the vector and matrix helpers against hand-worked values: determinants, eigen
 * decomposition of symmetric tensors, the choice between an index triple and its negative,
 * tolerance comparisons, CMVector indexing and aliases, and deep cloning of CMMatrix. These tests
 * share no state, so they carry no collection attribute.
 */
using System;
using System.Linq;
using CymeTec;
using Xunit;

namespace DordaLio.Tests
{
    public class CMVectorMathTests
    {
        [Fact]
        public void DeterminantOfKnownMatrices()
        {
            // 1(50 − 48) − 2(40 − 42) + 3(32 − 35) = 2 + 4 − 9 = −3.
            Assert.Equal(-3.0, CMVectorMath.Determinant(new CMMatrix(1, 2, 3, 4, 5, 6, 7, 8, 10)), 12);
            Assert.Equal(24.0, CMVectorMath.Determinant(new CMMatrix(2, 0, 0, 0, 3, 0, 0, 0, 4)), 12);
            // Swapping two rows flips the sign.
            Assert.Equal(-24.0, CMVectorMath.Determinant(new CMMatrix(0, 3, 0, 2, 0, 0, 0, 0, 4)), 12);
        }

        [Fact]
        public void DiagonalizeTensorGivesEigenpairsOfSymmetricMatrix()
        {
            double[,] original = { { 2, 1, 0 }, { 1, 2, 0 }, { 0, 0, 3 } };
            // DiagonalizeTensor gets a copy, so original keeps the input for the A·v = λv check
            // below.
            var work = (double[,])original.Clone();
            var values = new double[3];
            var vectors = new double[3, 3];

            CMVectorMath.DiagonalizeTensor(work, values, vectors);

            // The 2×2 block gives eigenvalues 1 and 3, the last row 3; the returned order is not
            // relied on, so the values are sorted first.
            var sorted = values.OrderBy(v => v).ToArray();
            Assert.Equal(1.0, sorted[0], 10);
            Assert.Equal(3.0, sorted[1], 10);
            Assert.Equal(3.0, sorted[2], 10);
            // Each column c of vectors must satisfy A·v = values[c]·v and have unit length.
            for (int c = 0; c < 3; c++)
            {
                double norm = 0;
                for (int r = 0; r < 3; r++)
                {
                    double av = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        av += original[r, k] * vectors[k, c];
                    }

                    Assert.Equal(values[c] * vectors[r, c], av, 10);
                    norm += vectors[r, c] * vectors[r, c];
                }

                Assert.Equal(1.0, norm, 10);
            }
        }

        [Fact]
        public void DiagonalizeTensorMeanEqualsTraceOverThree()
        {
            // Arguments go in the order 11, 12, 13, 22, 23, 33, as TensorFromComponentsIsSymmetric
            // shows.
            var u = CMMatrixMath.CMTensorFromComponents(0.012, 0.003, -0.001, 0.020, 0.004, 0.031);
            var work = (double[,])u.Matrix.Clone();
            var values = new double[3];

            CMVectorMath.DiagonalizeTensor(work, values, new double[3, 3]);

            // The eigenvalues sum to the trace, so their mean is U(iso); the off-diagonal terms
            // move the smallest eigenvalue away from U11.
            Assert.Equal((0.012 + 0.020 + 0.031) / 3.0, values.Average(), 12);
            Assert.NotEqual(0.012, values.Min(), 6);
        }

        [Fact]
        public void BestIndicesPreferFewerNegativesInEitherOrder()
        {
            var hkl = new CMIntVector(1, -2, 3);
            var minus = new CMIntVector(-1, 2, -3);

            // (1, −2, 3) has one negative and its negative has two; the one-negative triple wins
            // whichever argument it is, and the result is a new object, not the argument.
            var first = CMVectorMath.CMIntVectorWithBestIndices(hkl, minus);
            var second = CMVectorMath.CMIntVectorWithBestIndices(minus, hkl);

            Assert.Equal(new[] { 1, -2, 3 }, new[] { first.H, first.K, first.L });
            Assert.Equal(new[] { 1, -2, 3 }, new[] { second.H, second.K, second.L });
            Assert.NotSame(hkl, first);
            Assert.NotSame(hkl, second);
        }

        [Fact]
        public void BestIndicesTieGoesToLargerHThenKThenL()
        {
            // Each pair ties on negatives, so the larger h decides, then k, then l; (0, 0, 1)
            // against (0, 0, 2) goes to l = 2.
            var byH = CMVectorMath.CMIntVectorWithBestIndices(new CMIntVector(-1, 2, 0), new CMIntVector(1, -2, 0));
            var byK = CMVectorMath.CMIntVectorWithBestIndices(new CMIntVector(0, -1, 2), new CMIntVector(0, 1, -2));
            var byL = CMVectorMath.CMIntVectorWithBestIndices(new CMIntVector(0, 0, 1), new CMIntVector(0, 0, 2));

            Assert.Equal(1, byH.H);
            Assert.Equal(1, byK.K);
            Assert.Equal(2, byL.L);
        }

        [Fact]
        public void AreWithinToleranceChecksEveryComponent()
        {
            var a = new CMVector(0.25, 0.5, 0.75);

            // Differences of 0.00005 pass a 0.0001 tolerance on every component; 0.0002 on z alone
            // fails.
            Assert.True(CMVectorMath.AreWithinTolerance(a, new CMVector(0.25005, 0.49995, 0.75), 0.0001f));
            Assert.False(CMVectorMath.AreWithinTolerance(a, new CMVector(0.25, 0.5, 0.7502), 0.0001f));
        }
    }

    public class CMVectorTests
    {
        [Fact]
        public void DifferenceOfNearlyEqualTranslationsIsZero()
        {
            var a = new CMVector(0.5, 0.25, 0.125);

            // A difference of 0.000004 per component counts as zero; 0.005 on z does not.
            Assert.True((a - new CMVector(0.500004, 0.249996, 0.125)).IsZero());
            Assert.False((a - new CMVector(0.5, 0.25, 0.12)).IsZero());
            var d = a - new CMVector(0.25, 0.25, 0.5);
            Assert.Equal(new[] { 0.25, 0.0, -0.375 }, new[] { d[0], d[1], d[2] });
            // Only indexes 0 to 2 are valid.
            Assert.Throws<IndexOutOfRangeException>(() => d[3]);
        }

        [Fact]
        public void X1WritesThroughToX()
        {
            var v = new CMVector();
            // X1 and X3 write to X and Z.
            v.X1 = 0.5;
            v.X3 = -1;

            Assert.Equal(0.5, v.X);
            Assert.Equal(-1, v.Z);
        }
    }

    public class CMMatrixTests
    {
        [Fact]
        public void TensorFromComponentsIsSymmetric()
        {
            var m = CMMatrixMath.CMTensorFromComponents(1, 2, 3, 4, 5, 6);

            Assert.Equal(new double[,] { { 1, 2, 3 }, { 2, 4, 5 }, { 3, 5, 6 } }, m.Matrix);
        }

        [Fact]
        public void CloneIsDeep()
        {
            var original = new CMMatrix(1, 2, 3, 4, 5, 6, 7, 8, 9);
            var copy = (CMMatrix)original.Clone();

            // Changing the copy leaves the original's element at 5 while the copy keeps the other
            // values, so the array itself was copied.
            copy.Matrix[1, 1] = 50;

            Assert.Equal(5, original.Matrix[1, 1]);
            Assert.Equal(8, copy.Matrix[2, 1]);
        }
    }
}
