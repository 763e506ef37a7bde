/*
 * The two loupe shapes: round or square.
 */
namespace CMGraphView.Wpf.Loupe {
    public enum LoupeType { Circle, Square }
}
