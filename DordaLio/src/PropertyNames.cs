namespace WinCD
{
    /// <summary>
    /// Property names raised by VMXScale; each constant holds the name of the property it stands for.
    /// </summary>
    public static class PropertyNames
    {
        /// <summary>VMXScale.Factor.</summary>
        public const string Factor = "Factor";
    }

    /// <summary>
    /// Property names raised by the export-graphics and instrumental-broadening dialogs; each
    /// constant holds the name of the property it stands for.
    /// </summary>
    public static class Prop
    {
        /// <summary>VMExportGraphics.AllowTransparentBackground.</summary>
        public const string AllowTransparentBackground = "AllowTransparentBackground";

        /// <summary>VMExportGraphics.TransparentBackground.</summary>
        public const string TransparentBackground = "TransparentBackground";

        /// <summary>VMExportGraphics.VectorGraphic.</summary>
        public const string VectorGraphic = "VectorGraphic";

        /// <summary>VMExportGraphics.Magnification.</summary>
        public const string Magnification = "Magnification";

        /// <summary>VMExportGraphics.OutputInformation.</summary>
        public const string OutputInformation = "OutputInformation";

        /// <summary>VMExportGraphics.ExportFormat.</summary>
        public const string ExportFormat = "ExportFormat";

        /// <summary>VMExportGraphics.XPSCommand.</summary>
        public const string XPSCommand = "XPSCommand";

        /// <summary>VMExportGraphics.TIFFCommand.</summary>
        public const string TIFFCommand = "TIFFCommand";

        /// <summary>VMExportGraphics.PNGCommand.</summary>
        public const string PNGCommand = "PNGCommand";

        /// <summary>VMExportGraphics.JPEGCommand.</summary>
        public const string JPEGCommand = "JPEGCommand";

        /// <summary>VMExportGraphics.BMPCommand.</summary>
        public const string BMPCommand = "BMPCommand";

        /// <summary>VMExportGraphics.GIFCommand.</summary>
        public const string GIFCommand = "GIFCommand";

        /// <summary>VMExportGraphics.XPSSelected.</summary>
        public const string XPSSelected = "XPSSelected";

        /// <summary>VMExportGraphics.TIFFSelected.</summary>
        public const string TIFFSelected = "TIFFSelected";

        /// <summary>VMExportGraphics.PNGSelected.</summary>
        public const string PNGSelected = "PNGSelected";

        /// <summary>VMExportGraphics.JPEGSelected.</summary>
        public const string JPEGSelected = "JPEGSelected";

        /// <summary>VMExportGraphics.BMPSelected.</summary>
        public const string BMPSelected = "BMPSelected";

        /// <summary>VMExportGraphics.GIFSelected.</summary>
        public const string GIFSelected = "GIFSelected";

        /// <summary>VMInstrumentalBroadening.Units.</summary>
        public const string Units = "Units";

        /// <summary>VMInstrumentalBroadening.PeakWidth.</summary>
        public const string PeakWidth = "PeakWidth";

        /// <summary>VMInstrumentalBroadening.MaxPeakWidth.</summary>
        public const string MaxPeakWidth = "MaxPeakWidth";

        /// <summary>VMInstrumentalBroadening.MinPeakWidth.</summary>
        public const string MinPeakWidth = "MinPeakWidth";
    }
}
