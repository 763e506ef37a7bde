/*
 * Holds font style codes as double constants, not WPF FontStyle values.
 */
using System.Windows;

namespace CMGraphView
{
	public static class CMFontStyles
	{
		public const double Normal = 0;
		public const double Italic = 1;
		public const double Oblique = 2;
	}
}
