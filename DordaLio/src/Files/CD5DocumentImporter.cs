/*
 * Reads a chunked binary session document and rebuilds its plot settings, window state and
 * diffraction patterns on the shared graph model. Most chunks are a four-character tag followed by
 * a 32-bit length, while the closing tags "STOP", "_WIN", "_PLT" and "_PAT" carry no length.
 * LoadSessionFile walks the top-level chunks and hands nested blocks to helper readers, which all
 * advance the one DataFile reader, so they run strictly in file order. Settings go into the
 * CDPlotSpecs and CDWindowState singletons and GraphModel, and crystal patterns are rebuilt from
 * cell, sites, displacement parameters and atoms before their space group is inferred. Visible
 * patterns may then be combined into mixture series, and visibility is set from the pattern list
 * chunk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Linq;

using DordaLio.Model;
using DordaLio.Utils;
using CMGraphView;
using CymeTec;

namespace DordaLio.Files
{
    /// <summary>
    /// This class provides the routines necessary to open a CrystalDiffract 5.x document
    /// </summary>
    public class CD5DocumentImporter : FileImporter
	{
        #region Model

        /// <summary>
        /// Single reader shared by every Get* helper. Each helper continues from wherever the
        /// previous one stopped, so none of them may be called out of file order. It is created and
        /// disposed inside LoadSessionFile.
        /// </summary>
        BinaryReader DataFile;
        /// <summary>
        /// Patterns in the order their PAT_ chunks appear. PLST indices point into this list, and
        /// its final count is checked against the nPAT value.
        /// </summary>
        List<CDPattern> LoadedPatterns;

        /// <summary>
        /// Atom counts per site in site order, filled by GetAsymmetricUnit and consumed by
        /// GetAtomsForCrystal. GetCrystalPattern replaces it for each crystal, so counts never leak
        /// between patterns.
        /// </summary>
        private List<int> numAtomsPerSite;
        /// <summary>
        /// Set from the "*MIX" chunk of the plot block. When true, LoadSessionFile replaces the
        /// visible patterns with combined mixture series.
        /// </summary>
        private bool isMixture;         // whether or not the simulated patterns have been mixed together
        private	bool showOverlay;		// whether or not to display dashed overlay plot
        /// <summary>
        /// Overlay line style applied to crystal patterns after loading. It stays Dashed unless the
        /// "OPK?" code selects a solid style.
        /// </summary>
        private LineStyle overlayStyle;
        private	string sessionTitle;	// title of this plot (imported as graph title)

        // mixture options
        private System.Windows.Media.Color crystalMixColor;
        /// <summary>
        /// Raw legacy codes read from "XmPS". MixtureWithPatterns casts them to CDLegacyPlotStyle
        /// and CDLegacyLineStyle. If the chunk is absent they keep their default zero values.
        /// </summary>
        private ushort crystalMixPlotStyle;
        private ushort crystalMixLineStyle;
        private float crystalMixLineWidth;
        private float crystalMixMarkerSize;
        /// <summary>
        /// Dataset mixture style read from "DmPS" with the same layout as "XmPS". It is used only
        /// for the observed mixture series.
        /// </summary>
        private System.Windows.Media.Color datasetMixColor;
        private ushort datasetMixPlotStyle;
        private ushort datasetMixLineStyle;
        private float datasetMixLineWidth;
        private float datasetMixMarkerSize;
        
		#endregion

		#region Constructor
        /// <summary> 
        /// Initializes a new CrystalDiffract file importer
        /// </summary>
        /// <param name="path"></param>
        public CD5DocumentImporter(string path) : base(path, false) 
        {
            // Defaults that apply when the plot block has no "*MIX" or "OPK?" chunk.
            this.isMixture = false;
            this.showOverlay = false;
            this.overlayStyle = LineStyle.Dashed;
            this.sessionTitle = null;

            LoadedPatterns = new List<CDPattern>();

            // Static switch on the reader extension class, set before any ReadEndianness* call
            // made by this importer. Because it is static, it is not scoped to this instance.
            BinaryReaderExtension.FlipBytes = true;
        }



        #endregion

        #region Accessors

        #endregion

        #region Import
        /// <summary>
        /// Loads a CrystalDiffract 5.x document
        /// </summary>
        public override bool Import(Stream stream, string path, string name, bool visible)
        {
            // Any exception thrown while parsing is logged and reported as false, so callers only
            // see the boolean. Examples include a truncated stream, a negative skip length or a
            // site-count mismatch. Error and ErrorDetail are filled only on the version check
            // path.
            try
            {
                if (LoadSessionFile(stream))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat("Error importing session file: {0}", e.ToString());
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            // Looks up this importer's icon through the base GetIcon using the "crd5" key.
            return GetIcon("crd5");
        }
        /// <summary>
        /// Reads a CrystalDiffract 5 session file.
        /// </summary>
        bool LoadSessionFile(Stream stream)
        {
            // Disposing both the stream and the reader means the caller's stream is closed on
            // every exit path, including success.
            using (stream)
            using (this.DataFile = new BinaryReader(stream))
            {
                // If no "nPAT" chunk is present this stays 0, so loading any pattern makes the
                // count check below fail.
                uint numPatterns = 0;
                bool havePlotSpecs = false, havePatternList = false;
                // The loop ends at a "STOP" tag or at the end of the stream, whichever comes
                // first.
                while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
                {
                    // The tags are plain ASCII, so four characters consume four bytes under the
                    // reader's default UTF-8 decoding.
                    String sectionName = new String(DataFile.ReadChars(4));

                    if (sectionName.Equals("STOP"))
                        break;  // stop chunk means end of file
                    else
                    {
                        // The length is read for every tag except "STOP", even when the handler
                        // ignores it and reads its own fixed fields.
                        int sectionLen = DataFile.ReadEndiannessInt32();

                        switch (sectionName)
                        {
                            case "VERS":
                                {
                                    // The version is decoded with BitConverter in machine byte
                                    // order, not through the ReadEndianness helpers. A length
                                    // below 4 makes ToInt32 throw, and Import catches that.
                                    // Versions under 500200 are rejected with a user-facing
                                    // message.
                                    int version = BitConverter.ToInt32(DataFile.ReadBytes(sectionLen), 0);
                                    if (version < 500200)
                                    {
                                        this.Error = "File format not supported.";
                                        this.ErrorDetail = "Sorry, this file was created in an unsupported version of CrystalDiffract.";
                                        return false;
                                    }
                                    break;
                                }
                            case "WIN_":
                                // The window block is read up to its "_WIN" tag rather than
                                // skipped by length. It also stores the session title that
                                // GetPlotSpecs later uses.
                                GetWindowState();
                                break;

                            case "PLT_":
                                // The plot block is read up to "_PLT". Setting havePlotSpecs
                                // enables the overlay defaults applied to crystal patterns after
                                // the loop.
                                GetPlotSpecs();
                                havePlotSpecs = true;
                                break;

                            case "nPAT":
                                {
                                    // this tells us how many individual patterns we need to load
                                    numPatterns = DataFile.ReadEndiannessUInt32();
                                    break;
                                }
                            case "PAT_":
                                {
                                    // save the start of the pattern as this is where we need to reset the pointer after reading the type
                                    DataFile.ReadBytes(8);      // skip state data
                                    ushort type = DataFile.ReadEndiannessUInt16();      // read in the type, 1 = crystal, 2 = observed

                                    // The crystal and observed readers start right after the type
                                    // field and consume everything up to "_PAT", so the length is
                                    // only needed for unknown types.
                                    if ((CDLegacyPatternType)type == CDLegacyPatternType.kLegacyPatternTypeCrystal)  // crystal pattern (simulated)
                                        LoadedPatterns.Add(GetCrystalPattern());
                                    else if ((CDLegacyPatternType)type == CDLegacyPatternType.kLegacyPatternTypeDataset)     // observed pattern (dataset)
                                        LoadedPatterns.Add(GetObservedPattern());
                                    else
                                    {
                                        Logger.Instance.WarnFormat(System.Globalization.CultureInfo.InvariantCulture, "Unknown pattern type: {0}", type);
                                        // Ten bytes are already consumed: eight state bytes plus
                                        // the two-byte type. For example, a length of 50 skips 40
                                        // more bytes. A length under 10 gives a negative count,
                                        // and ReadBytes throws.
                                        DataFile.ReadBytes(sectionLen - 10);
                                    }

                                    break;
                                }
                            case "PLST":
                                {
                                    // this seems to come with the legacy session files for some reason
                                    havePatternList = true;
                                    // A count followed by that many 32-bit pattern indices.
                                    uint numThings = DataFile.ReadEndiannessUInt32();
                                    for (int i = 0; i < numThings; i++)
                                    {
                                        // need to reconstruct this array in order to select the correct patterns
                                        uint pIdx = DataFile.ReadEndiannessUInt32();
                                        // Only patterns already read can be marked, so indices to
                                        // patterns that come later, or out of range, are ignored.
                                        // Listed patterns are set visible, and unlisted ones keep
                                        // whatever visibility their series had.
                                        if (this.LoadedPatterns != null && this.LoadedPatterns.Count > pIdx)
                                        {
                                            CDPattern pattern = this.LoadedPatterns[(int)pIdx];
                                            if (pattern != null)
                                                pattern.InternalSerie.Visible = true;
                                        }
                                    }
                                    break;
                                }
                            default:
                                // Unknown top-level chunks are skipped whole using their length.
                                DataFile.ReadBytes(sectionLen);
                                break;
                        }
                    }
                }

                // An unknown pattern type or an early end of stream leaves fewer patterns than
                // announced, and the whole import then reports failure.
                if ((uint)LoadedPatterns.Count != numPatterns)
                {
                    Logger.Instance.ErrorFormat(System.Globalization.CultureInfo.InvariantCulture, "Error reading session file: expected {0} patterns, but read {1}", numPatterns, LoadedPatterns.Count);
                    return false;
                }

                if (havePlotSpecs)
                {
                    // set these here in case we have a legacy session file that does not give us the overlay state
                    foreach (CDPattern pattern in LoadedPatterns)
                    {
                        // Only crystal patterns get the overlay settings; observed patterns are
                        // skipped.
                        CDCrystalPattern p = pattern as CDCrystalPattern;
                        if (p == null)
                            continue;

                        p.InternalSerie.ShowOverlay = this.showOverlay;
                        p.InternalSerie.OverlayStyle = this.overlayStyle;
                        // The overlay takes the series colour set by the pattern's "Styl" chunk,
                        // with a fixed width of 1.
                        p.InternalSerie.OverlayColor = p.InternalSerie.Color;
                        p.InternalSerie.OverlayWidth = 1;
                    }
                }

                if (isMixture)
                {
                    // The returned list holds the mixture series followed by the patterns that
                    // were hidden. The visible inputs are hidden and left out.
                    List<CDPattern> patterns = MixtureWithPatterns(LoadedPatterns);
                    foreach (CDPattern p in patterns)
                        this.Patterns.Add(p);
                }
                else
                {
                    foreach (CDPattern p in LoadedPatterns)
                        this.Patterns.Add(p);
                }

                // Without a PLST chunk, every entry in Patterns is shown. In mixture mode this
                // includes the hidden patterns that were kept beside the mixture series.
                if (!havePatternList)
                {
                    foreach (CDPattern pattern in this.Patterns)
                        pattern.InternalSerie.Visible = true;
                }

                return true;
            }
        }

        #region Data Structure Reconstruction

        /// <summary>
        /// Reads the window block into the CDWindowState singleton. It must come before the plot
        /// block for the session title to become the graph title.
        /// </summary>
        void GetWindowState()
        {
            while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
            {
                String sectionName = new String(DataFile.ReadChars(4));
                // The closing tag has no length field, so the loop stops before reading one.
                if (sectionName == "_WIN")
                    break;

                int sectionLen = DataFile.ReadEndiannessInt32();

                // The title is UTF-16 big-endian text, so the length counts bytes. For example, 10
                // bytes give 5 characters.
                if (sectionName == "TITL")
                    sessionTitle = Encoding.BigEndianUnicode.GetString(DataFile.ReadBytes(sectionLen));
                else if (sectionName == "*Prm")
                    CDWindowState.Instance.ShowInspector = DataFile.ReadBoolean();
                else if (sectionName == "*Fls")
                    CDWindowState.Instance.ShowSidebar = DataFile.ReadBoolean();
                else if (sectionName == "RECT")     // always in local coords
                {
                    // Coordinates are stored in top, left, bottom, right order. For example, top
                    // 40, left 10, bottom 440, right 610 gives a width of 600 and a height of 400.
                    short top = DataFile.ReadEndiannessInt16();
                    short left = DataFile.ReadEndiannessInt16();
                    short bottom = DataFile.ReadEndiannessInt16();
                    short right = DataFile.ReadEndiannessInt16();

                    CDWindowState.Instance.Left = left;
                    CDWindowState.Instance.Top = top;
                    CDWindowState.Instance.Width = right - left;
                    CDWindowState.Instance.Height = bottom - top;
                }
                else
                    DataFile.ReadBytes(sectionLen);
            }

            // When the sidebar is shown, its list width is added to the window width.
            if (CDWindowState.Instance.ShowSidebar)
                CDWindowState.Instance.Width += CDWindowState.Instance.PatternsListWidth.Value;

            // Imported sessions always turn off the vertical reflections list.
            CDWindowState.Instance.UseVerticalReflexionsList = false;
        }

        /// <summary>
        /// Reads the plot style preferences from the session file.
        /// </summary>
        void GetPlotSpecs()
        {
            // Every setting below is written into the process-wide plot specs and GraphModel, not
            // into this importer.
            CDPlotSpecs ps = CDPlotSpecs.Instance;

            // sessionTitle comes from the "TITL" chunk of the window block, so it is empty if that
            // block has not yet been read.
            if (!String.IsNullOrEmpty(this.sessionTitle))
            {
                GraphModel.ShowTitle = true;
                GraphModel.Title = this.sessionTitle;
            }
            ushort ushortValue;
            // These locals are only used after the loop. With the default of no radiation,
            // SimulationType is left untouched.
            CDLegacyAxisType axisType = CDLegacyAxisType.kLegacyAxisTypeTwoTheta;
            CDLegacyRadiationType radiationType = CDLegacyRadiationType.kLegacyRadiationTypeNone;
            // Stays 0 unless "FWHM" appears, and 0 means the peak width conversions below are
            // skipped.
            float peakWidth = 0;

            // read the data
            while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
            {
                String sectionName = new String(DataFile.ReadChars(4));
                if (sectionName == "_PLT")
                    break;

                int sectionLen = DataFile.ReadEndiannessInt32();

                switch (sectionName)
                {
                    case "*MIX":
                        // A single byte that decides whether LoadSessionFile builds mixture
                        // series.
                        this.isMixture = DataFile.ReadBoolean();
                        break;
                    case "PLT?":
                        // "PLT?" holds two 16-bit codes: display mode first, then profile shape.
                        // An unrecognised profile code leaves ps.ProfileType as it was.
                        ushortValue = DataFile.ReadEndiannessUInt16();
                        GraphModel.FilmMode = (ushortValue == 1);  // 1 = camera, 2 = plot; tells us what the original x axis values were..

                        // profile type
                        switch ((CDLegacyProfileType)DataFile.ReadEndiannessUInt16())
                        {
                            case CDLegacyProfileType.kLegacyProfileTypeDelta:
                                ps.ProfileType = ProfileType.Delta;
                                break;
                            case CDLegacyProfileType.kLegacyProfileTypeGaussian:
                                ps.ProfileType = ProfileType.Gaussian;
                                break;
                            case CDLegacyProfileType.kLegacyProfileTypeLorentzian:
                                ps.ProfileType = ProfileType.Lorentzian;
                                break;
                            case CDLegacyProfileType.kLegacyProfileTypePseudoVoigt:
                                ps.ProfileType = ProfileType.PseudoVoigt;
                                break;
                        }
                        break;
                    case "AXS?":
                        // The raw code is kept in axisType for choosing the simulation type after
                        // the loop. An unknown code leaves ps.AxisType unchanged.
                        axisType = (CDLegacyAxisType)DataFile.ReadEndiannessUInt16();
                        switch (axisType)
                        {
                            case CDLegacyAxisType.kLegacyAxisTypeTwoTheta:
                                ps.AxisType = AxisType.TTH;
                                break;
                            case CDLegacyAxisType.kLegacyAxisTypeDSpacing:
                                ps.AxisType = AxisType.D;
                                break;
                            case CDLegacyAxisType.kLegacyAxisTypeReciprocalD:
                                ps.AxisType = AxisType.DStar;
                                break;
                            case CDLegacyAxisType.kLegacyAxisTypeTOF:
                                ps.AxisType = AxisType.TOF;
                                break;
                            case CDLegacyAxisType.kLegacyAxisTypeEnergy:
                                ps.AxisType = AxisType.EDX;
                                break;
                        }
                        break;
                    case "OPK?":
                        {
                            // Five legacy overlay styles collapse into on/off plus Dashed or
                            // Solid: markers become dashed and filled becomes solid. An unknown
                            // code keeps the previous state.
                            switch ((CDLegacyOverlayPeakStyle)DataFile.ReadEndiannessUInt16())
                            {
                                case CDLegacyOverlayPeakStyle.kLegacyOverlayPeakStyleNone:
                                    this.showOverlay = false;
                                    break;
                                case CDLegacyOverlayPeakStyle.kLegacyOverlayPeakStyleMarkers:
                                case CDLegacyOverlayPeakStyle.kLegacyOverlayPeakStyleDashed:
                                    this.showOverlay = true;
                                    this.overlayStyle = LineStyle.Dashed;
                                    break;
                                case CDLegacyOverlayPeakStyle.kLegacyOverlayPeakStyleSolid:
                                case CDLegacyOverlayPeakStyle.kLegacyOverlayPeakStyleFilled:
                                    this.showOverlay = true;
                                    this.overlayStyle = LineStyle.Solid;
                                    break;
                            }
                            break;
                        }
                    case "CURS":
                        GraphModel.ShowCursor = DataFile.ReadBoolean();
                        // The cursor position is in the units of the file's x axis and is
                        // converted to a d-spacing after the loop.
                        GraphModel.CursorPosition = DataFile.ReadEndiannessSingle();
                        break;
                    case "GRID":
                        GraphModel.ShowGridLines = DataFile.ReadBoolean();  // major grid lines on/off
                        GraphModel.GridLinesColor = DataFile.ReadColor();   // grid line color
                        // Two bytes are skipped to keep the reader aligned with the rest of the
                        // chunk.
                        DataFile.ReadBytes(2);                               // DEPRECATED: Minor lines on/off, minor gridline color
                        break;
                    case "*LGN":
                        GraphModel.ShowLegend = DataFile.ReadBoolean();
                        break;
                    case "RANG":
                        {
                            // The x range goes to both the plot specs and the graph axis, while
                            // the y range goes only to the graph.
                            ps.XMin = GraphModel.XAxisFormat.Min = DataFile.ReadEndiannessSingle();
                            ps.XMax = GraphModel.XAxisFormat.Max = DataFile.ReadEndiannessSingle();
                            GraphModel.YAxisFormat.Min = DataFile.ReadEndiannessSingle();
                            GraphModel.YAxisFormat.Max = DataFile.ReadEndiannessSingle();
                            break;
                        }
                    case "XLIM":
                        {
                            ps.XMinLimit = DataFile.ReadEndiannessSingle();
                            ps.XMaxLimit = DataFile.ReadEndiannessSingle();
                            break;
                        }
                    case "FWHM":
                        // The width is only stored here because the axis type it is expressed in
                        // may arrive in a later chunk.
                        peakWidth = DataFile.ReadEndiannessSingle();
                        break;
                    case "MONO":
                        ps.Monochromatic = DataFile.ReadBoolean();
                        break;
                    case "RAD?":
                        radiationType = (CDLegacyRadiationType)DataFile.ReadEndiannessUInt16();
                        break;
                    case "WAVL":
                        {
                            DataFile.ReadBytes(2);          // skip the index kAlpha1 
                            ps.Lambda = DataFile.ReadEndiannessSingle();
                            // Four bytes between the two wavelengths are skipped.
                            DataFile.ReadBytes(4);
                            ps.Lambda2 = DataFile.ReadEndiannessSingle();
                            // The stored ratio is the reciprocal of the file value; for example,
                            // 2.0 becomes 0.5. A stored zero gives positive infinity, because this
                            // is floating-point division.
                            ps.LambdaRatio = 1.0 / DataFile.ReadEndiannessSingle();
                            break;
                        }
                    case "tEDS":
                        ps.ThetaEDX = DataFile.ReadEndiannessSingle();
                        break;
                    case "tTOF":
                        ps.ThetaTOF = DataFile.ReadEndiannessSingle();
                        break;
                    case "dTOF":
                        ps.DistanceTOF = DataFile.ReadEndiannessSingle();
                        break;
                    case "PETA":
                        ps.Eta = DataFile.ReadEndiannessSingle();
                        break;
                    case "dMin":
                        ps.DMin = DataFile.ReadEndiannessSingle();
                        break;
                    // mixture options
                    case "XmPS":
                        {
                            // Same field layout as a pattern "Styl" chunk. The values are only
                            // kept here and applied when the mixture series are built.
                            this.crystalMixColor = DataFile.ReadColor();
                            this.crystalMixPlotStyle = DataFile.ReadEndiannessUInt16();
                            this.crystalMixLineStyle = DataFile.ReadEndiannessUInt16();
                            this.crystalMixLineWidth = DataFile.ReadEndiannessSingle();
                            this.crystalMixMarkerSize = DataFile.ReadEndiannessSingle();
                            break;
                        }
                    case "DmPS":
                        {
                            this.datasetMixColor = DataFile.ReadColor();
                            this.datasetMixPlotStyle = DataFile.ReadEndiannessUInt16();
                            this.datasetMixLineStyle = DataFile.ReadEndiannessUInt16();
                            this.datasetMixLineWidth = DataFile.ReadEndiannessSingle();
                            this.datasetMixMarkerSize = DataFile.ReadEndiannessSingle();
                            break;
                        }
                    default:
                        DataFile.ReadBytes(sectionLen);
                        break;
                }
            }

            // now set up the CDPlotSpecs
            if (radiationType == CDLegacyRadiationType.kLegacyRadiationTypeXRays)
            {
                switch (axisType)
                {
                    case CDLegacyAxisType.kLegacyAxisTypeTwoTheta:
                    case CDLegacyAxisType.kLegacyAxisTypeDSpacing:
                    case CDLegacyAxisType.kLegacyAxisTypeReciprocalD:
                        ps.SimulationType = SimulationType.XRD;
                        break;
                    case CDLegacyAxisType.kLegacyAxisTypeTOF:
                        ps.SimulationType = SimulationType.Neutrons;  // assume tof axis with x-rays is CW neutrons...
                        break;
                    case CDLegacyAxisType.kLegacyAxisTypeEnergy:
                        ps.SimulationType = SimulationType.EDX;
                        break;
                }
            }
            else if (radiationType == CDLegacyRadiationType.kLegacyRadiationTypeNeutrons)
            {
                switch (axisType)
                {
                    case CDLegacyAxisType.kLegacyAxisTypeTwoTheta:
                    case CDLegacyAxisType.kLegacyAxisTypeDSpacing:
                    case CDLegacyAxisType.kLegacyAxisTypeReciprocalD:
                        ps.SimulationType = SimulationType.Neutrons;
                        break;
                    case CDLegacyAxisType.kLegacyAxisTypeTOF:
                        ps.SimulationType = SimulationType.TOF;
                        break;
                    case CDLegacyAxisType.kLegacyAxisTypeEnergy:
                        ps.SimulationType = SimulationType.EDX;
                        break;
                }
            }

            // The width is taken to be in the units of ps.AxisType and converted into the three
            // stored widths. For example, a width given on a two-theta axis is copied to
            // PeakWidthTTH unchanged apart from the conversion call.
            if (peakWidth > 0)
            {
                ps.PeakWidthTTH = ps.ConvertPeakWidth(peakWidth, ps.AxisType, AxisType.TTH);
                ps.PeakWidthEDX = ps.ConvertPeakWidth(peakWidth, ps.AxisType, AxisType.EDX);
                ps.PeakWidthTEM = ps.ConvertPeakWidth(peakWidth, ps.AxisType, AxisType.DStar);
            }

            // Tools that the session does not describe are switched off.
            GraphModel.ShowRuler = false;
            GraphModel.ShowLoupe = false;
            GraphModel.UseLogScale = false;

            GraphModel.FilmType = CMGraphView.FilmType.Debye;   // default is debye!

            // Runs after the loop so that CursorPosition and the axis settings from this block are
            // both in place.
            GraphModel.CursorAxisValue = ps.DSpacingForX(GraphModel.CursorPosition);
            
            // reset the axis format to the new window's specs
            ps.ResetAxisLabels();
        }

        /// <summary>
        /// Reads an observed pattern's chunks up to "_PAT". The series is registered on the graph
        /// first with an empty list and then given the points when "Data" arrives. Without a "Data"
        /// chunk, the series stays empty.
        /// </summary>
        private CDPattern GetObservedPattern()
        {
            CDObservedPattern pattern = new CDObservedPattern();
            uint points = 0;
            List<DataPoint> parsed_data = new List<DataPoint>();
            pattern.InternalSerie = GraphModel.AddObservedSerie(String.Empty, parsed_data);

            while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
            {
                String sectionName = new string(DataFile.ReadChars(4));
                if (sectionName == "_PAT")
                    break;

                int sectionLen = DataFile.ReadEndiannessInt32();

                switch (sectionName)
                {
                    case "Titl":
                        {
                            // The title is read as sectionLen characters through the reader's
                            // decoding.
                            pattern.InternalSerie.Name = new String(DataFile.ReadChars(sectionLen));
                            break;
                        }
                    case "Slct":
                        pattern.Selected = DataFile.ReadBoolean();
                        break;
                    case "Styl":
                        GetPlotStyleForPattern(pattern);
                        break;
                    case "dXdY":
                        pattern.InternalSerie.XOffset = DataFile.ReadEndiannessSingle();
                        // The stored vertical offset is scaled by 1000; for example, 0.25 becomes
                        // 250. The relative scale uses the same factor.
                        pattern.InternalSerie.YOffset = 1000 * DataFile.ReadEndiannessSingle();
                        break;
                    case "RelS":
                        pattern.InternalSerie.RelativeScale = 1000 * DataFile.ReadEndiannessSingle();
                        // Automatic y scaling is turned off so that the stored scale is kept as
                        // imported.
                        pattern.InternalSerie.AutoSetYScale = false;
                        break;
                    case "Data":
                        {
                            // A point count followed by x,y float pairs. For example, 3 points
                            // take 24 bytes after the count.
                            points = DataFile.ReadEndiannessUInt32();
                            parsed_data = new List<DataPoint>((int)points);

                            for (int i = 0; i < points; i++)
                            {
                                DataPoint pt = new DataPoint();
                                pt.X = DataFile.ReadEndiannessSingle();
                                pt.Y = DataFile.ReadEndiannessSingle();

                                parsed_data.Add(pt);
                            }

                            // phew, we can actually set this thing up now!
                            pattern.InternalSerie.DataPoints = parsed_data;
                            break;
                        }
                    default:
                        DataFile.ReadBytes(sectionLen);
                        break;
                }
            }

            return pattern;
        }


        /// <summary>
        /// The two flags record whether a space group symbol or a lattice type was read.
        /// ReconstructSpacegroupForCrystal uses them to decide which candidate groups to try.
        /// </summary>
        private CDPattern GetCrystalPattern()
        {
            bool useCrystalSymbol = false;
            bool useCrystalLatticeType = false;
            CMCrystal xtal = new CMCrystal();
            CDCrystalPattern pattern = new CDCrystalPattern(xtal);
            // The series is registered with a profile computed from the still-empty crystal and
            // the current plot specs. The crystal is then filled in place as chunks are read.
            pattern.InternalSerie = GraphModel.AddSimulatedSerie(String.Empty, pattern.CalculateProfile(CDPlotSpecs.Instance, false));

            // A fresh list for this crystal. "Atom" relies on "AUni" having filled it earlier
            // within the same pattern.
            numAtomsPerSite = new List<int>();

            // parse remaining data from file..
            while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
            {
                String sectionName = new String(DataFile.ReadChars(4));
                if (sectionName == "_PAT")
                    break;

                int sectionLen = DataFile.ReadEndiannessInt32();

                switch (sectionName)
                {
                    case "Titl":
                        {
                            pattern.InternalSerie.Name = new String(DataFile.ReadChars(sectionLen));
                            break;
                        }
                    case "Slct":
                        pattern.Selected = DataFile.ReadBoolean();
                        break;
                    case "Styl":
                        GetPlotStyleForPattern(pattern);
                        break;
                    case "dXdY":
                        pattern.InternalSerie.XOffset = DataFile.ReadEndiannessSingle();
                        pattern.InternalSerie.YOffset = 1000 * DataFile.ReadEndiannessSingle();
                        break;
                    case "VolF":
                        // The fraction this pattern contributes when it is combined into a
                        // mixture.
                        pattern.InternalSerie.MixtureFraction = DataFile.ReadEndiannessSingle();
                        break;
                    case "Labl":
                        {
                            pattern.ShowLabels = DataFile.ReadBoolean();
                            // The threshold is stored in hundredths; for example, 25 becomes 0.25.
                            pattern.LabelThreshold = 0.01 * DataFile.ReadEndiannessUInt16();
                            // A count of one-character label codes follows. Unrecognised codes are
                            // read and ignored, so the loop still stays aligned.
                            byte numLabelItems = DataFile.ReadByte();

                            for (int i = 0; i < numLabelItems; i++)
                            {
                                char type = DataFile.ReadChar();
                                switch (type)
                                {
                                    case 'H': pattern.LabelHKL = true; break;
                                    case 'D': pattern.LabelDSpacing = true; break;
                                    case 'X': pattern.LabelTwoTheta = true; break;
                                    case 'P': pattern.LabelPhaseName = true; break;
                                }
                            }

                            break;
                        }
                    case "Size":
                        xtal.ParticleSize = DataFile.ReadEndiannessSingle();
                        break;
                    case "Strn":
                        xtal.Strain = DataFile.ReadEndiannessSingle();
                        break;
                    case "Cell":
                        xtal.A = DataFile.ReadEndiannessSingle();
                        xtal.B = DataFile.ReadEndiannessSingle();
                        xtal.C = DataFile.ReadEndiannessSingle();
                        xtal.Alpha = DataFile.ReadEndiannessSingle();
                        xtal.Beta = DataFile.ReadEndiannessSingle();
                        xtal.Gamma = DataFile.ReadEndiannessSingle();
                        break;
                    case "RCEL":
                        xtal.AStar = DataFile.ReadEndiannessSingle();
                        xtal.BStar = DataFile.ReadEndiannessSingle();
                        xtal.CStar = DataFile.ReadEndiannessSingle();
                        xtal.AlphaStar = DataFile.ReadEndiannessSingle();
                        xtal.BetaStar = DataFile.ReadEndiannessSingle();
                        xtal.GammaStar = DataFile.ReadEndiannessSingle();
                        break;
                    case "DVOL":
                        xtal.Volume = DataFile.ReadEndiannessSingle();
                        break;
                    case "RMTR":
                        {
                            // Nine floats in row-major order.
                            for (int i = 0; i < 3; i++)
                                for (int j = 0; j < 3; j++)
                                    xtal.ReciprocalMetricTensor[i, j] = DataFile.ReadEndiannessSingle();
                            break;
                        }
                    case "Spgr":
                        {
                            // Note:  This relies on FreeTextField always null terminating its data even when it isn't super duper pedantic...
                            if (sectionLen > 0)
                            {
                                // A length of 1 holds only the terminator, which is consumed
                                // without setting a symbol. For example, a length of 7 reads 6
                                // characters and then the terminating byte.
                                if (sectionLen > 1)
                                {
                                    xtal.SpaceGroupSymbol = new String(DataFile.ReadChars(sectionLen - 1));
                                    useCrystalSymbol = true;
                                }

                                DataFile.ReadByte();
                            }
                            break;
                        }
                    case "Ltc?":
                        // One character, used when no symbol is present, to narrow the space group
                        // search to groups whose short symbol starts with it.
                        xtal.LatticeType = DataFile.ReadChar();
                        useCrystalLatticeType = true;
                        break;
                    case "AUni":
                        {
                            // Also fills numAtomsPerSite, which "Atom" needs. "AUEL" and "Atom"
                            // both index these sites, so "AUni" must precede them.
                            xtal.SetSites(GetAsymmetricUnit());
                            break;
                        }
                    case "AUEL":
                        {
                            // Cell-based conversions inside use AStar, BStar and CStar, so they
                            // only use real values if "RCEL" came earlier.
                            GetThermalEllipsoidsForCrystal(xtal);
                            break;
                        }
                    case "Atom":
                        {
                            GetAtomsForCrystal(xtal);
                            break;
                        }
                    case "IMAX":
                        // Exactly four bytes are discarded, whatever the chunk length says.
                        DataFile.ReadBytes(4);      // ignore max intensity
                        break;
                    default:
                        DataFile.ReadBytes(sectionLen);
                        break;
                }
            }

            // Runs once all chunks are read, because it needs the sites, their atoms and the saved
            // symbol or lattice type.
            ReconstructSpacegroupForCrystal(xtal, useCrystalSymbol, useCrystalLatticeType);

            return pattern;
        }

        /// <summary>
        /// Reads one displacement record per site. The stored count must equal the number of sites
        /// already loaded, otherwise it throws and the import fails.
        /// </summary>
        private void GetThermalEllipsoidsForCrystal(CMCrystal xp)
        {
            var sites = xp.Sites;
            bool hadInvalidTensor = false;
            if (sites == null)
                throw new Exception("Error retrieving crystal sites for ellipsoid creation");

            // read in the number of sites
            uint nSites = DataFile.ReadEndiannessUInt32();
            if (nSites != sites.Count)
            {
                throw new Exception("Number of saved temperature factors does not match number of sites!");
            }

            for (int i = 0; i < nSites; i++)
            {
                var site = sites[i];
                CDThermalEllipsoid ellipsoid = null;
                float u_iso;
                CMMatrix tensor = new CMMatrix();

                // Every record holds a type and an isotropic value. Tensor components follow only
                // for the two anisotropic types.
                CDLegacyADPType type = (CDLegacyADPType)DataFile.ReadEndiannessUInt16();     // type is one of kLegacyADPTypeNone, kLegacyADPTypeUiso, kLegacyADPTypeBeta_ij, kLegacyADPTypeUij
                u_iso = DataFile.ReadEndiannessSingle();       // is always set to Beta_ij/3.0 equiv, even for temp_factor

                // The six components arrive in the order 11, 22, 33, 23, 13, 12, and each
                // off-diagonal value is mirrored.
                if (type == CDLegacyADPType.kLegacyADPTypeBeta_ij || type == CDLegacyADPType.kLegacyADPTypeUij)
                {
                    // if we have a betaij / uij record, the tensor is symmetric so only six floats are stored
                    tensor.Matrix[0, 0] = DataFile.ReadEndiannessSingle();
                    tensor.Matrix[1, 1] = DataFile.ReadEndiannessSingle();
                    tensor.Matrix[2, 2] = DataFile.ReadEndiannessSingle();
                    tensor.Matrix[1, 2] = tensor.Matrix[2, 1] = DataFile.ReadEndiannessSingle();
                    tensor.Matrix[0, 2] = tensor.Matrix[2, 0] = DataFile.ReadEndiannessSingle();
                    tensor.Matrix[0, 1] = tensor.Matrix[1, 0] = DataFile.ReadEndiannessSingle();
                    // An invalid tensor demotes the record to no ellipsoid, so the site keeps its
                    // existing one. The user is alerted once after the loop.
                    if (!CDAnisotropicThermalEllipsoid.IsTensorValid(tensor))
                    {
                        // within a version, invalid tensors were saved (i.e. non-positive-definite)
                        hadInvalidTensor = true;
                        type = CDLegacyADPType.kLegacyADPTypeNone;
                    }
                }

                // Uiso builds from u_iso, and Beta_ij builds from the tensor directly. Uij is
                // converted using the reciprocal cell lengths. A None record reads its fields but
                // changes nothing.
                switch (type)
                {
                    case CDLegacyADPType.kLegacyADPTypeUiso:
                        ellipsoid = CDThermalEllipsoid.CreateUIso(u_iso);
                        break;
                    case CDLegacyADPType.kLegacyADPTypeBeta_ij:
                        ellipsoid = CDAnisotropicThermalEllipsoid.Create(tensor);
                        break;
                    case CDLegacyADPType.kLegacyADPTypeUij:
                        // in ZalsaTor this type is obselete and simply converted to a beta_ij on import
                        ellipsoid = CDAnisotropicThermalEllipsoid.Create(tensor, xp.AStar, xp.BStar, xp.CStar);
                        break;
                    case CDLegacyADPType.kLegacyADPTypeNone:
                        break;
                }

                if (ellipsoid != null)
                    site.ThermalEllipsoid = ellipsoid;
            }

            // One alert covers every site that had an invalid tensor.
            if (hadInvalidTensor)
                DisplayMessage.ShowAlert("Error in atomic displacement parameters!", "This structure has been saved with one or more invalid atomic displacement parameters. These data have been discarded for the relevant sites. Please edit this structure in ZalsaTor to review the problem.");
        }

        /// <summary>
        /// Assigns atom positions site by site, taking the count for each site from
        /// numAtomsPerSite. Each atom is three floats. A total that differs from the stored count
        /// only logs a warning.
        /// </summary>
        private void GetAtomsForCrystal(CMCrystal xp)
        {
            var sites = xp.Sites;
            int nSites = xp.Sites.Count;
            uint totalAtoms = DataFile.ReadEndiannessUInt32();
            uint loaded = 0;

            for (int i = 0; i < nSites; i++)
            {
                CDSite site = sites[i];
                int nAtoms = this.numAtomsPerSite[i];
                List<CDAtom> atoms = new List<CDAtom>(nAtoms);

                for (int j = 0; j < nAtoms; j++)
                {
                    float x = DataFile.ReadEndiannessSingle();
                    float y = DataFile.ReadEndiannessSingle();
                    float z = DataFile.ReadEndiannessSingle();
                    CDAtom atom = new CDAtom(x, y, z);
                    atoms.Add(atom);
                    loaded++;
                }

                site.Atoms = atoms;
            }

            if (loaded != totalAtoms)
                Logger.Instance.Warn("Number of saved atoms does not match number recorded");
        }

        /// <summary>
        /// Groups the visible patterns by kind and builds at most two mixture series, one for
        /// crystals and one for datasets. For example, with crystals A and B visible, C hidden and
        /// dataset D visible, the result is [Simulated Mixture(A,B), Observed Mixture(D), C].
        /// </summary>
        private List<CDPattern> MixtureWithPatterns(List<CDPattern> mPatterns)
        {
            // pull out the calculated and dataset patterns, giving precedence to the calculated patterns for mixing...
            List<CDPattern> patterns = new List<CDPattern>();
            List<CDPattern> observed = new List<CDPattern>();

            foreach (CDPattern p in mPatterns)
            {
                if (p.InternalSerie.Visible)
                {
                    if (p is CDCrystalPattern)
                        patterns.Add(p);
                    else if (p is CDObservedPattern)
                        observed.Add(p);
                }
            }

            List<CDPattern> result = new List<CDPattern>();

            if (patterns.Count > 0)
            {
                CDMixturePattern p = new CDMixturePattern(patterns);
                // The series starts empty. Its points are computed only after the colour, size and
                // style have been applied.
                p.InternalSerie = GraphModel.AddMixtureSerie(String.Empty, new List<DataPoint>());
                p.InternalSerie.Name = "Simulated Mixture";
                p.InternalSerie.Visible = true;
                p.InternalSerie.Color = this.crystalMixColor;
                p.InternalSerie.LineWidth = this.crystalMixLineWidth;
                p.InternalSerie.MarkerSize = this.crystalMixMarkerSize;
                // Uses the styles read from "XmPS", or default values if that chunk was absent.
                ConvertLegacyPlotStyle((CDLegacyPlotStyle)this.crystalMixPlotStyle, (CDLegacyLineStyle)this.crystalMixLineStyle, p);
                p.InternalSerie.DataPoints = p.CalculateProfile(CDPlotSpecs.Instance);
                result.Add(p);
            }
            if (observed.Count > 0)
            {
                CDMixturePattern p = new CDMixturePattern(observed);
                p.InternalSerie = GraphModel.AddMixtureSerie(String.Empty, new List<DataPoint>());
                p.InternalSerie.Name = "Observed Mixture";
                p.InternalSerie.Visible = true;
                p.InternalSerie.Color = this.datasetMixColor;
                p.InternalSerie.LineWidth = this.datasetMixLineWidth;
                p.InternalSerie.MarkerSize = this.datasetMixMarkerSize;
                ConvertLegacyPlotStyle((CDLegacyPlotStyle)this.datasetMixPlotStyle, (CDLegacyLineStyle)this.datasetMixLineStyle, p);
                p.InternalSerie.DataPoints = p.CalculateProfile(CDPlotSpecs.Instance);
                result.Add(p);
            }

            // Patterns already folded into a mixture are hidden and dropped from the result.
            // Hidden patterns are kept in their original order.
            foreach (CDPattern p in mPatterns)
            {
                if (!p.InternalSerie.Visible)
                {
                    result.Add(p);
                }
                else
                {
                    p.InternalSerie.Visible = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Searches the CDSpaceGroups table in order on a clone of the crystal. For each candidate
        /// it generates a unit cell and compares atom counts, then positions with a tolerance of
        /// 0.0001. The first match sets the symbol and origin choice; with no match, the symmetry
        /// is discarded.
        /// </summary>
        private void ReconstructSpacegroupForCrystal(CMCrystal crystal, bool useSpacegroup, bool useLatticeType)
        {
            CMCrystal xpTemp = (CMCrystal)crystal.Clone();

            int i = 0, j = 0;
            int numSites = crystal.Sites.Count;
            bool haveMatch = false;


            // loop through each spacegroup, looking for a match.
            for (i = -1; CDSpaceGroups.Spacegroups[(i = i + 1)].num <= 230;)
            {
                xpTemp.SpaceGroupSymbol = new String(CDSpaceGroups.Spacegroups[i].shortIntl);
                xpTemp.OriginChoice = CDSpaceGroups.Spacegroups[i].originChoice;

                // only look at those spacegroups that match up with either the saved spacegroup or, failing that, the lattice type
                if (useSpacegroup)
                {
                    if (!xpTemp.SpaceGroupSymbol.Equals(crystal.SpaceGroupSymbol))
                        continue;
                }
                else if (useLatticeType && (CDSpaceGroups.Spacegroups[i].shortIntl.Length < 1 || (CDSpaceGroups.Spacegroups[i].shortIntl[0] != crystal.LatticeType)))
                    continue;

                // get the unit cell
                xpTemp.GenerateUnitCell();

                bool thisIsTheOne = true;

                // loop through each site to check the atom types match up
                for (j = 0; j < numSites; j++)
                {
                    CDSite paramSite = crystal.Sites[j];
                    int count1 = xpTemp.Sites[j].Atoms.Count;
                    int count2 = paramSite.Atoms.Count;

                    // this spacegroup won't hack it
                    if (count1 != count2)
                    {
                        thisIsTheOne = false;
                        break;
                    }
                }

                // if atoms match up, check to see if they're in the same place, to some degree of precision
                if (thisIsTheOne)
                {
                    // Every generated atom must have some saved atom within tolerance. Together
                    // with the equal counts, this is taken as the sites agreeing.
                    for (j = 0; j < numSites; j++)
                    {
                        CDSite paramSite = crystal.Sites[j];
                        foreach (CDAtom atom in xpTemp.Sites[j].Atoms)
                        {
                            bool have = false;
                            CMVector vec = new CMVector(atom.X, atom.Y, atom.Z);
                            foreach (CDAtom atom2 in paramSite.Atoms)
                            {
                                if (CMVectorMath.AreWithinTolerance(new CMVector(atom2.X, atom2.Y, atom2.Z), vec, 0.0001f))
                                {
                                    have = true;
                                    break;
                                }
                            }

                            if (!have)       // there was a wise-guy out there that didn't match...
                            {
                                thisIsTheOne = false;
                                break;
                            }
                        }
                    }
                }

                // success!  this must be the spacegroup...
                if (thisIsTheOne)
                {
                    haveMatch = true;

                    crystal.SpaceGroupSymbol = xpTemp.SpaceGroupSymbol;
                    crystal.OriginChoice = xpTemp.OriginChoice;
                    break;
                }
            }

            // An unmatched crystal is logged and loses its symmetry instead of failing the import.
            if (!haveMatch)
            {
                Logger.Instance.Error("CrystalDiffract File Importer Error: Failed to match spacegroup symmetry for legacy session file");
                crystal.DiscardSymmetry();
            }
        }

        /// <summary>
        /// Reads a "Styl" record: colour, plot style, line style, line width and marker size. This
        /// is the same layout the mixture chunks use.
        /// </summary>
        private void GetPlotStyleForPattern(CDPattern pattern)
        {
            pattern.InternalSerie.Color = DataFile.ReadColor();
            CDLegacyPlotStyle plotStyle = (CDLegacyPlotStyle)DataFile.ReadEndiannessUInt16();
            CDLegacyLineStyle lineStyle = (CDLegacyLineStyle)DataFile.ReadEndiannessUInt16();
            pattern.InternalSerie.LineWidth = DataFile.ReadEndiannessSingle();
            pattern.InternalSerie.MarkerSize = DataFile.ReadEndiannessSingle();

            ConvertLegacyPlotStyle(plotStyle, lineStyle, pattern);
        }

        /// <summary>
        /// Splits one legacy plot style into a line style, a marker style and a fill flag.
        /// kLegacyPlotStyleLinesAndSquares is not in the first switch, so it keeps the series'
        /// current line style.
        /// </summary>
        private void ConvertLegacyPlotStyle(CDLegacyPlotStyle plotStyle, CDLegacyLineStyle lineStyle, CDPattern pattern)
        {
            // split off the style and the fill options, and set the lineStyle..
            switch (plotStyle)
            {
                case CDLegacyPlotStyle.kLegacyPlotStyleNone:
                case CDLegacyPlotStyle.kLegacyPlotStyleCrosses:
                case CDLegacyPlotStyle.kLegacyPlotStyleDots:
                case CDLegacyPlotStyle.kLegacyPlotStyleSquares:
                case CDLegacyPlotStyle.kLegacyPlotStyleFilled:
                case CDLegacyPlotStyle.kLegacyPlotStyleTranslucent:
                    pattern.InternalSerie.LineStyle = LineStyle.None; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleLines:
                case CDLegacyPlotStyle.kLegacyPlotStyleLinesAndCrosses:
                case CDLegacyPlotStyle.kLegacyPlotStyleLinesAndDots:
                    // Only the three line-drawing styles consult the legacy line style, and any
                    // value other than dashed draws solid.
                    if (lineStyle == CDLegacyLineStyle.kLegacyLineStyleDashed)
                        pattern.InternalSerie.LineStyle = LineStyle.Dashed;
                    else
                        pattern.InternalSerie.LineStyle = LineStyle.Solid;
                    break;
            }

            // now the marker style
            pattern.InternalSerie.SolidFill = false;
            switch (plotStyle)
            {
                case CDLegacyPlotStyle.kLegacyPlotStyleNone:
                case CDLegacyPlotStyle.kLegacyPlotStyleLines:
                case CDLegacyPlotStyle.kLegacyPlotStyleFilled:
                case CDLegacyPlotStyle.kLegacyPlotStyleTranslucent:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.None; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleCrosses:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.Cross; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleDots:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.Circle; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleSquares:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.Square; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleLinesAndCrosses:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.Cross; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleLinesAndDots:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.Circle; break;
                case CDLegacyPlotStyle.kLegacyPlotStyleLinesAndSquares:
                    pattern.InternalSerie.MarkerStyle = MarkerStyle.Square; break;
            }

            // handle the fill option
            if (plotStyle == CDLegacyPlotStyle.kLegacyPlotStyleFilled)
            {
                // Filled keeps the colour unchanged, while translucent also halves the alpha.
                pattern.InternalSerie.SolidFill = true;
            }
            else if (plotStyle == CDLegacyPlotStyle.kLegacyPlotStyleTranslucent)
            {
                pattern.InternalSerie.SolidFill = true;
                var col = pattern.InternalSerie.Color;
                // The alpha becomes 0.5 in scRGB while the colour channels are kept; for example,
                // opaque red becomes half-transparent red.
                pattern.InternalSerie.Color = System.Windows.Media.Color.FromScRgb(0.5f, col.ScR, col.ScG, col.ScB);
            }
        }

        /// <summary>
        /// Reads the site list and records each site's atom count in numAtomsPerSite. A count of
        /// zero returns null without touching that list.
        /// </summary>
        private List<CDSite> GetAsymmetricUnit()
        {
            uint nSites = DataFile.ReadEndiannessUInt32();
            if (nSites == 0)
                return null;

            List<CDSite> sites = new List<CDSite>((int)nSites);
            for (int k = 0; k < nSites; k++)
            {
                String symbol = String.Empty;
                float occ, y, z;

                // Each site starts with its occupants: a 16-bit packed element symbol and a float
                // occupancy for each.
                ushort nOcc = DataFile.ReadEndiannessUInt16();
                List<CDSiteOccupant> occupants = new List<CDSiteOccupant>(nOcc);
                for (int j = 0; j < nOcc; j++)
                {
                    ushort shortElem = DataFile.ReadEndiannessUInt16();
                    occ = DataFile.ReadEndiannessSingle();
                    // The high byte is the first letter; for example, 0x4665 gives "Fe". A second
                    // character that is a space or NUL is dropped, so 0x4320 gives "C".
                    String elem = new String(new Char[] { HiByte(shortElem), LoByte(shortElem) });

                    if (elem[1] == ' ' || elem[1] == 0)
                        elem = elem.Substring(0, 1);

                    CDSiteOccupant occupant = new CDSiteOccupant(elem, occ);
                    occupants.Add(occupant);
                }

                // read the site symbol
                byte siteSymbolLen = DataFile.ReadByte();
                if (siteSymbolLen > 0)
                {
                    symbol = new String(DataFile.ReadChars(siteSymbolLen - 1));
                    DataFile.ReadByte();
                }

                // read the float location info
                float x = DataFile.ReadEndiannessSingle();
                y = DataFile.ReadEndiannessSingle();
                z = DataFile.ReadEndiannessSingle();

                // Two 32-bit values are skipped to reach the atom count.
                DataFile.ReadEndiannessInt32();
                DataFile.ReadEndiannessInt32();
                // Not stored on the site itself. GetAtomsForCrystal reads it back by site index to
                // know how many positions to read.
                int numAtoms = DataFile.ReadEndiannessInt32();

                bool include = DataFile.ReadBoolean();

                CDSite site = new CDSite(x, y, z, symbol, occupants);
                site.Include = include;
                sites.Add(site);

                // store the number of atoms on this site, needed later to read the atom data correctly
                this.numAtomsPerSite.Add(numAtoms);
            }

            return sites;
        }

        char LoByte(ushort value)
        {
            // Keeps the low 8 bits, giving a character code from 0 to 255.
            return (char)(value & 0xFF);
        }


        char HiByte(ushort value)
        {
            // Shifts out the low byte, giving the first character of a packed element symbol.
            return (char)(value >> 8);
        }

        #endregion


        #endregion
    }
    
}
