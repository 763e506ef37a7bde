using log4net;

namespace DordaLio.Utils
{
    /// <summary>The program's file log: one log4net logger that App configures at start.</summary>
    public static class Logger
    {
        /// <summary>The logger every part of the program writes to.</summary>
        public static ILog Instance { get; } = LogManager.GetLogger("WinCD");
    }

    /// <summary>The log shown in the "Output Log" window, through WindowLoggerAppender.</summary>
    public static class WindowLog
    {
        /// <summary>The logger whose appender is the output window.</summary>
        public static ILog Instance { get; } = LogManager.GetLogger("WindowLog");
    }
}
