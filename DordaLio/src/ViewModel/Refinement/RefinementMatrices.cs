/*
 * RefinementMatrices holds pointer-sized handles to its matrices and vectors, plus the scalars
 * lambda, lambdaUp and chi2. isFirstCycleIteration marshals as one byte.
 */
using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
	public struct RefinementMatrices
	{
		public nint				jacobian;
		public nint				jacobianTWeights;
		public nint				jacobianTWeightsResiduals;
		public nint				jacobianTWeightsJacobian;
		public nint				covariance;
		public nint				correlation;
		public nint				residuals;
		public nint				lastResiduals;
		public nint				predictedResiduals;                      // computed delta (current - predicted at new delta)
		public nint 			predictedDeltaResiduals;                   // predicted delta (current - predicted at new delta)
		public nint 			deltaParams;
		public nint 			paramErrors;
		public double 			lambda;
		public double 			lambdaUp;
		public double 			chi2;
		[MarshalAs(UnmanagedType.I1)]
		public bool 			isFirstCycleIteration;
		/// <summary>
		/// nPoints and nParams are the only sizes stored; the nint fields carry no length of their
		/// own.
		/// </summary>
		public int 				nPoints;
		public int 				nParams;

		private nint			vtable;
	}
}
