/*
 * Restores a saved session from a binary stream of tagged records. Each record is a four-character
 * tag, a 32-bit length and that many bytes, and reading stops at a STOP tag or at the end of the
 * stream. The top-level records are collected first, then applied in a fixed order: the version
 * check, the window layout, the plot and crystal settings on the graph model and the plot-specs
 * singleton, and finally the pattern list. Pattern records are split into one tag dictionary per
 * pattern and sent by their TYPE string to the observed, crystal or mixture loader, and mixtures
 * recurse into their child patterns. Nested blobs for cells, symmetry operators, sites,
 * reflexions, background nodes and points are decoded field by field in a fixed binary layout.
 */
using DordaLio.Model;
using DordaLio.Utils;
using CMGraphView;
using CMGraphView.Model;
using CymeTec;
using CymeTec.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;


namespace DordaLio.Files {
    /// <summary>
    /// Importer for session files (wsm).
    /// Note that all errors in reading and recreating the session are written to the log and ignored.
    /// </summary>
    public class SessionFileImporter : FileImporter {
        /// <summary>
        /// Graph model that receives the plot settings, and on which a serie is created for every
        /// pattern that is loaded.
        /// </summary>
        CMIGraphModel GraphModel;
        /// <summary>
        /// Reader over the session stream. It is only valid inside LoadSessionFile, whose using
        /// block disposes it.
        /// </summary>
        BinaryReader DataFile;
        /// <summary>
        /// Top-level records keyed by tag. The dictionary is filled but never cleared, so a second
        /// import on the same instance meets tags already present: Dictionary.Add throws and Import
        /// returns false. Use one importer per file. A tag repeated within one file fails the same
        /// way.
        /// </summary>
        Dictionary<string, byte[]> DataDictionary;


        /// <summary>
        /// The dictionary starts empty, and the pattern factory goes to the base importer.
        /// </summary>
        public SessionFileImporter (IPatternFactory patternFactory, CMIGraphModel graphModel) : base(patternFactory) {
            DataDictionary = new Dictionary<string, byte[]>();
            GraphModel = graphModel;
        }


        /// <summary>
        /// Returns true only when the version check passes and the window, plot and patterns all
        /// load. A newer format returns false with Error and ErrorDetail set. Any exception, such
        /// as a missing required tag or truncated data, is logged and also returns false. Settings
        /// applied before the failure stay applied.
        /// </summary>
        public override bool Import(Stream stream, string name, bool visible) {
            try {
                if (LoadSessionFile(stream)) {
                    return true;
                }
            } catch (Exception ex) {
                Logger.Instance.ErrorFormat("Error importing session file: {0}", ex.ToString());
            }
            return false;
        }


        #region Read Local Methods
        /// <summary>
        /// The outer using disposes the caller's stream, so the stream cannot be used after the
        /// import. This method returns false only when CheckVersion fails; other failures surface
        /// as exceptions for Import to catch.
        /// </summary>
        private bool LoadSessionFile (Stream stream) {
            using (stream) {
                // open session file
                using (DataFile = new BinaryReader(stream)) {

                    string xtag = "";

                    // read in session contents
                    while (DataFile.BaseStream.Position < DataFile.BaseStream.Length) {

                        // The four characters are decoded with the reader's default UTF-8
                        // encoding, so ASCII tags take exactly four bytes. If fewer remain, the
                        // tag comes out short and the following ReadInt32 throws at the end of the
                        // stream.
                        xtag = new string(DataFile.ReadChars(4));

                        // The length is read before the STOP check, so a STOP record also carries
                        // a length field, and anything after it is ignored.
                        int xlen = DataFile.ReadInt32();

                        if (xtag.Equals("STOP")) {
                            break;
                        }

                        // ReadBytes returns a shorter array instead of throwing when the stream
                        // ends early, so a truncated last record is stored short and may only fail
                        // later, when it is decoded.
                        byte[] xdata = DataFile.ReadBytes(xlen);

                        DataDictionary.Add(xtag, xdata);
                    }


                    // Nothing is applied until the whole stream has been read, and only for a
                    // supported version. FVER, WINS, PLOT and PATS must all be present, or the
                    // indexer throws KeyNotFoundException.
                    if (CheckVersion()) {

                        LoadWinState();

                        LoadPlot();

                        // Patterns join the inherited collection only after the whole list has
                        // loaded, so an exception in any pattern leaves the collection untouched.
                        foreach (var pattern in LoadPatterns(DataDictionary["PATS"])) {
                            Patterns.Add(pattern);
                        }
                        return true;
                    }
                }
            }
            return false;

        }


        private bool CheckVersion() {
            // The first four bytes of FVER are read as an Int32, and versions at or below the
            // current format version are accepted. For example, a stored 3 passes against format
            // version 3, while a stored 4 against 3 fails.
            if (BitConverter.ToInt32(DataDictionary["FVER"], 0) <= SessionFile.FileFormatVersion) {
                return true;
            } else {
                Error = "Error importing session file";
                ErrorDetail = "Sorry, this file was saved in a newer file format.";
                return false;
            }
        }


        /// <summary>
        /// Copies the WINS sub-dictionary into the window-state singleton: panel visibility,
        /// splitter sizes, the window rectangle, the inspector tab and the expanded inspector
        /// panels.
        /// </summary>
        private void LoadWinState () {
            var data = DataDictionary["WINS"];
            var dictionary = CMDataDictionary.FromData(data);

            // Main window
            CDWindowState.Instance.ShowPatterns = dictionary.ReadBoolean("*PAT");
            CDWindowState.Instance.ShowInspector = dictionary.ReadBoolean("*PRM");
            CDWindowState.Instance.ShowReflexions = dictionary.ReadBoolean("*REF");

            // The single-argument GridLength constructor makes an absolute pixel length, so the
            // stored floats restore fixed splitter sizes.
            CDWindowState.Instance.PatternsWidth = new GridLength(dictionary.ReadFloat("PATW"));
            CDWindowState.Instance.ReflexionsHeight = new GridLength(dictionary.ReadFloat("REFH"));

            // The rectangle's left, top, width and height become the window's position and size.
            var winRect = dictionary.ReadRect("RECT");
            CDWindowState.Instance.Left = winRect.Left;
            CDWindowState.Instance.Top = winRect.Top;
            CDWindowState.Instance.Width = winRect.Width;
            CDWindowState.Instance.Height = winRect.Height;

            // inspector panels
            CDWindowState.Instance.InspectorTabChoice = dictionary.ReadInt("ITab");

            // VPAN holds the titles of expanded panels. Each title is matched exactly against the
            // known inspector panels and unknown titles are ignored. Panels not listed are left as
            // they are rather than collapsed.
            var visiblePanels = dictionary.ReadStrings("VPAN");
            for (int i = 0; i < visiblePanels.Length; ++i) {
                var visiblePanel = visiblePanels[i];
                var panel = CDWindowState.InspectorPanels.FirstOrDefault(p => p.Title == visiblePanel);
                if (panel != null) {
                    panel.IsExpanded = true;
                }
            }
        }


        /// <summary>
        /// Applies the PLOT sub-dictionary to the graph model and the plot-specs singleton. Order
        /// matters here: AxisType is read before the FWHM conversion uses it, and the cursor axis
        /// value is computed last, after every spec value is set.
        /// </summary>
        private void LoadPlot () {
            var specs = CDPlotSpecs.Instance;

            // Scratch value reused for several optional readings. Each one is applied only when
            // positive, so a stored zero keeps the existing spec value.
            float fwhmn = 0f;

            // PLOT is required; when it is absent the import aborts, but the WINS settings have
            // already been applied.
            var data = DataDictionary["PLOT"];
            var dictionary = CMDataDictionary.FromData(data);

            //' Graph settings from CMGraphModel
            GraphModel.FontColor = dictionary.ReadColor("TXCL");
            GraphModel.FontFamily = dictionary.ReadString("TXNM");
            GraphModel.FontSize = dictionary.ReadFloat("TXSZ");
            GraphModel.XAxisFormat.Label = dictionary.ReadString("XLBL");
            GraphModel.XAxisFormat.Units = dictionary.ReadString("XUni");
            GraphModel.YAxisFormat.Label = dictionary.ReadString("YLBL");
            GraphModel.Title = dictionary.ReadString("TITL");
            GraphModel.GridLinesColor = dictionary.ReadColor("GRCL");
            GraphModel.RulerColor = dictionary.ReadColor("RUCL");
            GraphModel.SolidFillColor = dictionary.ReadColor("GBCL");
            GraphModel.ShowPeakTips = dictionary.ReadBoolean("*TIP");
            GraphModel.ShowCursor = dictionary.ReadBoolean("*CUR");
            GraphModel.ShowRuler = dictionary.ReadBoolean("*RUL");
            GraphModel.ShowLoupe = dictionary.ReadBoolean("*LOU");
            GraphModel.ShowGridLines = dictionary.ReadBoolean("*GRD");
            GraphModel.ShowLegend = dictionary.ReadBoolean("*LGD");
            GraphModel.ShowTitle = dictionary.ReadBoolean("*TIT");
            GraphModel.UseSolidFill = dictionary.ReadBoolean("*GBk");
            GraphModel.UseLogScale = dictionary.ReadBoolean("LOG?");
            GraphModel.FilmMode = dictionary.ReadBoolean("FLM?");
            // FLM# is stored as one character and mapped to the enum through EnumConverter rather
            // than a numeric cast.
            GraphModel.FilmType = EnumConverter<FilmType>.ToEnum((char)dictionary.ReadChar("FLM#"));
            GraphModel.FilmGamma = dictionary.ReadFloat("FLMG");

            // Crystal settings from CDPlotSpecs
            specs.SimulationType = (SimulationType)dictionary.ReadChar("SIM#");
            specs.ProfileType = (ProfileType)dictionary.ReadChar("PRO#");
            specs.AxisType = (AxisType)dictionary.ReadChar("AXS#");

            // Crosshair & ruler
            GraphModel.CursorPosition = dictionary.ReadFloat("XCUR");
            GraphModel.MinRulerPos = dictionary.ReadPoint("RMIN");
            GraphModel.MaxRulerPos = dictionary.ReadPoint("RMAX");

            // loupe
            GraphModel.LoupePosition = dictionary.ReadPoint("LUPt");
            GraphModel.LoupeMagnification = dictionary.ReadFloat("LUMg");
            
            // The chained assignment gives the specs and the graph's X axis the same range.
            specs.XMin = GraphModel.XAxisFormat.Min = dictionary.ReadFloat("XMIN");
            specs.XMax = GraphModel.XAxisFormat.Max = dictionary.ReadFloat("XMAX");
            GraphModel.YAxisFormat.Min = dictionary.ReadFloat("YMIN");
            GraphModel.YAxisFormat.Max = dictionary.ReadFloat("YMAX");
            specs.XMinLimit = dictionary.ReadFloat("LMIN");
            specs.XMaxLimit = dictionary.ReadFloat("LMAX");

            // A positive generic FWHM is converted from the axis type loaded above into all three
            // axis-specific peak widths. The dedicated FTTH, FTEM and FEDX values read below then
            // override their own width when positive. For example, FWHM 0.1 with FTTH 0.2 leaves
            // PeakWidthTTH at 0.2, while the EDX and TEM widths keep the converted values.
            fwhmn = dictionary.ReadFloat("FWHM");
            if (fwhmn > 0) {
                specs.PeakWidthTTH = specs.ConvertPeakWidth(fwhmn, specs.AxisType, AxisType.TTH);
                specs.PeakWidthEDX = specs.ConvertPeakWidth(fwhmn, specs.AxisType, AxisType.EDX);
                specs.PeakWidthTEM = specs.ConvertPeakWidth(fwhmn, specs.AxisType, AxisType.DStar);
            }


            fwhmn = dictionary.ReadFloat("FTTH");

            if (fwhmn > 0) {
                specs.PeakWidthTTH = fwhmn;
            }
            specs.Monochromatic = dictionary.ReadBoolean("MON?");
            specs.Lambda = dictionary.ReadFloat("LAM1");
            specs.Lambda2 = dictionary.ReadFloat("LAM2");
            specs.LambdaRatio = dictionary.ReadFloat("LAMR");

            fwhmn = dictionary.ReadFloat("FTEM");
            if (fwhmn > 0) {
                specs.PeakWidthTEM = fwhmn;
            }
            specs.LambdaTEM = dictionary.ReadFloat("eLAM");
            specs.DMin = dictionary.ReadFloat("DMIN");
            specs.RestrictNumReflexions = dictionary.ReadBoolean("MAX?");
            specs.MaxNumReflexions = dictionary.ReadUInt("MAXR");
            specs.NumProfilePoints = dictionary.ReadUInt("NPTS");

            // The same positive-only rule covers the EDX angle and the time-of-flight resolution.
            fwhmn = dictionary.ReadFloat("TEDX");
            if (fwhmn > 0) {
                specs.ThetaEDX = fwhmn;
            }
            fwhmn = dictionary.ReadFloat("FEDX");
            if (fwhmn > 0) {
                specs.PeakWidthEDX = fwhmn;
            }
            specs.ThetaTOF = dictionary.ReadFloat("TTOF");
            specs.DistanceTOF = dictionary.ReadFloat("DTOF");
            fwhmn = dictionary.ReadFloat("RTOF");
            if (fwhmn > 0) {
                specs.ResolutionTOF = fwhmn;
            }
            specs.Eta = dictionary.ReadFloat("PETA");

            GraphModel.HideOverlappingLabels = dictionary.ReadBoolean("!OVL");

            // Some font families may not be available on some computers. Just replace with the default.
            if (!FontFamily.Families.Any(f => f.Name == GraphModel.FontFamily)) {
                // Names are compared exactly against System.Drawing's installed font families, so
                // any spelling or case difference also falls back to this default.
                GraphModel.FontFamily = "Arial";
            }

            // Converts the restored cursor X position through the specs, so it has to come after
            // every spec value above is loaded.
            GraphModel.CursorAxisValue = specs.DSpacingForX(GraphModel.CursorPosition); // This is to set the graph's CursorYValue

        }


        /// <summary>
        /// Splits the data into one tag dictionary per pattern and loads each by its TYPE. Observed
        /// and mixture patterns are always added, crystal patterns only when their crystal loads,
        /// and missing or unknown types are logged and skipped. Mixtures call back into this method
        /// for their children, so the nesting depth follows the file.
        /// </summary>
        private List<CDPattern> LoadPatterns(byte[] data) {
            List<CDPattern> patterns = new List<CDPattern>();

            foreach (var dictionary in CMDataDictionary.SplitData(data)) { 

                string xtype = dictionary.ReadString("TYPE");

                if (!String.IsNullOrEmpty(xtype) ) {

                    if (xtype == "Obs" ) { //Observed, load the pattern's unique data.
                        patterns.Add(LoadObservedPattern(dictionary));


                    } else if (xtype == "Sim" ) { // simulated, parse single crystal
                        var pattern = LoadCrystalPattern(dictionary);
                        if (pattern != null) {
                            patterns.Add(pattern);
                        }

                    } else if (xtype == "Mix" ) { // mixture, parse data including number of pattern data to follow

                        patterns.Add(LoadMixturePattern(dictionary));
                    } else { //Skip
                        Logger.Instance.Warn($"Unkown pattern type {xtype} detected");
                    }
                } else { // skip this pattern
                    Logger.Instance.Warn("No pattern type detected when reading pattern data");
                }
            }


            return patterns;
        }


        /// <summary>
        /// Reads the points, creates the serie, applies the common settings, then restores
        /// smoothing, background subtraction and their drawing styles.
        /// </summary>
        private CDPattern LoadObservedPattern (Dictionary<string, byte[]> dictionary) {

            // PNTS is required; the indexer throws when it is absent.
            List<DataPoint> points = ReadPoints(dictionary["PNTS"]).ToList();

            var pattern = new CDObservedPattern();
            // The serie is created before LoadBasePattern because that method writes its settings
            // onto InternalSerie.
            pattern.InternalSerie = GraphModel.AddObservedSerie("", points);

            var basedata = CMDataDictionary.FromData(dictionary["BASE"]);
            LoadBasePattern(basedata, pattern);

            pattern.InternalSerie.AutoSetYScale = dictionary.ReadBoolean("ASYS");

            pattern.InternalObservedSerie.SmoothData = dictionary.ReadBoolean("SMTH");
            pattern.InternalObservedSerie.PreviewSmoothing = dictionary.ReadBoolean("SMPV");
            pattern.InternalObservedSerie.SmoothRadius = dictionary.ReadInt("SMRD");


            pattern.InternalObservedSerie.StripBackground = dictionary.ReadBoolean("RMBK");
            pattern.InternalObservedSerie.PreviewBackgroundSubtraction = dictionary.ReadBoolean("PVBK");

            // Background nodes are optional; without BNOD none are added.
            if (dictionary.ContainsKey("BNOD")) {
                var nodeData = dictionary["BNOD"]; 
                // BackgroundNodes returns null for a zero node count, and that null is passed on
                // as it is.
                GraphModel.AddBackgroundNodes(pattern.InternalObservedSerie, BackgroundNodes(nodeData));
            }

            // The background style tags are read whether or not BNOD was present.
            pattern.InternalObservedSerie.BackgroundColor = dictionary.ReadColor("BKCL");
            pattern.InternalObservedSerie.BackgroundLineStyle = EnumConverter<LineStyle>.ToEnum((char)dictionary.ReadChar("BKL#"));
            pattern.InternalObservedSerie.BackgroundLineWidth = dictionary.ReadFloat("BKLW");
            pattern.InternalObservedSerie.BackgroundShadow = dictionary.ReadBoolean("*BkS");
            pattern.InternalObservedSerie.BackgroundSubtractionColor = dictionary.ReadColor("SPCl");
            pattern.InternalObservedSerie.BackgroundSubtractionLineStyle = EnumConverter<LineStyle>.ToEnum((char)dictionary.ReadChar("SPL#"));
            pattern.InternalObservedSerie.BackgroundSubtractionLineWidth = dictionary.ReadFloat("SPLW");
            pattern.InternalObservedSerie.BackgroundSubtractionMarkerStyle = EnumConverter<MarkerStyle>.ToEnum((char)dictionary.ReadChar("SPM#"));
            pattern.InternalObservedSerie.BackgroundSubtractionMarkerSize = dictionary.ReadFloat("SPMS");
            pattern.InternalObservedSerie.SmoothColor = dictionary.ReadColor("MPCl");
            pattern.InternalObservedSerie.SmoothLineStyle = EnumConverter<LineStyle>.ToEnum((char)dictionary.ReadChar("MPL#"));
            pattern.InternalObservedSerie.SmoothLineWidth = dictionary.ReadFloat("MPLW");
            pattern.InternalObservedSerie.SmoothMarkerStyle = EnumConverter<MarkerStyle>.ToEnum((char)dictionary.ReadChar("MPM#"));
            pattern.InternalObservedSerie.SmoothMarkerSize = dictionary.ReadFloat("MPMS");

            return pattern;
        }


        /// <summary>
        /// Returns null when LoadCrystalData rejects the crystal, and LoadPatterns then skips the
        /// pattern.
        /// </summary>
        private CDPattern LoadCrystalPattern (Dictionary<string, byte[]> dictionary) {

            var crystal = LoadCrystalData(CMDataDictionary.FromData(dictionary["CRYS"]));

            if (crystal != null) {

                var pattern = new CDCrystalPattern(crystal);
                // The profile is calculated from the crystal as the serie is created, so the serie
                // holds data before LoadBasePattern sets its appearance.
                pattern.InternalSerie = GraphModel.AddSimulatedSerie("", pattern.CalculateProfile()); // Create serie first

                var basedata = CMDataDictionary.FromData(dictionary["BASE"]);

                LoadBasePattern(basedata, pattern);

                // Crystal serie parameters
                pattern.InternalSerie.ShowOverlay = dictionary.ReadBoolean("*OVL");
                pattern.InternalSerie.OverlayColor = dictionary.ReadColor("OVCL");
                pattern.InternalSerie.OverlayStyle = EnumConverter<LineStyle>.ToEnum((char)dictionary.ReadChar("OVL#"));
                pattern.InternalSerie.OverlayWidth = dictionary.ReadFloat("OVLW");

                // Crystal parameters

                pattern.ShowLabels = dictionary.ReadBoolean("*LBL");
                // The stored value is scaled by 0.01; for example, 5 becomes a threshold of 0.05.
                pattern.LabelThreshold = 0.01 * dictionary.ReadFloat("LMIN");
                pattern.LabelHKL = dictionary.ReadBoolean("HKL?");
                pattern.LabelDSpacing = dictionary.ReadBoolean("DSP?");
                pattern.LabelTwoTheta = dictionary.ReadBoolean("TTH?");
                pattern.LabelPhaseName = dictionary.ReadBoolean("NAM?");
                pattern.LabelRelativeIntensity = dictionary.ReadBoolean("INT?");

                return pattern;
            } else {

                Logger.Instance.Warn("Cannot load crystal");
                return null;
            }
            
        }


        /// <summary>
        /// Children are loaded first so the mixture is built around them. Its profile is calculated
        /// only at the end, after every setting has been applied.
        /// </summary>
        private CDPattern LoadMixturePattern (Dictionary<string, byte[]> dictionary) {

            // First load children
            var basedata = CMDataDictionary.FromData(dictionary["BASE"]);

            List<CDPattern> children = null;

            // CHLD is stored in the BASE dictionary, not in the pattern's own tags. When it is
            // absent, null is passed as the child list.
            if (basedata.ContainsKey("CHLD")) {
                var subdata = basedata["CHLD"];
                children = LoadPatterns(subdata);
            } 

            var pattern = new CDMixturePattern(children);
            // The serie starts with no points, and DataPoints is filled by the profile calculation
            // below.
            pattern.InternalSerie = GraphModel.AddMixtureSerie("", new List<DataPoint>());
            LoadBasePattern(basedata, pattern);

            // Mixture serie parameters
            pattern.MixtureManager.LockOccupancyTotal = dictionary.ReadBoolean("=TOT");

            // Mixture parameters
            pattern.IsExpanded = dictionary.ReadBoolean("EXP?");
            pattern.ShowLabels = dictionary.ReadBoolean("*LBL");
            // Mixtures keep their threshold under XLBL and crystal patterns under LMIN; both are
            // scaled by 0.01.
            pattern.LabelThreshold = 0.01 * dictionary.ReadFloat("XLBL");
            pattern.LabelHKL = dictionary.ReadBoolean ("HKL?");
            pattern.LabelDSpacing = dictionary.ReadBoolean("DSP?");
            pattern.LabelTwoTheta = dictionary.ReadBoolean("TTH?");
            pattern.LabelPhaseName = dictionary.ReadBoolean("NAM?");
            pattern.LabelRelativeIntensity = dictionary.ReadBoolean("INT?");

            // Recalculate mixture 
            pattern.InternalSerie.DataPoints = pattern.CalculateProfile();

            return pattern;
        }


        /// <summary>
        /// Applies the settings common to every pattern kind onto the pattern and its serie, so the
        /// serie must already exist.
        /// </summary>
        private void LoadBasePattern (Dictionary<string, byte[]> dictionary, CDPattern pattern) {
            var serie = pattern.InternalSerie;

            // General pattern parameters
            dictionary.ReadBoolean ("CON?");
            dictionary.ReadBoolean ("CRY?");
            serie.Name = dictionary.ReadString("TITL");
            pattern.Selected = dictionary.ReadBoolean ("SEL?");
            serie.Visible = dictionary.ReadBoolean ("VIS?");
            serie.Color = dictionary.ReadColor ("COLR");
            serie.LineStyle = EnumConverter<LineStyle>.ToEnum((char)dictionary.ReadChar("LIN#"));
            serie.MarkerStyle = (MarkerStyle)dictionary.ReadChar("MRK#");
            serie.LineWidth = dictionary.ReadFloat("LNSZ");
            serie.MarkerSize = dictionary.ReadFloat("MKSZ");
            serie.Shadow = dictionary.ReadBoolean("SHD?");
            serie.SolidFill = dictionary.ReadBoolean("FLL?");
            serie.Opacity = dictionary.ReadFloat("OPAC");
            serie.LabelAlignment = EnumConverter<LabelAlignment>.ToEnum((char)dictionary.ReadChar("LBA#"));
            serie.LabelColor = dictionary.ReadColor("LBCL");
            serie.RotateLabels = dictionary.ReadBoolean("ROL?");
            serie.ShowLabelArrowHead = dictionary.ReadBoolean("*LAH");
            serie.ShowLabelOutline = dictionary.ReadBoolean("*LOU");
            serie.ShowLabelFrame = dictionary.ReadBoolean("*LFR");
            serie.ShowLabelShadow = dictionary.ReadBoolean("*LSH");
            serie.XOffset = dictionary.ReadFloat("XOFF");
            serie.YOffset = dictionary.ReadFloat("YOFF");
            pattern.InternalSerie.MixtureFraction = dictionary.ReadFloat("XMIX");
            pattern.InternalSerie.RelativeScale = dictionary.ReadFloat("RELS");


            // A CHLD entry on a non-mixture pattern throws. The pattern loaders do not catch this,
            // so it ends the whole import through Import's handler.
            if (dictionary.ContainsKey ("CHLD") && !(pattern is CDMixturePattern)) {
                throw new Exception("Cannot add children patterns to non mixture pattern");
            }

        }
    

        /// <summary>
        /// Builds a crystal from its tags. Returns null when DCEL or RCEL is empty (with a logged
        /// warning) or when no sites result from a non-empty AUNI, and the caller then skips the
        /// pattern.
        /// </summary>
        private CMCrystal LoadCrystalData (Dictionary<string, byte[]> dictionary) {

            var crystal = new CMCrystal();

            // Crystal
            crystal.Volume = dictionary.ReadFloat("DVOL");
            crystal.Density = dictionary.ReadFloat("DENS");
            crystal.SpaceGroupSymbol = dictionary.ReadString("SPGR");
            crystal.LatticeType = dictionary.ReadChar("LTYP");


            var shift = dictionary.ReadVector("OSHF");
            crystal.OriginShift.X1 = shift.X;
            crystal.OriginShift.X2 = shift.Y;
            crystal.OriginShift.X3 = shift.Z;
            crystal.OriginChoice = dictionary.ReadChar("ORG#");
            crystal.HasEllipsoids = dictionary.ReadBoolean("ELL?");
            crystal.MaxIntensity = dictionary.ReadFloat("IMAX");
            crystal.ParticleSize = dictionary.ReadFloat("SIZE");
            crystal.Strain = dictionary.ReadFloat("STRN");
            crystal.IsCentroSymmetric = dictionary.ReadBoolean("CEN?");

            // A zero POC# leaves every preferred-orientation field at the crystal's defaults.
            // Otherwise the type, flag, vector, vector type and amount are all read.
            if (dictionary.ReadInt("POC#") != 0) {
                crystal.PreferredOrientationType = (PreferredOrientationType)dictionary.ReadInt("POC#");
                crystal.UsePreferredOrientation = dictionary.ReadBoolean("POC?");
                var vector = dictionary.ReadVector("POVe");
                crystal.PreferredOrientationVector.X1 = vector.X;
                crystal.PreferredOrientationVector.X2 = vector.Y;
                crystal.PreferredOrientationVector.X3 = vector.Z;
                crystal.PreferredOrientationVectorType = (VectorType)dictionary.ReadInt("POV#");
                crystal.PreferredOrientationAmount = dictionary.ReadFloat("POAm");
            }

            // Direct cell
            var uncBytes = dictionary["DCEL"];
            // DCEL holds six 4-byte floats at byte offsets 0 to 20: a, b, c, then the three
            // angles. A blob that is not empty but shorter than 24 bytes makes BitConverter throw.
            if (uncBytes.Length != 0) {
                crystal.A = BitConverter.ToSingle(uncBytes, 0 * 4);
                crystal.B = BitConverter.ToSingle(uncBytes, 1 * 4);
                crystal.C = BitConverter.ToSingle(uncBytes, 2 * 4);
                crystal.Alpha = BitConverter.ToSingle(uncBytes, 3 * 4);
                crystal.Beta = BitConverter.ToSingle(uncBytes, 4 * 4);
                crystal.Gamma = BitConverter.ToSingle(uncBytes, 5 * 4);
            } else {
                Logger.Instance.Warn($"Invalid or missing unit cell data");
                return null;
            }

            // Reciprocal cell
            var reciprocalCellBytes = dictionary["RCEL"];
            // RCEL uses the same six-float layout for the reciprocal cell.
            if (reciprocalCellBytes.Length != 0) {
                crystal.AStar = BitConverter.ToSingle(reciprocalCellBytes, 0 * 4);
                crystal.BStar = BitConverter.ToSingle(reciprocalCellBytes, 1 * 4);
                crystal.CStar = BitConverter.ToSingle(reciprocalCellBytes, 2 * 4);
                crystal.AlphaStar = BitConverter.ToSingle(reciprocalCellBytes, 3 * 4);
                crystal.BetaStar = BitConverter.ToSingle(reciprocalCellBytes, 4 * 4);
                crystal.GammaStar = BitConverter.ToSingle(reciprocalCellBytes, 5 * 4);
            } else {
                Logger.Instance.Warn($"Invalid or missing reciprocal unit cell data");
                return null;
            }

            // Recalculate metric tensor.
            crystal.CalculateMetricTensor ();

            // Symmetry operators
            var gepsBytes = dictionary["GEPS"];
            // Symmetry operators are optional; an empty GEPS leaves Geps as the new crystal has
            // it.
            if (gepsBytes.Length !=  0) {
                var symops = ReadSymmetryOperators(gepsBytes);
                crystal.Geps = symops;
            }

            // sites
            var aUniBytes = dictionary["AUNI"];
            // Sites are set before scattering factors are indexed. The crystal is rejected when it
            // reports no sites after SetSites; an empty AUNI skips both steps.
            if (aUniBytes.Length !=  0) {
                var sites = ReadSites(aUniBytes);
                crystal.SetSites (sites);
                if (crystal.Sites.Count == 0) {
                    return null;
                }
                crystal.IndexScatteringFactors ();
            }

            // reflexions
            var refsBytes = dictionary["REFS"];
            // Reflexions are optional; an empty REFS skips them.
            if (refsBytes.Length != 0) {
                crystal.Reflexions = ReadRefs(refsBytes);
            }

            return crystal;
        }

        /// <summary>
        /// Layout: a one-byte operator count (so at most 255), then for each operator nine Int32
        /// rotation entries row by row and three doubles for the translation, 60 bytes in all. For
        /// example, two operators take 1 + 2 × 60 = 121 bytes.
        /// </summary>
        private List<CDSymmetryOperator> ReadSymmetryOperators(byte[] data) {
            var reader = CMDataDictionary.ByteArrayToBinaryReader(data);

            var symops = new List<CDSymmetryOperator>();

            var noperators = reader.ReadByte();

            for (int i = 0; i < noperators; i++) {

                var xsymop = new CDSymmetryOperator();
                var rotation = new CMIntMatrix();
                rotation.Matrix[0, 0] = reader.ReadInt32();
                rotation.Matrix[0, 1] = reader.ReadInt32();
                rotation.Matrix[0, 2] = reader.ReadInt32();
                rotation.Matrix[1, 0] = reader.ReadInt32();
                rotation.Matrix[1, 1] = reader.ReadInt32();
                rotation.Matrix[1, 2] = reader.ReadInt32();
                rotation.Matrix[2, 0] = reader.ReadInt32();
                rotation.Matrix[2, 1] = reader.ReadInt32();
                rotation.Matrix[2, 2] = reader.ReadInt32();

                // C# evaluates arguments left to right, so the three doubles land as x, y, z in
                // stream order.
                var transformation = new CMVector(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                xsymop.Rotation = rotation;
                xsymop.Transformation = transformation;
                symops.Add(xsymop);
            }
            return symops;
        }


        /// <summary>
        /// Reads sites until the blob ends and skips the leading count, so the number of sites
        /// follows the data length. Each site holds an occupant count byte and the occupants, a
        /// lock flag, a label, three position floats, an atom count and the atoms, an include flag
        /// and an optional ellipsoid.
        /// </summary>
        private List<CDSite> ReadSites(byte[] data) {
            var reader = CMDataDictionary.ByteArrayToBinaryReader(data);
            var sites = new List<CDSite>();

            // Array length
            reader.ReadUInt32();

            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                var site = new CDSite();

                // Read in mixture table
                var mixtureCount = reader.ReadByte();
                var mixtures = new List<CDSiteOccupant>();
                for (int i = 0; i < mixtureCount; i++) {

                    // Strings are a length byte followed by that many characters, decoded with the
                    // reader's default UTF-8 encoding.
                    var xSym = new string (reader.ReadChars (reader.ReadByte()));

                    float xF = reader.ReadSingle();   // occupance (fractional)
                    var mixture = new CDSiteOccupant(xSym, xF);
                    // Occupants with an empty symbol or an occupancy of 0.00001 or less are
                    // dropped. Their bytes are already consumed, so the stream stays aligned.
                    if (!String.IsNullOrEmpty(mixture.Symbol) && mixture.Occupancy > 0.00001) {
                        mixtures.Add(mixture);
                    }
                }
                site.Occupants = mixtures;
                site.LockOccupancyTotal = reader.ReadBoolean();

                // Site symbol
                site.Label = new string (reader.ReadChars (reader.ReadByte()));

                // Label position
                site.X = reader.ReadSingle();
                site.Y = reader.ReadSingle();
                site.Z = reader.ReadSingle();

                // site atoms
                var atoms = new List<CDAtom>();
                // Each atom is three floats, or 12 bytes; for example, a count of 2 consumes 4 +
                // 24 bytes.
                var numAtoms = reader.ReadUInt32();
                for (int k = 0; k < numAtoms; k++) {
                    var atom = new CDAtom(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    atoms.Add(atom);
                }
                site.Atoms = atoms;

                site.Include = reader.ReadBoolean();


                // When this flag is false, no ellipsoid bytes follow and ThermalEllipsoid is not
                // assigned here.
                if (reader.ReadBoolean()) {  // UseEllipsoid
                    var uIso = reader.ReadSingle();

                    // An anisotropic site stores nine doubles row by row after the isotropic
                    // value, and that value is then applied to the ellipsoid created from them.
                    // Otherwise only the isotropic value is used.
                    if (reader.ReadBoolean()) {  // IsAnisotropic
                        // Unitary matrix
                        var matrix = new CMMatrix();
                        matrix.Matrix[0, 0] = reader.ReadDouble();
                        matrix.Matrix[0, 1] = reader.ReadDouble();
                        matrix.Matrix[0, 2] = reader.ReadDouble();
                        matrix.Matrix[1, 0] = reader.ReadDouble();
                        matrix.Matrix[1, 1] = reader.ReadDouble();
                        matrix.Matrix[1, 2] = reader.ReadDouble();
                        matrix.Matrix[2, 0] = reader.ReadDouble();
                        matrix.Matrix[2, 1] = reader.ReadDouble();
                        matrix.Matrix[2, 2] = reader.ReadDouble();

                        site.ThermalEllipsoid = CDAnisotropicThermalEllipsoid.Create(matrix);
                        site.ThermalEllipsoid.UIso = uIso;

                    } else {
                        site.ThermalEllipsoid = CDThermalEllipsoid.CreateUIso((float)uIso);
                    }
                }

                sites.Add(site);
            }

            return sites;
        }


        /// <summary>
        /// Layout: a UInt32 count, then for each reflexion five Int32 values and nine floats, 56
        /// bytes. For example, 10 reflexions need 4 + 560 bytes, and a shorter blob throws
        /// EndOfStreamException.
        /// </summary>
        private List<CDReflexion> ReadRefs(byte[] data) {
            var reader = CMDataDictionary.ByteArrayToBinaryReader(data);

            var refs = new List<CDReflexion>();

            var nRef = reader.ReadUInt32();

            for (int i = 0; i < nRef; i++) {
                var reflexion = new CDReflexion();

                reflexion.H = reader.ReadInt32();
                reflexion.K = reader.ReadInt32();
                reflexion.L = reader.ReadInt32();
                reflexion.Multiplicity = reader.ReadInt32();
                reflexion.N = reader.ReadInt32();
                reflexion.DSpacing = reader.ReadSingle();
                reflexion.TwoTheta = reader.ReadSingle();
                reflexion.Intensity = reader.ReadSingle();
                reflexion.RelativeIntensity = reader.ReadSingle();
                reflexion.PhaseAngle = reader.ReadSingle();
                reflexion.FReal = reader.ReadSingle();
                reflexion.FImag = reader.ReadSingle();
                reflexion.LorentzPol = reader.ReadSingle();
                reflexion.HalfWidth = reader.ReadSingle();
                refs.Add(reflexion);
            }
            return refs;
        }


        /// <summary>
        /// Returns null for null data or a zero count. Each node is six doubles, 48 bytes: the
        /// anchor, then the left and right handles as x, y pairs. The loop stops at the count or at
        /// the end of the data, whichever comes first, though a partial final node still throws.
        /// </summary>
        private List<CMBackgroundNode> BackgroundNodes(byte[] data) {
            if (data == null) {
                return null;
            }

            var reader = CMDataDictionary.ByteArrayToBinaryReader(data);

            var count = reader.ReadUInt32();

            var nodes = new List<CMBackgroundNode>();
            for (int i = 0; i < count && reader.BaseStream.Position < reader.BaseStream.Length; ++i) {
                var node = new CMBackgroundNode();
                // All three points of each node start unselected.
                node.Anchor = new CMBackgroundNodePoint {  DataPoint = new DataPoint (reader.ReadDouble(), reader.ReadDouble()), Selected = false };
                node.LeftHandle = new CMBackgroundNodePoint { DataPoint = new DataPoint(reader.ReadDouble(), reader.ReadDouble()), Selected = false };
                node.RightHandle = new CMBackgroundNodePoint { DataPoint = new DataPoint(reader.ReadDouble(), reader.ReadDouble()), Selected = false };
                nodes.Add(node);
            }
            return count > 0 ? nodes : null;
        }
    


        /// <summary>
        /// Parses tag-length-value records like the top-level session loop, but with no STOP
        /// handling: every record up to the end is kept, and a repeated tag throws.
        /// </summary>
        private Dictionary<string, byte[]> DataToDictionary(byte[] data) {

            var dictionary = new Dictionary<string, byte[]>();

            var reader = ByteArrayToBinaryReader(data);

            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                string tag = new string(reader.ReadChars(4));
                int length = reader.ReadInt32();
                byte[] xdata = reader.ReadBytes(length);
                dictionary.Add(tag, xdata);
            }

            return dictionary;
        }


        /// <summary>
        /// Takes all except first 4 byte tags, and splits into arrays of its subdata.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private IEnumerable<Dictionary<string, byte[]>> SplitData(byte[] data) {
            // Each chunk is an Int32 length followed by that many bytes, which are parsed as one
            // record dictionary. For example, lengths 20 and 30 yield two dictionaries from 4 + 20
            // + 4 + 30 bytes.
            var xreaders = new List<Dictionary<string, byte[]>>();

            var reader = ByteArrayToBinaryReader (data);

            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                int xlength = reader.ReadInt32();
                var xsubdata = reader.ReadBytes(xlength);
                xreaders.Add(DataToDictionary(xsubdata));
            }

            return xreaders;
        }
        
        /// <summary>
        /// Returns DataPoints from raw data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private IEnumerable<DataPoint> ReadPoints (byte[] data) {

            var points = new List<DataPoint>();

            var reader = CMDataDictionary.ByteArrayToBinaryReader(data);

            // Note: For some reason the file stores an additional value prefix the actual point data. Just ignore it.
            reader.ReadInt32();
            // Each point is two doubles, X then intensity, 16 bytes. For example, 52 bytes give
            // the 4-byte prefix and three points, while a trailing partial point throws
            // EndOfStreamException.
            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                double xTwoTheta = reader.ReadDouble();
                double xIntensity = reader.ReadDouble();
                points.Add(new DataPoint(xTwoTheta, xIntensity));
            }
            return points;
        }

        /// <summary>
        /// Converts a byte array into a binarry reader. Note that position is reset to the start.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static BinaryReader ByteArrayToBinaryReader(byte[] data) {
            // The MemoryStream wraps the given array without copying it.
            return new BinaryReader(new MemoryStream(data)) { BaseStream = { Position = 0 } };
        }
        #endregion
    }
}
