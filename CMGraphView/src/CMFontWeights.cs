/*
 * Holds font weights as doubles, on the common 400-normal, 700-bold scale.
 */
using System.Windows;

namespace CMGraphView
{
   public static class CMFontWeights
	{
		public const double Bold = 700;
		public const double Normal = 400;
	}
}
