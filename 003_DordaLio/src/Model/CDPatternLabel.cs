using CymeTec;

namespace DordaLio.Model
{
	/// <summary>
	/// Label attached to one point of a pattern, with its own intensity and display text.
	/// </summary>
	public class CDPatternLabel
	{
		public DataPoint Point { get; set; }
		public double Intensity { get; set; }
		public string Text { get; set; }

		public CDPatternLabel()
		{
		}
	}
}
