/*
 * Holds view-model state for two dialogs and the change notification used by the main window's
 * view model. VMMainWindow.OnPropertyChanged raises PropertyChanged so bound views refresh.
 * VMExportGraphics tracks the chosen export format. Each format command and each true selection
 * flag ends in OnXPSCommand or OnPixelGraphic, which set ExportFormat, VectorGraphic and, for
 * pixel formats, AllowTransparentBackground. Changing Magnification rebuilds the OutputInformation
 * text from the width and height passed to the constructor. VMInstrumentalBroadening sets its
 * units and peak-width bounds once in its constructor and leaves only PeakWidth editable.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CMDragDrop.Wpf;
using CMGraphView.Model;
using DordaLio.Model;
using Prism.Commands;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        public virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first. A subscriber removed between the null check
            // and the call then cannot leave a null delegate to invoke. When there are no
            // subscribers, nothing is raised.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    /// <summary>
    /// View model for the graphics export dialog. Commands and selection flags both drive the same
    /// two format handlers, so whichever the view binds to, ExportFormat, VectorGraphic and
    /// AllowTransparentBackground stay consistent with the last chosen format.
    /// </summary>
    public class VMExportGraphics : VMMenuBase
    {
        private bool _allowTransparentBackground;
        private bool _transparentBackground;
        private bool _vectorGraphic;
        private double _Magnification;
        private string _outputInformation;
        private CMGraphView.ExportFormat _exportFormat;
        private ICommand _XPSCommand;
        private ICommand _TIFFCommand;
        private ICommand _PNGCommand;
        private ICommand _JPEGCommand;
        private ICommand _BMPCommand;
        private ICommand _GIFCommand;
        private bool _XPSSelected;
        private bool _TIFFSelected;
        private bool _PNGSelected;
        private bool _JPEGSelected;
        private bool _BMPSelected;
        private bool _GIFSelected;
        /// <summary>
        /// Width and Height are the base dimensions from the constructor. Multiplied by
        /// Magnification, they give the pixel size reported in OutputInformation. They are not
        /// changed after construction.
        /// </summary>
        private double Width;
        private double Height;
        /// <summary>
        /// Set by OnPixelGraphic: false for JPEG, BMP and GIF, true for TIFF and PNG. The XPS path
        /// does not touch it, so it keeps whatever value the last pixel format or the constructor
        /// left.
        /// </summary>
        public bool AllowTransparentBackground
        {
            get
            {
                return this._allowTransparentBackground;
            }
            set
            {
                if (this._allowTransparentBackground == value)
                {
                    return;
                }
                this._allowTransparentBackground = value;
                this.OnPropertyChanged("AllowTransparentBackground");
            }
        }
        public bool TransparentBackground
        {
            get
            {
                return this._transparentBackground;
            }
            set
            {
                if (this._transparentBackground == value)
                {
                    return;
                }
                this._transparentBackground = value;
                this.OnPropertyChanged("TransparentBackground");
            }
        }
        public bool VectorGraphic
        {
            get
            {
                return this._vectorGraphic;
            }
            set
            {
                if (this._vectorGraphic == value)
                {
                    return;
                }
                this._vectorGraphic = value;
                this.OnPropertyChanged("VectorGraphic");
            }
        }
        /// <summary>
        /// The setter calls OnMagnificationChanged before raising its own notification.
        /// OutputInformation is therefore already updated, and has raised its change, by the time
        /// listeners see Magnification change.
        /// </summary>
        public double Magnification
        {
            get
            {
                return this._Magnification;
            }
            set
            {
                if (this._Magnification == value)
                {
                    return;
                }
                this._Magnification = value;
                this.OnMagnificationChanged();
                this.OnPropertyChanged("Magnification");
            }
        }
        public string OutputInformation
        {
            get
            {
                return this._outputInformation;
            }
            set
            {
                // Ordinal comparison, so two nulls count as equal and no notification is raised.
                // Any difference in case or characters counts as a change.
                if (String.Equals(this._outputInformation, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._outputInformation = value;
                this.OnPropertyChanged("OutputInformation");
            }
        }
        /// <summary>
        /// Has only a private setter, so it changes only through OnXPSCommand and OnPixelGraphic.
        /// In the constructor, setting XPSSelected to true is what first sets it to XPS.
        /// </summary>
        public CMGraphView.ExportFormat ExportFormat
        {
            get
            {
                return this._exportFormat;
            }
            private set
            {
                if (this._exportFormat == value)
                {
                    return;
                }
                this._exportFormat = value;
                this.OnPropertyChanged("ExportFormat");
            }
        }
        public ICommand XPSCommand
        {
            get
            {
                return this._XPSCommand;
            }
            private set
            {
                if (Object.Equals(this._XPSCommand, value))
                {
                    return;
                }
                this._XPSCommand = value;
                this.OnPropertyChanged("XPSCommand");
            }
        }
        public ICommand TIFFCommand
        {
            get
            {
                return this._TIFFCommand;
            }
            private set
            {
                if (Object.Equals(this._TIFFCommand, value))
                {
                    return;
                }
                this._TIFFCommand = value;
                this.OnPropertyChanged("TIFFCommand");
            }
        }
        public ICommand PNGCommand
        {
            get
            {
                return this._PNGCommand;
            }
            private set
            {
                if (Object.Equals(this._PNGCommand, value))
                {
                    return;
                }
                this._PNGCommand = value;
                this.OnPropertyChanged("PNGCommand");
            }
        }
        public ICommand JPEGCommand
        {
            get
            {
                return this._JPEGCommand;
            }
            private set
            {
                if (Object.Equals(this._JPEGCommand, value))
                {
                    return;
                }
                this._JPEGCommand = value;
                this.OnPropertyChanged("JPEGCommand");
            }
        }
        public ICommand BMPCommand
        {
            get
            {
                return this._BMPCommand;
            }
            private set
            {
                if (Object.Equals(this._BMPCommand, value))
                {
                    return;
                }
                this._BMPCommand = value;
                this.OnPropertyChanged("BMPCommand");
            }
        }
        public ICommand GIFCommand
        {
            get
            {
                return this._GIFCommand;
            }
            private set
            {
                if (Object.Equals(this._GIFCommand, value))
                {
                    return;
                }
                this._GIFCommand = value;
                this.OnPropertyChanged("GIFCommand");
            }
        }
        /// <summary>
        /// A true value routes to the XPS handler through OnXPSSelectedChanged. A false value only
        /// raises the notification. Setting one selection flag does not clear any other flag in
        /// this code, so several can be true at once.
        /// </summary>
        public bool XPSSelected
        {
            get
            {
                return this._XPSSelected;
            }
            set
            {
                if (this._XPSSelected == value)
                {
                    return;
                }
                this._XPSSelected = value;
                this.OnXPSSelectedChanged();
                this.OnPropertyChanged("XPSSelected");
            }
        }
        public bool TIFFSelected
        {
            get
            {
                return this._TIFFSelected;
            }
            set
            {
                if (this._TIFFSelected == value)
                {
                    return;
                }
                this._TIFFSelected = value;
                this.OnTIFFSelectedChanged();
                this.OnPropertyChanged("TIFFSelected");
            }
        }
        public bool PNGSelected
        {
            get
            {
                return this._PNGSelected;
            }
            set
            {
                if (this._PNGSelected == value)
                {
                    return;
                }
                this._PNGSelected = value;
                this.OnPNGSelectedChanged();
                this.OnPropertyChanged("PNGSelected");
            }
        }
        public bool JPEGSelected
        {
            get
            {
                return this._JPEGSelected;
            }
            set
            {
                if (this._JPEGSelected == value)
                {
                    return;
                }
                this._JPEGSelected = value;
                this.OnJPEGSelectedChanged();
                this.OnPropertyChanged("JPEGSelected");
            }
        }
        public bool BMPSelected
        {
            get
            {
                return this._BMPSelected;
            }
            set
            {
                if (this._BMPSelected == value)
                {
                    return;
                }
                this._BMPSelected = value;
                this.OnBMPSelectedChanged();
                this.OnPropertyChanged("BMPSelected");
            }
        }
        public bool GIFSelected
        {
            get
            {
                return this._GIFSelected;
            }
            set
            {
                if (this._GIFSelected == value)
                {
                    return;
                }
                this._GIFSelected = value;
                this.OnGIFSelectedChanged();
                this.OnPropertyChanged("GIFSelected");
            }
        }
        /// <summary>
        /// Order matters here. The commands exist before the flags are set. XPSSelected = true then
        /// runs OnXPSCommand, setting ExportFormat to XPS and VectorGraphic to true. The other
        /// flags are already false, so their setters return early without calling the hooks.
        /// Magnification = 2 differs from the default 0 and so already rebuilds OutputInformation.
        /// The explicit OnMagnificationChanged call after it produces the same string, and the
        /// OutputInformation setter ignores it as unchanged.
        /// </summary>
        public VMExportGraphics(double width, double height) : base("Export Graphics", "ExportGraphics.html")
        {
            this.Width = width;
            this.Height = height;
            // Replaces the confirm button text, which suggests this dialog is one step in a longer
            // export flow.
            this.OkText = "Next...";
            this.XPSCommand = new DelegateCommand(this.OnXPSCommand);
            this.TIFFCommand = new DelegateCommand(() =>
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.TIFF);
            });
            this.PNGCommand = new DelegateCommand(() =>
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.PNG);
            });
            this.JPEGCommand = new DelegateCommand(() =>
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.JPEG);
            });
            this.BMPCommand = new DelegateCommand(() =>
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.BMP);
            });
            this.GIFCommand = new DelegateCommand(() =>
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.GIF);
            });
            this.XPSSelected = true;
            this.TIFFSelected = false;
            this.PNGSelected = false;
            this.JPEGSelected = false;
            this.BMPSelected = false;
            this.GIFSelected = false;
            this.AllowTransparentBackground = true;
            this.TransparentBackground = false;
            this.VectorGraphic = true;
            this.Magnification = 2;
            this.OnMagnificationChanged();
        }
        /// <summary>
        /// Chooses vector output in XPS format. AllowTransparentBackground and
        /// TransparentBackground are left as they are.
        /// </summary>
        private void OnXPSCommand()
        {
            this.VectorGraphic = true;
            this.ExportFormat = CMGraphView.ExportFormat.XPS;
        }
        /// <summary>
        /// Shared by the five pixel-format commands and selection hooks. For example, passing PNG
        /// gives AllowTransparentBackground true, VectorGraphic false and ExportFormat PNG, while
        /// JPEG gives AllowTransparentBackground false. TransparentBackground itself is not changed
        /// here.
        /// </summary>
        private void OnPixelGraphic(CMGraphView.ExportFormat format)
        {
            // Only TIFF and PNG leave transparency allowed. JPEG, BMP and GIF switch it off.
            this.AllowTransparentBackground = (((format == CMGraphView.ExportFormat.JPEG || format == CMGraphView.ExportFormat.BMP) || format == CMGraphView.ExportFormat.GIF) ? false : true);
            this.VectorGraphic = false;
            this.ExportFormat = format;
        }
        /// <summary>
        /// Pixel counts are Width or Height times Magnification, printed with no decimals. The
        /// centimetre values treat those pixels as dots at 300 dpi: pixels times 25.4 divided by
        /// 300 gives millimetres, and times 0.1 gives centimetres, printed with two decimals. For
        /// example, width 400, height 300 and magnification 2 give 800 x 600 pixels and 6.77 x 5.08
        /// cm. The tabs and newline line up the two rows in the displayed text.
        /// </summary>
        private void OnMagnificationChanged()
        {
            this.OutputInformation = String.Format("Output Size:\t{0:F0} x {1:F0} pixels\n\t\t{2:F2} x {3:F2} cm at 300 dpi", this.Width * this.Magnification, this.Height * this.Magnification, this.Width * this.Magnification * 25.4 / 300 * 0.1, this.Height * this.Magnification * 25.4 / 300 * 0.1);
        }
        /// <summary>
        /// Each selection hook acts only when its flag becomes true. Clearing a flag leaves
        /// ExportFormat and the other settings as the last chosen format set them.
        /// </summary>
        private void OnXPSSelectedChanged()
        {
            if (this.XPSSelected)
            {
                this.OnXPSCommand();
            }
        }
        private void OnTIFFSelectedChanged()
        {
            if (this.TIFFSelected)
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.TIFF);
            }
        }
        private void OnPNGSelectedChanged()
        {
            if (this.PNGSelected)
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.PNG);
            }
        }
        private void OnJPEGSelectedChanged()
        {
            if (this.JPEGSelected)
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.JPEG);
            }
        }
        private void OnBMPSelectedChanged()
        {
            if (this.BMPSelected)
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.BMP);
            }
        }
        private void OnGIFSelectedChanged()
        {
            if (this.GIFSelected)
            {
                this.OnPixelGraphic(CMGraphView.ExportFormat.GIF);
            }
        }
    }
    /// <summary>
    /// View model for the instrumental broadening dialog. It holds the peak width being edited
    /// together with read-only units and limits supplied by the caller.
    /// </summary>
    public class VMInstrumentalBroadening : VMMenuBase
    {
        private string _units;
        private double _PeakWidth;
        private double _MaxPeakWidth;
        private double _MinPeakWidth;
        public string Units
        {
            get
            {
                return this._units;
            }
            private set
            {
                if (String.Equals(this._units, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._units = value;
                this.OnPropertyChanged("Units");
            }
        }
        /// <summary>
        /// The only public setter in this class. This code does not check it against MinPeakWidth
        /// or MaxPeakWidth, so any double, including negative values, is stored and announced.
        /// </summary>
        public double PeakWidth
        {
            get
            {
                return this._PeakWidth;
            }
            set
            {
                if (this._PeakWidth == value)
                {
                    return;
                }
                this._PeakWidth = value;
                this.OnPropertyChanged("PeakWidth");
            }
        }
        /// <summary>
        /// Private setter, so the limit is fixed by the constructor. MinPeakWidth below follows the
        /// same pattern.
        /// </summary>
        public double MaxPeakWidth
        {
            get
            {
                return this._MaxPeakWidth;
            }
            private set
            {
                if (this._MaxPeakWidth == value)
                {
                    return;
                }
                this._MaxPeakWidth = value;
                this.OnPropertyChanged("MaxPeakWidth");
            }
        }
        public double MinPeakWidth
        {
            get
            {
                return this._MinPeakWidth;
            }
            private set
            {
                if (this._MinPeakWidth == value)
                {
                    return;
                }
                this._MinPeakWidth = value;
                this.OnPropertyChanged("MinPeakWidth");
            }
        }
        /// <summary>
        /// Passes null as the second base argument, where the export dialog passes a page name. The
        /// limits are stored as given, with no check that min is not above max. PeakWidth keeps its
        /// default of 0 until a caller or binding sets it.
        /// </summary>
        public VMInstrumentalBroadening(string units, double max, double min) : base("Instrumental Broadening", null)
        {
            this.Units = units;
            this.MaxPeakWidth = max;
            this.MinPeakWidth = min;
        }
    }
}
