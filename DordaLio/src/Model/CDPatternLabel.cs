using CMGraphView.Model;
using CymeTec;

namespace DordaLio.Model
{
	/// <summary>
	/// Label attached to one point of a pattern, with its own intensity and display text: the
	/// graph model's CDLabel, which holds those members.
	/// </summary>
	public class CDPatternLabel : CDLabel
	{
		public CDPatternLabel()
		{
		}
	}
}
