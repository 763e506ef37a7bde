/*
 * Reads a binary session document made of tagged clusters, each a four-character tag and a 32-bit
 * length followed by that many payload bytes, and stores every payload by tag until the stream
 * ends or a STOP tag appears. It then checks the FVER cluster against the supported format
 * version. It restores window layout from WINS and plot and simulation settings from PLOT, then
 * decodes PATS into patterns and appends them to Patterns. Each pattern sub-dictionary is routed
 * by its TYPE to an observed, simulated-crystal or mixture loader, and mixtures feed their child
 * data back through the same pattern loader. Binary sublists such as symmetry operators, sites,
 * reflexions, background nodes and points are each decoded from their own payload bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DordaLio.Utils;
using DordaLio.ViewModel;
using CMGraphView;
using CMGraphView.Model;
using CymeTec;
using CymeTec.Internal;
using CMWpfUtils;
using System.Drawing;
using System.Windows;
using DordaLio.Model;

namespace DordaLio.Files
{
    /// <summary>
    /// Importer for the tagged-cluster session format; the cluster dictionary filled by
    /// LoadSessionFile is the shared state that every later loading step reads from.
    /// </summary>
    public class CD6DocumentImporter : FileImporter
    {
        /// <summary>
        /// Reader over the whole session stream, assigned and disposed inside LoadSessionFile.
        /// </summary>
        private BinaryReader DataFile;
        /// <summary>
        /// Top-level clusters keyed by their four-character tag, for example FVER, WINS, PLOT and
        /// PATS, filled before any settings are applied.
        /// </summary>
        private CMDataDictionary DataDictionary;

        public CD6DocumentImporter(string path) : base(path, false)
        {
            DataDictionary = new CMDataDictionary();
            // FlipBytes is a static setting on the extension class, so this assignment affects
            // every reader that uses those extension methods, not only this importer.
            BinaryReaderExtension.FlipBytes = false;
        }

        /// <summary>
        /// Only the stream is used here. The result is true only when the clusters load and the
        /// version check passes; any exception thrown anywhere in loading is logged and turned into
        /// false.
        /// </summary>
        public override bool Import(Stream stream, string path, string name, bool visible)
        {
            try
            {
                // A false result without an exception means the version was refused, and Error and
                // ErrorDetail have already been set by CheckVersion.
                if (LoadSessionFile(stream))
                    return true;
            }
            catch (Exception exception)
            {
                Logger.Instance.ErrorFormat("Error importing session file: {0}", exception.ToString());
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            // The icon is looked up by the fixed key "crd6" through the base class.
            return GetIcon("crd6");
        }

        #region Loading from File
        /// <summary>
        /// The using blocks dispose both the reader and the stream passed in by the caller, so the
        /// caller cannot reuse the stream afterwards. Position and Length are queried, so the
        /// stream must support seeking.
        /// </summary>
        private bool LoadSessionFile(Stream stream)
        {
            using (stream)
            using (DataFile = new BinaryReader(stream))
            {
                // Each pass reads an 8-byte header and then the payload. For example, the bytes
                // "FVER", a length of 4 and four payload bytes add one entry FVER holding those
                // four bytes. A stream that ends inside a header makes ReadInt32 throw, which
                // Import catches.
                while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
                {
                    string nextClusterName = new String(DataFile.ReadChars(4));
                    int nextClusterSize = DataFile.ReadInt32();
                    
                    // STOP is tested before its payload is read, so whatever follows the STOP
                    // header is never read or stored.
                    if (nextClusterName.Equals("STOP"))
                        break;

                    // BinaryReader.ReadBytes returns fewer bytes than asked for when the stream
                    // ends early, so a truncated last cluster is stored short instead of throwing.
                    byte[] nextClusterData = DataFile.ReadBytes(nextClusterSize);
                    DataDictionary.Add(nextClusterName, nextClusterData);
                }

                // Order matters here. Version first, so nothing is applied from a refused file.
                // Plot settings before patterns, because simulated and mixture profiles are
                // calculated from CDPlotSpecs.Instance, which LoadPlot fills.
                if (CheckVersion())
                {
                    LoadWindowState();
                    LoadPlot();
                    foreach (var pattern in LoadPatterns(DataDictionary["PATS"]))
                        Patterns.Add(pattern);
                    return true;
                }
            }
            return false;
        }

        private bool CheckVersion()
        {
            // BitConverter reads in the machine's byte order. An FVER payload shorter than 4 bytes
            // throws, and Import reports that as a failed import.
            int version = BitConverter.ToInt32(DataDictionary["FVER"], 0);
            // Versions up to SessionFile.FileFormatVersion, the one this program writes, are
            // accepted. Only newer formats are refused, with Error and ErrorDetail set for the caller.
            if (version > SessionFile.FileFormatVersion)
            {
                Error = "Unexpected file format encountered";
                ErrorDetail = String.Format("Sorry, this file was saved in a different file format ({0}) than expected ({1}).", version, SessionFile.FileFormatVersion);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies sidebar, inspector and list layout, then a window frame adjusted to the current
        /// screen. The size is clamped to the largest usable size, and the saved position is kept
        /// only when its top-left corner lies in the working area of the main window's screen.
        /// </summary>
        private void LoadWindowState()
        {
            var d = CMDataDictionary.FromData(DataDictionary["WINS"]);

            CDWindowState.Instance.ShowSidebar = d.ReadBoolean("*PAT");
            CDWindowState.Instance.ShowInspector = d.ReadBoolean("*PRM");
            CDWindowState.Instance.ShowReflexions = d.ReadBoolean("*REF");
            // The saved pattern list width becomes a fixed WPF GridLength.
            CDWindowState.Instance.PatternsListWidth = new GridLength(d.ReadFloat("PATW"));
            CDWindowState.Instance.ReflexionsListRelativeHeight = d.ReadFloat("REFH");
            var wf = d.ReadRect("RECT");
            // Starts as the saved origin and is replaced below when the window has to be
            // repositioned, so WindowFrame always agrees with Left and Top.
            var wfo = wf.Location;

            Screen sc = CMWpfUtils.WindowsUtil.GetScreen(System.Windows.Application.Current.MainWindow);
            System.Windows.Size maxSize = CMWpfUtils.WindowsUtil.GetMaximumResolutionIndependentSize(System.Windows.Application.Current.MainWindow);
            // Each dimension is clamped on its own. For example, a saved 3000 by 800 frame against
            // a maximum of 1920 by 1040 gives 1920 by 800.
            System.Windows.Size size = new System.Windows.Size(maxSize.Width < wf.Width ? maxSize.Width : wf.Width, 
                                        maxSize.Height < wf.Height ? maxSize.Height : wf.Height);
            // Only the top-left corner is tested, truncated to whole units, so a window whose
            // corner is on screen keeps its position even if the rest of it extends past the edge.
            if (!sc.WorkingArea.Contains(new System.Drawing.Point((int)wf.Left, (int)wf.Top)))
            {
                // The replacement position is computed for the already clamped size.
                var newWindowPos = CMWpfUtils.WindowsUtil.WindowPosResolutionIndependent(size, System.Windows.Application.Current.MainWindow);
                CDWindowState.Instance.Left = newWindowPos.X;
                CDWindowState.Instance.Top = newWindowPos.Y;
                wfo = newWindowPos;
            } else {
                CDWindowState.Instance.Left = wf.Left;
                CDWindowState.Instance.Top = wf.Top;
            }
            CDWindowState.Instance.Width = size.Width;
            CDWindowState.Instance.Height = size.Height;
            CDWindowState.Instance.WindowFrame = new Rect(wfo, size);

            CDWindowState.Instance.InspectorTabChoice = d.ReadInt("ITab");
            {
                // Panels named in the list are expanded. Unknown titles are ignored, and panels
                // that are not listed keep whatever expansion state they already had.
                var visiblePanels = d.ReadStrings("VPAN");
                foreach (var visiblePanel in visiblePanels)
                {
                    // Matching is by exact title equality, so a renamed panel no longer matches
                    // its saved entry.
                    var panel = CDWindowState.InspectorPanels.FirstOrDefault((VMCrystalDiffractInspector p) => p.Title == visiblePanel);
                    if (panel != null)
                        panel.IsExpanded = true;
                }
            }
            CDWindowState.Instance.UseVerticalReflexionsList = false; // This was a new feature in D6, so no need to migrate this setting.
        }

        /// <summary>
        /// Copies the PLOT cluster into the shared graph model and the CDPlotSpecs singleton. Peak
        /// widths are resolved in two passes: a general width converted for every axis type first,
        /// then axis-specific widths that replace it when they are positive.
        /// </summary>
        private void LoadPlot()
        {
            var plotSpecs = CDPlotSpecs.Instance;
            // Scratch value reused for every optional width or resolution, each applied only when
            // it is greater than zero.
            float val = 0;
            var plot = DataDictionary["PLOT"];
            var d = CMDataDictionary.FromData(plot);
            GraphModel.FontColor = d.ReadLegacyColor("TXCL");
            GraphModel.FontFamily = d.ReadString("TXNM");
            GraphModel.FontSize = d.ReadFloat("TXSZ");
            GraphModel.XAxisFormat.Label = d.ReadString("XLBL");
            GraphModel.XAxisFormat.Units = d.ReadString("XUni");
            GraphModel.YAxisFormat.Label = d.ReadString("YLBL");
            GraphModel.Title = d.ReadString("TITL");
            GraphModel.GridLinesColor = d.ReadLegacyColor("GRCL");
            GraphModel.RulerColor = d.ReadLegacyColor("RUCL");
            GraphModel.SolidFillColor = d.ReadLegacyColor("GBCL");
            GraphModel.ShowPeakTips = d.ReadBoolean("*TIP");
            GraphModel.ShowCursor = d.ReadBoolean("*CUR");
            GraphModel.ShowRuler = d.ReadBoolean("*RUL");
            GraphModel.ShowLoupe = d.ReadBoolean("*LOU");
            GraphModel.ShowGridLines = d.ReadBoolean("*GRD");
            GraphModel.ShowLegend = d.ReadBoolean("*LGD");
            GraphModel.ShowTitle = d.ReadBoolean("*TIT");
            GraphModel.UseSolidFill = d.ReadBoolean("*GBk");
            GraphModel.UseLogScale = d.ReadBoolean("LOG?");
            GraphModel.FilmMode = d.ReadBoolean("FLM?");
            // The film type goes through EnumConverter, while the three settings below cast the
            // stored character's code straight to the enum value.
            GraphModel.FilmType = EnumConverter<FilmType>.ToEnum(d.ReadChar("FLM#"));
            GraphModel.FilmGamma = d.ReadFloat("FLMG");
            plotSpecs.SimulationType = (SimulationType)d.ReadChar("SIM#");
            plotSpecs.ProfileType = (ProfileType)d.ReadChar("PRO#");
            // The axis type must be set before FWHM is converted below, because that conversion
            // uses the axis type as its source unit.
            plotSpecs.AxisType = (AxisType)d.ReadChar("AXS#");
            GraphModel.CursorPosition = d.ReadFloat("XCUR");
            GraphModel.MinRulerPos = d.ReadPoint("RMIN");
            GraphModel.MaxRulerPos = d.ReadPoint("RMAX");
            GraphModel.LoupePosition = d.ReadPoint("LUPt");
            GraphModel.LoupeMagnification = d.ReadFloat("LUMg");
            // The chained assignment keeps the simulation range and the visible X axis range
            // identical after loading.
            plotSpecs.XMin = GraphModel.XAxisFormat.Min = d.ReadFloat("XMIN");
            plotSpecs.XMax = GraphModel.XAxisFormat.Max = d.ReadFloat("XMAX");
            GraphModel.YAxisFormat.Min = d.ReadFloat("YMIN");
            GraphModel.YAxisFormat.Max = d.ReadFloat("YMAX");
            plotSpecs.XMinLimit = d.ReadFloat("LMIN");
            plotSpecs.XMaxLimit = d.ReadFloat("LMAX");
            // The single FWHM value is stored in the units of the saved axis type and is converted
            // into the three axis-specific widths. For example, FWHM 0.1 together with FTTH 0.05
            // leaves the TTH width at 0.05, while EDX and TEM keep their converted values unless
            // FEDX or FTEM are positive.
            val = d.ReadFloat("FWHM");
            if (val > 0)
            {
                plotSpecs.PeakWidthTTH = plotSpecs.ConvertPeakWidth(val, plotSpecs.AxisType, AxisType.TTH);
                plotSpecs.PeakWidthEDX = plotSpecs.ConvertPeakWidth(val, plotSpecs.AxisType, AxisType.EDX);
                plotSpecs.PeakWidthTEM = plotSpecs.ConvertPeakWidth(val, plotSpecs.AxisType, AxisType.DStar);
            }
            
            // A positive axis-specific width overrides the converted FWHM, so these reads must
            // stay after the FWHM block.
            val = d.ReadFloat("FTTH");
            if (val > 0)
                plotSpecs.PeakWidthTTH = val;
            plotSpecs.Monochromatic = d.ReadBoolean("MON?");
            plotSpecs.Lambda = d.ReadFloat("LAM1");
            plotSpecs.Lambda2 = d.ReadFloat("LAM2");
            plotSpecs.LambdaRatio = d.ReadFloat("LAMR");
            val = d.ReadFloat("FTEM");
            if (val > 0)
                plotSpecs.PeakWidthTEM = val;
            plotSpecs.LambdaTEM = d.ReadFloat("eLAM");
            plotSpecs.DMin = d.ReadFloat("DMIN");
            plotSpecs.RestrictNumReflexions = d.ReadBoolean("MAX?");
            plotSpecs.MaxNumReflexions = d.ReadUInt("MAXR");
            plotSpecs.NumProfilePoints = d.ReadUInt("NPTS");
            val = d.ReadFloat("TEDX");
            if (val > 0)
                plotSpecs.ThetaEDX = val;
            val = d.ReadFloat("FEDX");
            if (val > 0)
                plotSpecs.PeakWidthEDX = val;
            plotSpecs.ThetaTOF = d.ReadFloat("TTOF");
            plotSpecs.DistanceTOF = d.ReadFloat("DTOF");
            // A value that is zero or negative leaves the existing resolution unchanged.
            val = d.ReadFloat("RTOF");
            if (val > 0)
                plotSpecs.ResolutionTOF = val;
            plotSpecs.Eta = d.ReadFloat("PETA");
            GraphModel.HideOverlappingLabels = d.ReadBoolean("!OVL");

            // The saved font name must exactly match an installed GDI+ family name, otherwise
            // Arial is used.
            if (!System.Drawing.FontFamily.Families.Any((System.Drawing.FontFamily f) => f.Name == GraphModel.FontFamily))
                GraphModel.FontFamily = "Arial";
            // This runs last because it needs the cursor position and all axis and wavelength
            // settings already applied.
            GraphModel.CursorAxisValue = plotSpecs.DSpacingForX(GraphModel.CursorPosition);
        }

        /// <summary>
        /// Decodes each sub-dictionary in order and keeps input order in the result. An empty or
        /// unknown TYPE is logged and skipped, and so is a simulated pattern whose crystal cannot
        /// be built. Mixture loading calls back into this method for its children.
        /// </summary>
        private List<CDPattern> LoadPatterns(byte[] data)
        {
            var patterns = new List<CDPattern>();
            foreach (var dict in CMDataDictionary.SplitData(data))
            {
                string type = dict.ReadString("TYPE");
                // An empty TYPE is treated the same as a missing one.
                if (!String.IsNullOrEmpty(type))
                {
                    switch (type)
                    {
                        case "Obs":
                            patterns.Add(LoadObservedPattern(dict));
                            break;
                        case "Sim":
                            var pat = LoadCrystalPattern(dict);
                            // A null crystal pattern is dropped here, so one unreadable crystal
                            // does not stop the remaining patterns from loading.
                            if (pat != null)
                                patterns.Add(pat); 
                            break;
                        case "Mix":
                            patterns.Add(LoadMixturePattern(dict));
                            break;
                        default:
                            Logger.Instance.Warn("Unkown pattern type " + type + " detected");
                            break;
                    }
                }
                else
                {
                    Logger.Instance.Warn("No pattern type detected when reading pattern data");
                }
            }

            return patterns;
        }

        /// <summary>
        /// The serie must exist before LoadBasePattern runs, because that method writes straight
        /// into pattern.InternalSerie. Smoothing is calculated only after its settings and the
        /// background options have been read.
        /// </summary>
        private CDPattern LoadObservedPattern(CMDataDictionary dictionary)
        {
            var seriePoints = ReadPoints(dictionary["PNTS"]);
            var obsPattern = new CDObservedPattern();

            // The point list comes from ReadPoints, which may already have sorted it into
            // ascending X.
            obsPattern.InternalSerie = GraphModel.AddObservedSerie("", seriePoints.ToList());
            LoadBasePattern(CMDataDictionary.FromData(dictionary["BASE"]), obsPattern);

            obsPattern.InternalSerie.AutoSetYScale = dictionary.ReadBoolean("ASYS");
            obsPattern.InternalObservedSerie.SmoothData = dictionary.ReadBoolean("SMTH");
            obsPattern.InternalObservedSerie.SmoothRadius = dictionary.ReadInt("SMRD");
            obsPattern.InternalObservedSerie.StripBackground = dictionary.ReadBoolean("RMBK");
            // Background nodes are optional, and the cluster is read only when BNOD is present.
            if (dictionary.ContainsKey("BNOD")) {
                var data = dictionary["BNOD"];
                GraphModel.AddBackgroundNodes(obsPattern.InternalObservedSerie, BackgroundNodes(data));
            }
            obsPattern.InternalObservedSerie.BackgroundColor = dictionary.ReadLegacyColor("BKCL");
            obsPattern.InternalObservedSerie.BackgroundLineStyle = EnumConverter<CMGraphView.LineStyle>.ToEnum(dictionary.ReadChar("BKL#"));
            obsPattern.InternalObservedSerie.BackgroundLineWidth = dictionary.ReadFloat("BKLW");
            obsPattern.InternalObservedSerie.BackgroundShadow = dictionary.ReadBoolean("*BkS");

            // This must run after SmoothData and SmoothRadius are set, otherwise the earlier
            // smoothing values would be used.
            obsPattern.InternalObservedSerie.CalculateSmoothing();
            return obsPattern;
        }

        /// <summary>
        /// Builds the crystal first and returns null, after a warning, if it cannot be built. The
        /// profile is calculated from the current plot specs before the serie's appearance settings
        /// are applied.
        /// </summary>
        private CDPattern LoadCrystalPattern(CMDataDictionary dictionary)
        {
            var crystal = LoadCrystalData(CMDataDictionary.FromData(dictionary["CRYS"]));
            if (crystal != null)
            {
                var simPattern = new CDCrystalPattern(crystal);
                simPattern.InternalSerie = GraphModel.AddSimulatedSerie("", simPattern.CalculateProfile(CDPlotSpecs.Instance, false));
                LoadBasePattern(CMDataDictionary.FromData(dictionary["BASE"]), simPattern);

                simPattern.InternalSerie.ShowOverlay = dictionary.ReadBoolean("*OVL");
                simPattern.InternalSerie.OverlayColor = dictionary.ReadLegacyColor("OVCL");
                simPattern.InternalSerie.OverlayStyle = EnumConverter<CMGraphView.LineStyle>.ToEnum(dictionary.ReadChar("OVL#"));
                simPattern.InternalSerie.OverlayWidth = dictionary.ReadFloat("OVLW");
                simPattern.ShowLabels = dictionary.ReadBoolean("*LBL");
                // The threshold is stored as a percentage. For example, 5 gives 0.05.
                simPattern.LabelThreshold = 0.01 * dictionary.ReadFloat("LMIN");
                simPattern.LabelHKL = dictionary.ReadBoolean("HKL?");
                simPattern.LabelDSpacing = dictionary.ReadBoolean("DSP?");
                simPattern.LabelTwoTheta = dictionary.ReadBoolean("TTH?");
                simPattern.LabelPhaseName = dictionary.ReadBoolean("NAM?");
                simPattern.LabelRelativeIntensity = dictionary.ReadBoolean("INT?");

                return simPattern;
            }
            else
            {
                Logger.Instance.Warn("Cannot load crystal");
            }
            return null;
        }

        private CDPattern LoadMixturePattern(CMDataDictionary dictionary)
        {
            // For mixtures, the child patterns are stored inside the BASE sub-dictionary, not at
            // the pattern's top level.
            var d = CMDataDictionary.FromData(dictionary["BASE"]);
            List<CDPattern> children = null;
            // With no CHLD cluster, the constructor receives null for the children.
            if (d.ContainsKey("CHLD"))
            {
                var data = d["CHLD"];
                // Recursion through LoadPatterns means nested mixtures load depth-first, and any
                // children that fail to load are already left out.
                children = LoadPatterns(data);
            }
            var mixPattern = new CDMixturePattern(children);

            // An empty serie is created first so LoadBasePattern has something to write into; its
            // points are filled in from the children after all settings are read.
            mixPattern.InternalSerie = GraphModel.AddMixtureSerie("", new List<DataPoint>());
            LoadBasePattern(d, mixPattern);
            mixPattern.MixtureManager.LockOccupancyTotal = dictionary.ReadBoolean("=TOT");
            mixPattern.IsExpanded = dictionary.ReadBoolean("EXP?");
            mixPattern.ShowLabels = dictionary.ReadBoolean("*LBL");
            // The mixture stores its label threshold under XLBL as a percentage, unlike the
            // simulated pattern, which uses LMIN.
            mixPattern.LabelThreshold = 0.01 * dictionary.ReadFloat("XLBL");
            mixPattern.LabelHKL = dictionary.ReadBoolean("HKL?");
            mixPattern.LabelDSpacing = dictionary.ReadBoolean("DSP?");
            mixPattern.LabelTwoTheta = dictionary.ReadBoolean("TTH?");
            mixPattern.LabelPhaseName = dictionary.ReadBoolean("NAM?");
            mixPattern.LabelRelativeIntensity = dictionary.ReadBoolean("INT?");

            // Calculate peaks & profile from children.
            mixPattern.InternalSerie.DataPoints = mixPattern.CalculateProfile(CDPlotSpecs.Instance);

            return mixPattern;
        }

        /// <summary>
        /// Copies the appearance settings shared by all pattern kinds into pattern.InternalSerie,
        /// so the caller must assign that serie first.
        /// </summary>
        private void LoadBasePattern(CMDataDictionary dictionary, CDPattern pattern)
        {
            var serie = pattern.InternalSerie;
            var isCon = dictionary.ReadBoolean("CON?");
            var isCry = dictionary.ReadBoolean("CRY?");
            serie.Name = dictionary.ReadString("TITL");
            pattern.Selected = dictionary.ReadBoolean("SEL?");
            serie.Visible = dictionary.ReadBoolean("VIS?");
            serie.Color = dictionary.ReadLegacyColor("COLR");
            serie.LineStyle = EnumConverter<CMGraphView.LineStyle>.ToEnum(dictionary.ReadChar("LIN#"));
            serie.MarkerStyle = (MarkerStyle)dictionary.ReadChar("MRK#");
            serie.LineWidth = dictionary.ReadFloat("LNSZ");
            serie.MarkerSize = dictionary.ReadFloat("MKSZ");
            serie.Shadow = dictionary.ReadBoolean("SHD?");
            serie.SolidFill = dictionary.ReadBoolean("FLL?");
            serie.Opacity = dictionary.ReadFloat("OPAC");
            serie.LabelAlignment = EnumConverter<CMGraphView.LabelAlignment>.ToEnum(dictionary.ReadChar("LBA#"));
            serie.LabelColor = dictionary.ReadLegacyColor("LBCL");
            serie.RotateLabels = dictionary.ReadBoolean("ROL?");
            serie.ShowLabelArrowHead = dictionary.ReadBoolean("*LAH");
            serie.ShowLabelOutline = dictionary.ReadBoolean("*LOU");
            serie.ShowLabelFrame = dictionary.ReadBoolean("*LFR");
            serie.ShowLabelShadow = dictionary.ReadBoolean("*LSH");
            serie.XOffset = dictionary.ReadFloat("XOFF");
            serie.YOffset = dictionary.ReadFloat("YOFF");
            serie.MixtureFraction = dictionary.ReadFloat("XMIX");
            serie.RelativeScale = dictionary.ReadFloat("RELS");
            // This exception reaches Import's catch, so a CHLD cluster on a non-mixture pattern
            // fails the whole import, not just that pattern.
            if (dictionary.ContainsKey("CHLD") && !(pattern is CDMixturePattern))
                throw new Exception("Cannot add children patterns to non mixture pattern");
        }

        /// <summary>
        /// Returns null when the unit cell data is empty or the sites decode to none. The callers
        /// log this and skip the pattern. Derived cell quantities are computed as soon as the six
        /// cell parameters are known, before symmetry, sites and reflexions are attached.
        /// </summary>
        private CMCrystal LoadCrystalData(CMDataDictionary dictionary)
        {
            var crystal = new CMCrystal();
            crystal.Volume = dictionary.ReadFloat("DVOL");
            crystal.SpaceGroupSymbol = dictionary.ReadString("SPGR");
            crystal.Notes = dictionary.ReadString("NOTE");
            crystal.LatticeType = dictionary.ReadChar("LTYP");
            // The stored vector's X, Y and Z map onto the origin shift's components 1, 2 and 3.
            CMVector oshf = dictionary.ReadVector("OSHF");
            crystal.OriginShift.X1 = oshf.X;
            crystal.OriginShift.X2 = oshf.Y;
            crystal.OriginShift.X3 = oshf.Z;
            crystal.OriginChoice = dictionary.ReadChar("ORG#");
            crystal.HasEllipsoids = dictionary.ReadBoolean("ELL?");
            crystal.MaxIntensity = dictionary.ReadFloat("IMAX");
            crystal.ParticleSize = dictionary.ReadFloat("SIZE");
            crystal.Strain = dictionary.ReadFloat("STRN");
            crystal.IsCentroSymmetric = dictionary.ReadBoolean("CEN?");
            // A zero orientation type skips the whole preferred-orientation block, so those
            // crystal properties keep their default values.
            if (dictionary.ReadInt("POC#") != 0)
            {
                crystal.PreferredOrientationType = (PreferredOrientationType)dictionary.ReadInt("POC#");
                crystal.UsePreferredOrientation = dictionary.ReadBoolean("POC?");
                CMVector vpo = dictionary.ReadVector("POVe");
                crystal.PreferredOrientationVector.X1 = vpo.X; 
                crystal.PreferredOrientationVector.X2 = vpo.Y; 
                crystal.PreferredOrientationVector.X3 = vpo.Z;
                crystal.PreferredOrientationVectorType = (VectorType)dictionary.ReadInt("POV#");
                crystal.PreferredOrientationAmount = dictionary.ReadFloat("POAm");
            }
            var data1 = dictionary["DCEL"];
            // DCEL holds six 4-byte floats in order a, b, c, alpha, beta, gamma, which is 24
            // bytes. A payload that is not empty but shorter than that makes BitConverter throw,
            // and that fails the import.
            if (data1.Length > 0)
            {
                crystal.A = BitConverter.ToSingle(data1, 0);
                crystal.B = BitConverter.ToSingle(data1, 4);
                crystal.C = BitConverter.ToSingle(data1, 8);
                crystal.Alpha = BitConverter.ToSingle(data1, 12);
                crystal.Beta = BitConverter.ToSingle(data1, 16);
                crystal.Gamma = BitConverter.ToSingle(data1, 20);
            }
            else
            {
                Logger.Instance.Warn(String.Format("Invalid or missing unit cell data"));
                return null;
            }

            // Both calculations depend on the cell parameters just assigned.
            crystal.CalculateReciprocalCell();
            crystal.CalculateMetricTensor();

            var data2 = dictionary["GEPS"];
            if (data2.Length > 0)
                crystal.Geps = ReadSymmetryOperators(data2);
            var data3 = dictionary["AUNI"];
            if (data3.Length > 0)
            {
                crystal.SetSites(ReadSites(data3));
                // A site list that is present but has no readable sites rejects the whole crystal.
                if (crystal.Sites.Count == 0)
                    return null;
                // Scattering factors are indexed only after the sites have been set.
                crystal.IndexScatteringFactors();
            }
            var data4 = dictionary["REFS"];
            if (data4.Length > 0)
            {
                // ReadRefs returns null when any reflexion fails, and that null is assigned as it
                // is.
                crystal.Reflexions = ReadRefs(data4);
            }

            return crystal;
        }
        #endregion

        #region Reading binary lists
        /// <summary>
        /// Layout: a one-byte count, so at most 255 operators, then for each operator nine 32-bit
        /// integers for the rotation, row by row, followed by three doubles for the translation.
        /// That is 60 bytes per operator, so a count of 2 takes 121 bytes in total.
        /// </summary>
        private List<CDSymmetryOperator> ReadSymmetryOperators(byte[] data)
        {
            var binaryData = ByteArrayToBinaryReader(data);
            var ops = new List<CDSymmetryOperator>();

            byte count = binaryData.ReadByte();
            for (int i = 0; i < count; i++)
            {
                var op = new CDSymmetryOperator();

                var rotation = new CMIntMatrix();
                rotation.Matrix[(int)MatrixAxis.XAxis, 0] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.XAxis, 1] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.XAxis, 2] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.YAxis, 0] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.YAxis, 1] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.YAxis, 2] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.ZAxis, 0] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.ZAxis, 1] = binaryData.ReadInt32();
                rotation.Matrix[(int)MatrixAxis.ZAxis, 2] = binaryData.ReadInt32();

                var translation = new CMVector(binaryData.ReadDouble(), binaryData.ReadDouble(), binaryData.ReadDouble());

                op.Rotation = rotation;
                op.Transformation = translation;
                ops.Add(op);
            }

            return ops;
        }

        /// <summary>
        /// Sites are read until the payload ends, not by the leading count. Each site holds
        /// length-prefixed occupants, a lock flag, a label, three float coordinates, a counted atom
        /// list, an include flag and an optional thermal block.
        /// </summary>
        private List<CDSite> ReadSites(byte[] data)
        {
            var binaryData = ByteArrayToBinaryReader(data);
            var sites = new List<CDSite>();

            uint count = binaryData.ReadUInt32();
            while (binaryData.BaseStream.Position < binaryData.BaseStream.Length)
            {
                var site = new CDSite();

                // One byte caps a site at 255 stored occupants before filtering.
                byte occCount = binaryData.ReadByte();
                var occs = new List<CDSiteOccupant>();
                for (int n = 0; n < occCount; n++)
                {
                    // The length byte counts characters for ReadChars, not raw bytes.
                    string symbol = new String(binaryData.ReadChars(binaryData.ReadByte()));
                    float occ = binaryData.ReadSingle();
                    CDSiteOccupant occupant = new CDSiteOccupant(symbol, occ);
                    // Occupants with an empty symbol or an occupancy of 1e-05 or less are dropped,
                    // even though their bytes were consumed.
                    if (!String.IsNullOrEmpty(occupant.Symbol) && occupant.Occupancy > 1e-05)
                        occs.Add(occupant);
                }
                site.Occupants = occs;
                site.LockOccupancyTotal = binaryData.ReadBoolean();

                site.Label = new String(binaryData.ReadChars(binaryData.ReadByte()));
                site.X = binaryData.ReadSingle();
                site.Y = binaryData.ReadSingle();
                site.Z = binaryData.ReadSingle();

                var atoms = new List<CDAtom>();
                uint atomCount = binaryData.ReadUInt32();
                // Each atom is three consecutive floats passed to the CDAtom constructor.
                for (int t = 0; t < atomCount; t++)
                {
                    var atom = new CDAtom(binaryData.ReadSingle(), binaryData.ReadSingle(), binaryData.ReadSingle());
                    atoms.Add(atom);
                }
                site.Atoms = atoms;

                site.Include = binaryData.ReadBoolean();

                // The thermal block is present only when this flag is true. Otherwise the site's
                // ThermalEllipsoid is not set here.
                if (binaryData.ReadBoolean())
                {
                    CDThermalEllipsoid ellipse = null;
                    float iso = binaryData.ReadSingle();
                    bool isAni = binaryData.ReadBoolean();
                    // An anisotropic block stores nine doubles, row by row, after the isotropic
                    // value. An isotropic block stores only that value.
                    if (isAni)
                    {
                        var matrix = new CMMatrix();
                        matrix.Matrix[(int)MatrixAxis.XAxis, 0] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.XAxis, 1] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.XAxis, 2] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.YAxis, 0] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.YAxis, 1] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.YAxis, 2] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.ZAxis, 0] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.ZAxis, 1] = binaryData.ReadDouble();
                        matrix.Matrix[(int)MatrixAxis.ZAxis, 2] = binaryData.ReadDouble();
                        ellipse = CDAnisotropicThermalEllipsoid.Create(matrix);
                        // The isotropic value is also kept on the anisotropic ellipsoid.
                        ellipse.UIso = iso;
                    }
                    else
                    {
                        ellipse = CDThermalEllipsoid.CreateUIso(iso);
                    }
                    site.ThermalEllipsoid = ellipse;
                }
            
                sites.Add(site);
            }

            return sites;
        }

        /// <summary>
        /// Reads a 32-bit count followed by that many fixed-size records. If any single record
        /// comes back null, the error is logged with its 1-based position, for example "3 of 10",
        /// and the whole list is discarded.
        /// </summary>
        private List<CDReflexion> ReadRefs(byte[] data)
        {
            var binaryData = ByteArrayToBinaryReader(data);
            var refs = new List<CDReflexion>();

            uint count = binaryData.ReadUInt32();
            for (int i = 0; i < count; i++)
            {
                var refl = ReadReflexion(binaryData);
                if (refl == null)
                {
                    Logger.Instance.ErrorFormat("Error loading reflexion {0} of {1}", 1 + i, count);
                    return null;
                }
                refs.Add(refl);
            }

            return refs;
        }

        /// <summary>
        /// Each record is five 32-bit integers followed by nine floats, 56 bytes in all. The field
        /// order must match the writer exactly, because nothing in the data marks the boundaries.
        /// </summary>
        private CDReflexion ReadReflexion(BinaryReader binaryData)
        {
            var r = new CDReflexion();
            r.H = binaryData.ReadInt32();
            r.K = binaryData.ReadInt32();
            r.L = binaryData.ReadInt32();
            r.Multiplicity = binaryData.ReadInt32();
            // The fifth integer is read only to advance past it, which keeps the following floats
            // aligned.
            var dumxref = binaryData.ReadInt32();
            r.DSpacing = binaryData.ReadSingle();
            r.TwoTheta = binaryData.ReadSingle();
            r.Intensity = binaryData.ReadSingle();
            // A NaN intensity becomes 0 so it does not carry into later calculations.
            if (double.IsNaN(r.Intensity))
                r.Intensity = 0;
            
            r.RelativeIntensity = binaryData.ReadSingle();
            r.PhaseAngle = binaryData.ReadSingle();
            r.FReal = binaryData.ReadSingle();
            r.FImag = binaryData.ReadSingle();
            r.LorentzPol = binaryData.ReadSingle();
            r.HalfWidth = binaryData.ReadSingle();

            return r;
        }

        /// <summary>
        /// Each node is six doubles, 48 bytes: anchor x and y, then left handle x and y, then right
        /// handle x and y, with every point unselected. The loop stops at the count or at the end
        /// of data, whichever comes first.
        /// </summary>
        private List<CMBackgroundNode> BackgroundNodes(byte[] data)
        {
            if (data == null)
                return null;

            var binaryData = ByteArrayToBinaryReader(data);
            uint count = binaryData.ReadUInt32();
            var nodes = new List<CMBackgroundNode>();
            // Stopping at the end of data lets a short list load as fewer nodes, but data that
            // ends partway through a node still throws on the next read.
            for (int i = 0; i < count && binaryData.BaseStream.Position < binaryData.BaseStream.Length; i++)
            {
                var node = new CMBackgroundNode();
                node.Anchor = new CMBackgroundNodePoint
                {
                    DataPoint = new DataPoint(binaryData.ReadDouble(), binaryData.ReadDouble()),
                    Selected = false
                };
                node.LeftHandle = new CMBackgroundNodePoint
                {
                    DataPoint = new DataPoint(binaryData.ReadDouble(), binaryData.ReadDouble()),
                    Selected = false
                };
                node.RightHandle = new CMBackgroundNodePoint
                {
                    DataPoint = new DataPoint(binaryData.ReadDouble(), binaryData.ReadDouble()),
                    Selected = false
                };
                nodes.Add(node);
            }
            // A zero count gives null rather than an empty list, the same result as null input.
            if (count > 0)
                return nodes;
            return null;
        }
        #endregion

        #region Data type converters
        /// <summary>
        /// The leading integer is used only to decide whether to check the order; points are read
        /// until the data ends. If the first X is greater than the last, all points are sorted into
        /// ascending X. For example, X values 40, 30 and 20 become 20, 30 and 40.
        /// </summary>
        private IEnumerable<DataPoint> ReadPoints(byte[] data)
        {
            var points = new List<DataPoint>();
            var binaryData = ByteArrayToBinaryReader(data);
            int pointCount = binaryData.ReadInt32();
            
            while (binaryData.BaseStream.Position < binaryData.BaseStream.Length)
            {
                double x = binaryData.ReadDouble();
                double y = binaryData.ReadDouble();
                points.Add(new CymeTec.DataPoint(x, y));
            }

            // Only the first and last points are compared, so a list that is unordered in the
            // middle but ascending at its ends is left unsorted.
            if (pointCount > 2)
            {
                var d1 = points.First();
                var d2 = points.Last();
                if (d1.X > d2.X)
                {
                    // The warning goes to the user-visible window log, not the internal logger,
                    // because the fix needs the user to save the file again.
                    WindowLog.Instance.ErrorFormat("Observed dataset saved in reverse order - will sort values; please remember to re-save this file!");
                    points = points.OrderBy((CymeTec.DataPoint p) => p.X).ToList();
                }
            }

            return points;
        }
        #endregion

        /// <summary>
        /// Wraps a payload in its own reader, so each list decoder reads its own bytes
        /// independently of the outer session reader.
        /// </summary>
        private static BinaryReader ByteArrayToBinaryReader(byte[] data)
        {
            var dataFile = new BinaryReader(new System.IO.MemoryStream(data));
            dataFile.BaseStream.Position = 0;
            return dataFile;
        }
    }
}
