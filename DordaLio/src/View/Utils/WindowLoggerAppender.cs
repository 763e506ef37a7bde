using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace DordaLio.View.Utils
{
    /// <summary>
    /// Appender for log4net output on the ApplicationWindow
    ///  This class implements the log4net interface (IAppender) and 
    ///  appends the formattted event to the WindowLog window
    /// </summary>
    public class WindowLoggerAppender : AppenderSkeleton
    {
        TextBox _textBox;   //log4net window
        StringWriter _StringWriter; //In case the window does not exist yet

        protected override void Append(LoggingEvent loggingEvent)
        {
            // Append can be called from any thread, but Application.Windows and FindName belong to
            // the UI thread. The lookup therefore runs synchronously on the dispatcher before its
            // result is tested.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>  { FindTextbox(); }));
            // Flush is queued before the new message, and both BeginInvoke calls go to the same
            // dispatcher, so saved messages appear first.
            // The textbox is read once into a local: the field is cleared when the log window
            // closes, and the queued actions must not see it change.
            var textBox = _textBox;
            if (textBox != null)
            {
                //Display any saved messages
                Flush();
                    
                //Add our message to the window textbox
                textBox.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        textBox.AppendText(RenderLoggingEvent(loggingEvent));
                        textBox.ScrollToEnd();
                    }));
            }
            else
            {
                // Messages logged before the window exists build up here and are written out once,
                // by the next Flush.
                if (_StringWriter == null)
                {
                    _StringWriter = new StringWriter();
                }
                //Save the message until the window opens
                _StringWriter.Write(RenderLoggingEvent(loggingEvent));
            }
        }

        public void Flush()
        {
            FindTextbox();
            var textBox = _textBox;
            if (textBox != null && _StringWriter != null)
            {
                string savedContent = _StringWriter.ToString();
                _StringWriter.Dispose();
                _StringWriter = null;
                //Add our messages to the window textbox if we have any saved
                textBox.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        textBox.AppendText(savedContent);
                        textBox.ScrollToEnd();
                    }));
            }
        }

        /// <summary>
        /// Find the textbox in the Log window
        /// </summary>
        public void FindTextbox()
        {
            // Once found, the textbox is kept until its window closes; then it is searched for
            // again, so a reopened log window is found. The window title must match exactly.
            if (_textBox == null)
            {
                //Find the output window by searching the window titles
                var window = System.Windows.Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(w => w.Title.Equals("Output Log"));
                if (window != null)
                {
                    _textBox = (TextBox)window.FindName("MainWindowLogger");
                    window.Closed += (s, e) => _textBox = null;
                }
            }
        }
    }
}
