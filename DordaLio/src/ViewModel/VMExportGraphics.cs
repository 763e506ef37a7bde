/*
 * Backs an export dialog that picks between XPS vector output and five pixel formats, and reports
 * the output image size for a chosen magnification. A format can be picked through either the
 * per-format commands or the per-format Selected flags. Both routes end in OnXPSCommand or
 * OnPixelGraphic, which together set ExportFormat, VectorGraphic and AllowTransparentBackground.
 * Changing Magnification rebuilds OutputInformation from the Width and Height captured by the
 * constructor, so those must be set before any magnification is assigned. Only a flag turning true
 * changes the format, and the flags are not cleared against each other here.
 */
using CMGraphView;
using Prism.Commands;
using System.Windows.Input;
using WinCD;

namespace DordaLio.ViewModel
{
    public class VMExportGraphics : VMMenuBase
    {
        /// <summary>
        /// Tells whether the chosen format can carry a transparent background. Only the two format
        /// handlers set it. It is not linked to TransparentBackground, which keeps its value when
        /// this turns false.
        /// </summary>
        public bool AllowTransparentBackground
        {
            get => allowTransparentBackground;
            set
            {
                if (allowTransparentBackground == value) return;
                allowTransparentBackground = value;
                OnPropertyChanged(Prop.AllowTransparentBackground);
            }
        }

        /// <summary>
        /// The user's choice of a transparent background. Nothing in this class resets it.
        /// </summary>
        public bool TransparentBackground
        {
            get => transparentBackground;
            set
            {
                if (transparentBackground == value) return;
                transparentBackground = value;
                OnPropertyChanged(Prop.TransparentBackground);
            }
        }

        /// <summary>
        /// Set true for XPS and false for every pixel format by the two format handlers.
        /// </summary>
        public bool VectorGraphic
        {
            get => vectorGraphic;
            set
            {
                if (vectorGraphic == value) return;
                vectorGraphic = value;
                OnPropertyChanged(Prop.VectorGraphic);
            }
        }

        /// <summary>
        /// Uses exact double comparison, so any different value recomputes OutputInformation before
        /// this property's own change notice is raised.
        /// </summary>
        public double Magnification
        {
            get => magnification;
            set
            {
                if (magnification == value) return;
                magnification = value;
                OnMagnificationChanged();
                OnPropertyChanged(Prop.Magnification);
            }
        }

        /// <summary>
        /// Filled by OnMagnificationChanged whenever the magnification changes, even though the
        /// setter is public.
        /// </summary>
        public string OutputInformation
        {
            get => outputInformation;
            set
            {
                if (string.Equals(outputInformation, value)) return;
                outputInformation = value;
                OnPropertyChanged(Prop.OutputInformation);
            }
        }

        /// <summary>
        /// The private setter means only OnXPSCommand and OnPixelGraphic change the format.
        /// </summary>
        public ExportFormat ExportFormat
        {
            get => exportFormat;
            private set
            {
                if (exportFormat == value) return;
                exportFormat = value;
                OnPropertyChanged(Prop.ExportFormat);
            }
        }

        /// <summary>
        /// The six commands are assigned once in the constructor, and their private setters keep
        /// them from being replaced outside the class.
        /// </summary>
        public ICommand XPSCommand
        {
            get => xpsCommand;
            private set
            {
                if (Equals(xpsCommand, value)) return;
                xpsCommand = value;
                OnPropertyChanged(Prop.XPSCommand);
            }
        }

        public ICommand TIFFCommand
        {
            get => tiffCommand;
            private set
            {
                if (Equals(tiffCommand, value)) return;
                tiffCommand = value;
                OnPropertyChanged(Prop.TIFFCommand);
            }
        }

        public ICommand PNGCommand
        {
            get => pngCommand;
            private set
            {
                if (Equals(pngCommand, value)) return;
                pngCommand = value;
                OnPropertyChanged(Prop.PNGCommand);
            }
        }

        public ICommand JPEGCommand
        {
            get => jpegCommand;
            private set
            {
                if (Equals(jpegCommand, value)) return;
                jpegCommand = value;
                OnPropertyChanged(Prop.JPEGCommand);
            }
        }

        public ICommand BMPCommand
        {
            get => bmpCommand;
            private set
            {
                if (Equals(bmpCommand, value)) return;
                bmpCommand = value;
                OnPropertyChanged(Prop.BMPCommand);
            }
        }

        public ICommand GIFCommand
        {
            get => gifCommand;
            private set
            {
                if (Equals(gifCommand, value)) return;
                gifCommand = value;
                OnPropertyChanged(Prop.GIFCommand);
            }
        }

        /// <summary>
        /// Width and height are the unmagnified size that Magnification scales into output pixels.
        /// They are stored before Magnification is set because its setter formats OutputInformation
        /// from them.
        /// </summary>
        public VMExportGraphics(double width, double height) : base("Export Graphics")
        {
            ShowHelp = true;
            Width = width;
            Height = height;
            OkText = "Next...";
            // Each pixel command passes its own format to OnPixelGraphic, while XPS has a separate
            // handler because it switches to vector output.
            XPSCommand = new DelegateCommand (OnXPSCommand);
            TIFFCommand = new DelegateCommand (() =>
            {
                OnPixelGraphic(ExportFormat.TIFF);
            });
            PNGCommand = new DelegateCommand (() =>
            {
                OnPixelGraphic(ExportFormat.PNG);
            });
            JPEGCommand = new DelegateCommand (() =>
            {
                OnPixelGraphic(ExportFormat.JPEG);
            });
            BMPCommand = new DelegateCommand (() =>
            {
                OnPixelGraphic(ExportFormat.BMP);
            });
            GIFCommand = new DelegateCommand (() =>
            {
                OnPixelGraphic(ExportFormat.GIF);
            });

            // Setting XPSSelected to true runs OnXPSCommand, so the dialog starts on XPS. The
            // false assignments match the fields' default, so they return early without calling
            // any handler.
            XPSSelected = true;
            TIFFSelected = false;
            PNGSelected = false;
            JPEGSelected = false;
            BMPSelected = false;
            GIFSelected = false;

            // AllowTransparentBackground and VectorGraphic already hold these values from
            // OnXPSCommand, so those setters return early. Magnification going from 0 to 2 fills
            // OutputInformation, and the explicit call after it yields the same string, which
            // OutputInformation's setter ignores.
            AllowTransparentBackground = true;
            TransparentBackground = false;
            VectorGraphic = true;
            Magnification = 2;
            OnMagnificationChanged();
        }

        /// <summary>
        /// Vector output: transparency is allowed and the format becomes XPS.
        /// </summary>
        private void OnXPSCommand()
        {
            VectorGraphic = true;
            AllowTransparentBackground = true;
            ExportFormat = ExportFormat.XPS;
        }

        /// <summary>
        /// Among the formats passed here, transparency stays allowed only for TIFF and PNG. For
        /// example, GIF sets AllowTransparentBackground false, VectorGraphic false and ExportFormat
        /// GIF.
        /// </summary>
        private void OnPixelGraphic (ExportFormat format)
        {
            AllowTransparentBackground = format != ExportFormat.JPEG && 
                                         format != ExportFormat.BMP &&
                                         format != ExportFormat.GIF;
            VectorGraphic = false;
            ExportFormat = format;
        }

        /// <summary>
        /// Pixels are Width and Height times Magnification, rounded by F0. Centimetres treat each
        /// pixel as 25.4/300 mm and multiply by 0.1 to turn mm into cm. For 400 x 300 at
        /// magnification 2, this gives 800 x 600 pixels and 6.77 x 5.08 cm. string.Format uses the
        /// current culture for the decimal separator.
        /// </summary>
        private void OnMagnificationChanged()
        {
            OutputInformation = string.Format(
                    "Output Size:\t{0:F0} x {1:F0} pixels\n\t\t{2:F2} x {3:F2} cm at 300 dpi",
                    Width * Magnification,
                    Height * Magnification,
                    Width * Magnification * 25.4 / 300.0 * 0.1,
                    Height * Magnification * 25.4 / 300.0 * 0.1);
        }

        /// <summary>
        /// Each Selected handler acts only when its flag becomes true; a flag turning false leaves
        /// the format as it was.
        /// </summary>
        private void OnXPSSelectedChanged()
        {
            if (XPSSelected)
                OnXPSCommand();
        }

        private void OnTIFFSelectedChanged()
        {
            if (TIFFSelected)
                OnPixelGraphic(ExportFormat.TIFF);
        }

        private void OnPNGSelectedChanged()
        {
            if (PNGSelected)
                OnPixelGraphic(ExportFormat.PNG);
        }

        private void OnJPEGSelectedChanged()
        {
            if (JPEGSelected)
                OnPixelGraphic(ExportFormat.JPEG);
        }

        private void OnBMPSelectedChanged()
        {
            if (BMPSelected)
                OnPixelGraphic(ExportFormat.BMP);
        }

        private void OnGIFSelectedChanged()
        {
            if (GIFSelected)
                OnPixelGraphic(ExportFormat.GIF);
        }

        /// <summary>
        /// The handler runs before the notification, so ExportFormat and the related properties
        /// have already changed when the view hears that XPSSelected changed.
        /// </summary>
        public bool XPSSelected
        {
            get => xpsSelected;
            set
            {
                if (xpsSelected == value) return;
                xpsSelected = value;
                OnXPSSelectedChanged();
                OnPropertyChanged(Prop.XPSSelected);
            }
        }

        public bool TIFFSelected
        {
            get => tiffSelected;
            set
            {
                if (tiffSelected == value) return;
                tiffSelected = value;
                OnTIFFSelectedChanged();
                OnPropertyChanged(Prop.TIFFSelected);
            }
        }

        public bool PNGSelected
        {
            get => pngSelected;
            set
            {
                if (pngSelected == value) return;
                pngSelected = value;
                OnPNGSelectedChanged();
                OnPropertyChanged(Prop.PNGSelected);
            }
        }

        public bool JPEGSelected
        {
            get => jpegSelected;
            set
            {
                if (jpegSelected == value) return;
                jpegSelected = value;
                OnJPEGSelectedChanged();
                OnPropertyChanged(Prop.JPEGSelected);
            }
        }

        public bool BMPSelected
        {
            get => bmpSelected;
            set
            {
                if (bmpSelected == value) return;
                bmpSelected = value;
                OnBMPSelectedChanged();
                OnPropertyChanged(Prop.BMPSelected);
            }
        }

        public bool GIFSelected
        {
            get => gifSelected;
            set
            {
                if (gifSelected == value) return;
                gifSelected = value;
                OnGIFSelectedChanged();
                OnPropertyChanged(Prop.GIFSelected);
            }
        }


        private bool allowTransparentBackground;
        private bool transparentBackground;
        private bool vectorGraphic;
        private double magnification;
        private string outputInformation;
        private ExportFormat exportFormat;
        private ICommand xpsCommand;
        private ICommand tiffCommand;
        private ICommand pngCommand;
        private ICommand jpegCommand;
        private ICommand bmpCommand;
        private ICommand gifCommand;
        private bool xpsSelected;
        private bool tiffSelected;
        private bool pngSelected;
        private bool jpegSelected;
        private bool bmpSelected;
        private bool gifSelected;
        /// <summary>
        /// The unmagnified size, set only in the constructor and read by OnMagnificationChanged.
        /// </summary>
        private double Width;
        private double Height;
    }
}
