using System.Windows;

namespace DordaLio.View
{
    /// <summary>
    /// The "Output Log" window: the messages of the WindowLog logger.
    /// </summary>
    public partial class OutputLog : Window
    {
        public OutputLog()
        {
            InitializeComponent();
        }
    }
}
