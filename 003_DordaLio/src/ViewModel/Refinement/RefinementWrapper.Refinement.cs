using System;
using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// The least-squares half of the wrapper: field addresses, the derivative tables, the
    /// least-squares matrices, the background and the statistics. Members whose engine is not
    /// written yet throw NotImplementedException with <see cref="RefinementEngineIssue"/>.
    /// </summary>
    public static partial class RefinementWrapper
    {
        /// <summary>The title of the issue that brings the refinement engine behind these placeholders.</summary>
        public const string RefinementEngineIssue = "Refinement: the refinement engine behind RefinementWrapper, the least-squares cycle and the refinement windows";

        /// <summary>A profile function of the position, the reflexion and the profile.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double ProfileFuncDelegate(double x, IntPtr reflexionPtr, IntPtr profilePtr);

        /// <summary>The derivative of the profile at a position with respect to one profile parameter.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double ProfileDiffDelegate(double x, IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr);

        /// <summary>The derivative of the background at a position with respect to one coefficient, over [minX, maxX].</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double DiffBackgroundDelegate(double x, double minX, double maxX);

        /// <summary>The derivative of a reflexion's intensity with respect to one crystal or instrument parameter.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double DiffReflexionIntensityDelegate(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr);

        /// <summary>The 2θ below which the profile is asymmetric, in degrees, as the preferences set it.</summary>
        internal static double AsymmetryCutoff2Theta { get; private set; }

        #region Field addresses

        /// <summary>
        /// The address of a field of a record in unmanaged memory, from its marshalled offset; a
        /// field that is itself a record (RefinementCrystal.errors) is addressed the same way.
        /// </summary>
        public static IntPtr GetPointer<T>(IntPtr basePtr, string fieldName)
        {
            return FieldAddress<T>(basePtr, fieldName);
        }

        /// <summary>The double at an address.</summary>
        public static double ToDouble(IntPtr pointer)
        {
            return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(pointer));
        }

        /// <summary>Sets the 2θ below which the profile is asymmetric, in degrees.</summary>
        public static void SetAsymmetryCutoff2Theta(double twoTheta)
        {
            AsymmetryCutoff2Theta = twoTheta;
        }

        #endregion

        #region Placeholders

        public static void freeHashTable(IntPtr hashTablePtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr pointerForKey(IntPtr hashTablePtr, string key) { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr ReflexionDerivativesHashTable() { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr ProfileDerivativesHashTable(RefinementProfileType profileType) { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr BackgroundDerivativesHashTable() { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr makeRefinementMatrices() { throw new NotImplementedException(RefinementEngineIssue); }

        public static void freeLeastSquaresMatrices(IntPtr matricesPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static bool prepareForRefinementCycle(IntPtr matricesPtr, int numPoints, int numParameters) { throw new NotImplementedException(RefinementEngineIssue); }

        public static bool calculateParameterCorrelationsAndErrors(IntPtr matricesPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr copyMatrix(IntPtr matrixPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static void freeMatrix(IntPtr matrixPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static void generateUnitCell(IntPtr crystalPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static bool TemperatureConstraintsForASite(IntPtr crystalPtr, IntPtr sitePtr, int[] constraints) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double uIsoEquivalent(IntPtr thermalEllipsoidPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double UnitCellVolumeError(IntPtr crystalPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr ProfileFuncForProfileType(RefinementProfileType profileType) { throw new NotImplementedException(RefinementEngineIssue); }

        public static bool FindReflexionRange(IntPtr reflexionPtr, double[] x, int numPoints, int widthFactor, ref ReflexionRangeRec range) { throw new NotImplementedException(RefinementEngineIssue); }

        public static bool ProfileParametersAreValid(IntPtr profilePtr, IntPtr errorPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static IntPtr GetErrorBuffer() { throw new NotImplementedException(RefinementEngineIssue); }

        public static void copyChebyschevPolynomialParametersToBuffer(IntPtr profilePtr, double[] buffer) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double BackgroundIntensity(double[] coefficients, double x, double minX, double maxX) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double DiffReflexionIntensityWrtSiteAxis(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, int axis) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double DiffReflexionIntensityWrtSiteIsotropicTempFactor(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, double uIso) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double DiffReflexionIntensityWrtSiteAnisotropicTempFactor(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, int uijIndex) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double DiffReflexionIntensityWrtSiteOccupancy(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, IntPtr occupantPtr) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double calculateWeightedSumSquares(double[] y, double[] weights, int numPoints) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double calculateChi2(IntPtr residualsPtr, double[] weights) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double calculateGoodnessOfFit(double chi2, int numPoints, int numParameters) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double calculateWeightedProfileResidual(double chi2, double weightedSumSquares) { throw new NotImplementedException(RefinementEngineIssue); }

        public static double calculateExpectedProfileResidual(int numPoints, int numParameters, double weightedSumSquares) { throw new NotImplementedException(RefinementEngineIssue); }

        #endregion
    }
}
