using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace DordaLio.Services
{
    /// <summary>
    /// Prints through the print dialog.
    /// </summary>
    public class Printing : IPrinting
    {
        /// <summary>
        /// Shows the print dialog; on OK, hands the dialog to printImage, which draws the image
        /// for the chosen printer and page (PrintableAreaWidth/Height) and may print it itself
        /// with the dialog. If parameter is a Visual (the element that shows that image), it is
        /// then printed as the document named documentName. Nothing happens on Cancel.
        /// </summary>
        public void Print(object parameter, string documentName, Action<object> printImage)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            printImage?.Invoke(dialog);

            if (parameter is Visual visual)
            {
                dialog.PrintVisual(visual, documentName);
            }
        }
    }
}
