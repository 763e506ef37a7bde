// Stand-in for CMWpfUtils (the maker's WPF utility library, not in the tree): the screen a window
// is on, its working area in device-independent units, and a centred window position.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;

namespace CMWpfUtils
{
    public static class WindowsUtil
    {
        /// <summary>
        /// The screen that holds the window; the primary screen while the window has no handle.
        /// </summary>
        public static Screen GetScreen(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            return handle == IntPtr.Zero ? Screen.PrimaryScreen : Screen.FromHandle(handle);
        }

        /// <summary>
        /// The size of the working area of the window's screen, in device-independent units.
        /// </summary>
        public static System.Windows.Size GetMaximumResolutionIndependentSize(Window window)
        {
            return WorkingAreaResolutionIndependent(window).Size;
        }

        /// <summary>
        /// The top-left position, in device-independent units, that centres a window of the given
        /// size on the working area of the window's screen. A window larger than the working area
        /// is placed at its top-left corner.
        /// </summary>
        public static System.Windows.Point WindowPosResolutionIndependent(System.Windows.Size size, Window window)
        {
            var area = WorkingAreaResolutionIndependent(window);
            var left = area.Left + Math.Max(0.0, (area.Width - size.Width) / 2.0);
            var top = area.Top + Math.Max(0.0, (area.Height - size.Height) / 2.0);
            return new System.Windows.Point(left, top);
        }

        /// <summary>
        /// One log line: the screen's device name, its bounds and working area in pixels, and the
        /// working area size in device-independent units.
        /// </summary>
        public static string WindowResolutionInfo(Window window)
        {
            var screen = GetScreen(window);
            var size = GetMaximumResolutionIndependentSize(window);
            return string.Format(
                CultureInfo.InvariantCulture,
                "Screen {0}{1}: bounds {2}, working area {3}, resolution independent size {4:0.##}x{5:0.##}",
                screen.DeviceName,
                screen.Primary ? " (primary)" : string.Empty,
                PixelRectText(screen.Bounds),
                PixelRectText(screen.WorkingArea),
                size.Width,
                size.Height);
        }

        private static Rect WorkingAreaResolutionIndependent(Window window)
        {
            var area = GetScreen(window).WorkingArea;
            var fromDevice = TransformFromDevice(window);
            var topLeft = fromDevice.Transform(new System.Windows.Point(area.Left, area.Top));
            var bottomRight = fromDevice.Transform(new System.Windows.Point(area.Right, area.Bottom));
            return new Rect(topLeft, bottomRight);
        }

        // Identity (96 dpi) while the window is not yet on screen.
        private static Matrix TransformFromDevice(Window window)
        {
            var target = PresentationSource.FromVisual(window)?.CompositionTarget;
            return target != null ? target.TransformFromDevice : Matrix.Identity;
        }

        private static string PixelRectText(System.Drawing.Rectangle rect)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}x{1} at ({2},{3})", rect.Width, rect.Height, rect.X, rect.Y);
        }
    }
}
