/*
 * Declares the screen tool choices, starting from none at zero, and the contract a graph view
 * offers for replotting and render timing.
 */
using System.Windows;
using System.Windows.Controls;

namespace CMGraphView
{
	public enum CDScreenTool
   {
      kScreenToolNone = 0,
      kScreenToolMove,
      kScreenToolMagnify,
      kScreenToolArrow
   }

	interface CMIGraphView
	{
		void InvalidatePlot(bool updateData = true);
		double RenderTime { get; }
		bool DisconnectCanvasWhileUpdating { get; set; }
	}
}
