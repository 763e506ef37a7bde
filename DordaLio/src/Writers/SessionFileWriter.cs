/*
 * Turns the open patterns and the window, graph and simulation settings into one session document
 * and writes it to a stream. Write gathers four top-level records, each built by its own method,
 * into a Records buffer, and only then copies the finished bytes out and closes the stream. Every
 * nested value is itself a Records dictionary or a raw block from Binary. So each level is a byte
 * array whose length is known before the parent record's length prefix goes out. Window and plot
 * settings come from shared singletons and from the graph model given to the constructor, and
 * mixtures recurse through their children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using CMGraphView.Model;
using CymeTec;
using DordaLio.Files;
using DordaLio.Model;

namespace DordaLio.Writers
{
    /// <summary>
    /// Writes a session document in the format that CD6DocumentImporter reads: the records FVER,
    /// WINS (window state), PLOT (graph and simulation settings) and PATS (the patterns), each a
    /// 4-character tag, an Int32 length and that many bytes, then STOP. Numbers are little-endian.
    /// </summary>
    public class SessionFileWriter : SessionFile
    {
        /// <summary>
        /// Source of the font, axis, colour and display settings written to PLOT; it is set once by
        /// the constructor and only read afterwards.
        /// </summary>
        private readonly CMIGraphModel GraphModel;

        public SessionFileWriter(CMIGraphModel graphModel)
        {
            GraphModel = graphModel;
        }

        /// <summary>Writes the document of the patterns to the stream, and closes it.</summary>
        public void Write(Stream stream, IEnumerable<CDPattern> patterns)
        {
            // The whole document is assembled in memory before the stream is touched, so if
            // building any record throws, nothing is written. STOP carries an empty value: its tag
            // and a zero length, 8 bytes in all.
            var document = new Records()
                .Add("FVER", BitConverter.GetBytes(FileFormatVersion))
                .Add("WINS", WindowState())
                .Add("PLOT", Plot())
                .Add("PATS", PatternsData(patterns))
                .Add("STOP", new byte[0]);
            // The stream passed in is closed here, so the caller cannot write to it after Write
            // returns.
            using (stream)
            {
                var data = document.ToArray();
                stream.Write(data, 0, data.Length);
            }
        }

        private static byte[] WindowState()
        {
            // This method is static: it reads only the CDWindowState singleton and its static
            // panel list, never the graph model. Bools take one byte each, floats four, and RECT
            // four doubles (32 bytes). VPAN lists only the titles of expanded inspector panels;
            // collapsed ones are left out.
            var state = CDWindowState.Instance;
            return new Records()
                .Add("*PAT", state.ShowSidebar)
                .Add("*PRM", state.ShowInspector)
                .Add("*REF", state.ShowReflexions)
                .Add("PATW", (float)state.PatternsListWidth.Value)
                .Add("REFH", (float)state.ReflexionsListRelativeHeight)
                .Add("RECT", new Rect(state.Left, state.Top, state.Width, state.Height))
                .Add("ITab", state.InspectorTabChoice)
                .Add("VPAN", CDWindowState.InspectorPanels.Where(p => p.IsExpanded).Select(p => p.Title))
                .ToArray();
        }

        /// <summary>
        /// PLOT holds the graph model's settings and the plot specs' simulation settings in one
        /// dictionary. Doubles are narrowed to float, so they keep about seven significant digits.
        /// Enums are cast to byte, one byte each.
        /// </summary>
        private byte[] Plot()
        {
            var ps = CDPlotSpecs.Instance;
            // Values written without a cast, such as RMIN, RMAX, MAXR and NPTS, go through the Add
            // overload of their own declared type. Changing the type of such a property therefore
            // changes the bytes of its record.
            var plot = new Records()
                .Add("TXCL", GraphModel.FontColor)
                .Add("TXNM", GraphModel.FontFamily)
                .Add("TXSZ", (float)GraphModel.FontSize)
                .Add("XLBL", GraphModel.XAxisFormat.Label)
                .Add("XUni", GraphModel.XAxisFormat.Units)
                .Add("YLBL", GraphModel.YAxisFormat.Label)
                .Add("TITL", GraphModel.Title)
                .Add("GRCL", GraphModel.GridLinesColor)
                .Add("RUCL", GraphModel.RulerColor)
                .Add("GBCL", GraphModel.SolidFillColor)
                .Add("*TIP", GraphModel.ShowPeakTips)
                .Add("*CUR", GraphModel.ShowCursor)
                .Add("*RUL", GraphModel.ShowRuler)
                .Add("*LOU", GraphModel.ShowLoupe)
                .Add("*GRD", GraphModel.ShowGridLines)
                .Add("*LGD", GraphModel.ShowLegend)
                .Add("*TIT", GraphModel.ShowTitle)
                .Add("*GBk", GraphModel.UseSolidFill)
                .Add("LOG?", GraphModel.UseLogScale)
                .Add("FLM?", GraphModel.FilmMode)
                .Add("FLM#", (byte)GraphModel.FilmType)
                .Add("FLMG", (float)GraphModel.FilmGamma)
                .Add("XCUR", (float)GraphModel.CursorPosition)
                .Add("RMIN", GraphModel.MinRulerPos)
                .Add("RMAX", GraphModel.MaxRulerPos)
                .Add("LUMg", (float)GraphModel.LoupeMagnification)
                .Add("YMIN", (float)GraphModel.YAxisFormat.Min)
                .Add("YMAX", (float)GraphModel.YAxisFormat.Max)
                .Add("!OVL", GraphModel.HideOverlappingLabels)
                .Add("SIM#", (byte)ps.SimulationType)
                .Add("PRO#", (byte)ps.ProfileType)
                .Add("AXS#", (byte)ps.AxisType)
                .Add("XMIN", (float)ps.XMin)
                .Add("XMAX", (float)ps.XMax)
                .Add("LMIN", (float)ps.XMinLimit)
                .Add("LMAX", (float)ps.XMaxLimit)
                .Add("FTTH", (float)ps.PeakWidthTTH)
                .Add("MON?", ps.Monochromatic)
                .Add("LAM1", (float)ps.Lambda)
                .Add("LAM2", (float)ps.Lambda2)
                .Add("LAMR", (float)ps.LambdaRatio)
                .Add("FTEM", (float)ps.PeakWidthTEM)
                .Add("eLAM", (float)ps.LambdaTEM)
                .Add("DMIN", (float)ps.DMin)
                .Add("MAX?", ps.RestrictNumReflexions)
                .Add("MAXR", ps.MaxNumReflexions)
                .Add("NPTS", ps.NumProfilePoints)
                .Add("TEDX", (float)ps.ThetaEDX)
                .Add("FEDX", (float)ps.PeakWidthEDX)
                .Add("TTOF", (float)ps.ThetaTOF)
                .Add("DTOF", (float)ps.DistanceTOF)
                .Add("RTOF", (float)ps.ResolutionTOF)
                .Add("PETA", (float)ps.Eta);
            // LUPt is written only when the loupe has a position, so a document saved without one
            // simply lacks the record.
            if (GraphModel.LoupePosition.HasValue)
            {
                plot.Add("LUPt", GraphModel.LoupePosition.Value);
            }
            return plot.ToArray();
        }

        /// <summary>Each pattern as an Int32 length and its records; a mixture holds its children the same way.</summary>
        private static byte[] PatternsData(IEnumerable<CDPattern> patterns)
        {
            // No pattern count is written; the patterns follow one another, each behind its 4-byte
            // Int32 length. Two patterns of 100 and 60 bytes give a value of 4 + 100 + 4 + 60 =
            // 168 bytes.
            var data = new MemoryStream();
            foreach (var pattern in patterns)
            {
                // The pattern's records are built completely first because their length must
                // precede them.
                var bytes = PatternData(pattern).ToArray();
                data.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                data.Write(bytes, 0, bytes.Length);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Every pattern ends with a BASE record holding the series settings shared by all kinds.
        /// The records of its own kind come before BASE, starting with a TYPE string. A pattern of
        /// none of the three kinds below gets BASE alone.
        /// </summary>
        private static Records PatternData(CDPattern pattern)
        {
            var d = new Records();
            // Built before the switch so that the mixture case can still add its CHLD record
            // before basePattern is serialised at the end.
            var basePattern = BaseData(pattern);
            switch (pattern)
            {
                // Observed points go into PNTS in the PointsData layout, followed by the smoothing
                // and background settings of the observed series.
                case CDObservedPattern observed:
                    var serie = observed.InternalObservedSerie;
                    d.Add("TYPE", "Obs")
                        .Add("PNTS", PointsData(serie.DataPoints))
                        .Add("ASYS", serie.AutoSetYScale)
                        .Add("SMTH", serie.SmoothData)
                        .Add("SMRD", serie.SmoothRadius)
                        .Add("RMBK", serie.StripBackground)
                        .Add("BKCL", serie.BackgroundColor)
                        .Add("BKL#", (byte)serie.BackgroundLineStyle)
                        .Add("BKLW", (float)serie.BackgroundLineWidth)
                        .Add("*BkS", serie.BackgroundShadow);
                    // Background nodes are written only when the series has a background; ToList
                    // gives BackgroundNodesData the count it writes first.
                    if (serie.HasBackground)
                    {
                        d.Add("BNOD", BackgroundNodesData(serie.BackgroundNodes.ToList()));
                    }
                    break;
                case CDCrystalPattern crystal:
                    // The crystal is nested whole as the CRYS record built by CrystalData.
                    d.Add("TYPE", "Sim")
                        .Add("CRYS", CrystalData(crystal.Crystal))
                        .Add("*OVL", crystal.InternalSerie.ShowOverlay)
                        .Add("OVCL", crystal.InternalSerie.OverlayColor)
                        .Add("OVL#", (byte)crystal.InternalSerie.OverlayStyle)
                        .Add("OVLW", (float)crystal.InternalSerie.OverlayWidth);
                    // Crystal and mixture patterns store the label threshold under different tags,
                    // so LabelsData takes the tag as an argument.
                    LabelsData(d, "LMIN", pattern);
                    break;
                case CDMixturePattern mixture:
                    // Children are written by PatternsData inside this mixture's BASE record, not
                    // beside it in PATS. Each level of nesting therefore adds another list of
                    // length-prefixed patterns.
                    basePattern.Add("CHLD", PatternsData(mixture.Children));
                    d.Add("TYPE", "Mix")
                        .Add("=TOT", mixture.MixtureManager.LockOccupancyTotal)
                        .Add("EXP?", mixture.IsExpanded);
                    LabelsData(d, "XLBL", pattern);
                    break;
            }
            // BASE is added last, after the case above has had its chance to extend basePattern.
            return d.Add("BASE", basePattern.ToArray());
        }

        /// <summary>The label settings; the threshold as a percentage.</summary>
        private static void LabelsData(Records d, string thresholdTag, CDPattern pattern)
        {
            // The threshold is stored times 100 as a float, so a fraction of 0.05 is written as 5.
            d.Add("*LBL", pattern.ShowLabels)
                .Add(thresholdTag, (float)(100 * pattern.LabelThreshold))
                .Add("HKL?", pattern.LabelHKL)
                .Add("DSP?", pattern.LabelDSpacing)
                .Add("TTH?", pattern.LabelTwoTheta)
                .Add("NAM?", pattern.LabelPhaseName)
                .Add("INT?", pattern.LabelRelativeIntensity);
        }

        /// <summary>
        /// The style settings of the pattern's series, returned as an open Records dictionary so
        /// that PatternData can still add CHLD. Enum styles take one byte each; sizes, offsets and
        /// fractions are floats.
        /// </summary>
        private static Records BaseData(CDPattern pattern)
        {
            var serie = pattern.InternalSerie;
            return new Records()
                .Add("TITL", serie.Name)
                .Add("SEL?", pattern.Selected)
                .Add("VIS?", serie.Visible)
                .Add("COLR", serie.Color)
                .Add("LIN#", (byte)serie.LineStyle)
                .Add("MRK#", (byte)serie.MarkerStyle)
                .Add("LNSZ", (float)serie.LineWidth)
                .Add("MKSZ", (float)serie.MarkerSize)
                .Add("SHD?", serie.Shadow)
                .Add("FLL?", serie.SolidFill)
                .Add("OPAC", (float)serie.Opacity)
                .Add("LBA#", (byte)serie.LabelAlignment)
                .Add("LBCL", serie.LabelColor)
                .Add("ROL?", serie.RotateLabels)
                .Add("*LAH", serie.ShowLabelArrowHead)
                .Add("*LOU", serie.ShowLabelOutline)
                .Add("*LFR", serie.ShowLabelFrame)
                .Add("*LSH", serie.ShowLabelShadow)
                .Add("XOFF", (float)serie.XOffset)
                .Add("YOFF", (float)serie.YOffset)
                .Add("XMIX", (float)serie.MixtureFraction)
                .Add("RELS", (float)serie.RelativeScale);
        }

        /// <summary>An Int32 count, then x and y of each point as doubles.</summary>
        public static byte[] PointsData(IList<DataPoint> points)
        {
            // The count is an Int32 from IList.Count. Each point then adds X followed by Y, which
            // BinaryWriter writes in little-endian order.
            return Binary(w =>
            {
                w.Write(points.Count);
                foreach (var p in points)
                {
                    w.Write(p.X);
                    w.Write(p.Y);
                }
            });
        }

        /// <summary>
        /// A UInt32 node count comes first. Each node then gives its anchor, left handle and right
        /// handle in that fixed order, each as X then Y, six values per node.
        /// </summary>
        private static byte[] BackgroundNodesData(IList<CMBackgroundNode> nodes)
        {
            return Binary(w =>
            {
                w.Write((uint)nodes.Count);
                foreach (var node in nodes)
                {
                    foreach (var p in new[] { node.Anchor, node.LeftHandle, node.RightHandle })
                    {
                        w.Write(p.DataPoint.X);
                        w.Write(p.DataPoint.Y);
                    }
                }
            });
        }

        /// <summary>The CRYS record of a crystal: its cell, symmetry, sites and reflexions.</summary>
        public static byte[] CrystalData(CMCrystal crystal)
        {
            // Null space-group symbols and notes become empty strings, written as zero-length
            // records. The cell is one DCEL block of six floats (a, b, c, then alpha, beta,
            // gamma), 24 bytes. POC# and POV# are four-byte Int32 values, unlike the other enums,
            // which take one byte.
            var d = new Records()
                .Add("DVOL", (float)crystal.Volume)
                .Add("SPGR", crystal.SpaceGroupSymbol ?? string.Empty)
                .Add("NOTE", crystal.Notes ?? string.Empty)
                .Add("LTYP", (byte)crystal.LatticeType)
                .Add("OSHF", crystal.OriginShift)
                .Add("ORG#", (byte)crystal.OriginChoice)
                .Add("ELL?", crystal.HasEllipsoids)
                .Add("IMAX", (float)crystal.MaxIntensity)
                .Add("SIZE", (float)crystal.ParticleSize)
                .Add("STRN", (float)crystal.Strain)
                .Add("CEN?", crystal.IsCentroSymmetric)
                .Add("POC#", (int)crystal.PreferredOrientationType)
                .Add("POC?", crystal.UsePreferredOrientation)
                .Add("POVe", crystal.PreferredOrientationVector)
                .Add("POV#", (int)crystal.PreferredOrientationVectorType)
                .Add("POAm", (float)crystal.PreferredOrientationAmount)
                .Add("DCEL", Binary(w => { foreach (var v in new[] { crystal.A, crystal.B, crystal.C, crystal.Alpha, crystal.Beta, crystal.Gamma }) w.Write((float)v); }))
                .Add("GEPS", Binary(w => WriteSymmetryOperators(w, crystal.Geps ?? new List<CDSymmetryOperator>())))
                .Add("AUNI", Binary(w => WriteSites(w, crystal.Sites ?? (IList<CDSite>)new List<CDSite>())));
            // REFS is left out when the crystal has no reflexion list. Missing operators and sites
            // are still written, as GEPS and AUNI blocks that hold a zero count.
            if (crystal.Reflexions != null)
            {
                d.Add("REFS", Binary(w => WriteReflexions(w, crystal.Reflexions)));
            }
            return d.ToArray();
        }

        /// <summary>
        /// The operator count is a single byte, so it holds 0 to 255. Each operator is its 3 × 3
        /// rotation in row order, where index i gives row i / 3 and column i % 3 (i = 5 is row 1,
        /// column 2). Its translation X, Y, Z follows.
        /// </summary>
        private static void WriteSymmetryOperators(BinaryWriter w, IList<CDSymmetryOperator> ops)
        {
            w.Write((byte)ops.Count);
            foreach (var op in ops)
            {
                for (int i = 0; i < 9; i++)
                {
                    w.Write(op.Rotation.Matrix[i / 3, i % 3]);
                }
                w.Write(op.Transformation.X);
                w.Write(op.Transformation.Y);
                w.Write(op.Transformation.Z);
            }
        }

        /// <summary>
        /// Sites carry no length of their own, so their fields must be read in exactly this order:
        /// occupants, lock flag, label, position, atoms, include flag, thermal data.
        /// </summary>
        private static void WriteSites(BinaryWriter w, IList<CDSite> sites)
        {
            w.Write((uint)sites.Count);
            foreach (var site in sites)
            {
                // One byte counts the occupants; each is its symbol as a short string and its
                // occupancy as a float.
                w.Write((byte)site.Occupants.Count);
                foreach (var occupant in site.Occupants)
                {
                    WriteShortString(w, occupant.Symbol);
                    w.Write((float)occupant.Occupancy);
                }
                w.Write(site.LockOccupancyTotal);
                WriteShortString(w, site.Label ?? string.Empty);
                w.Write((float)site.X);
                w.Write((float)site.Y);
                w.Write((float)site.Z);
                // A null atom list is written as a zero count followed by no positions.
                var atoms = site.Atoms ?? new List<CDAtom>();
                w.Write((uint)atoms.Count);
                foreach (var atom in atoms)
                {
                    w.Write((float)atom.X);
                    w.Write((float)atom.Y);
                    w.Write((float)atom.Z);
                }
                w.Write(site.Include);
                // A flag tells whether thermal data follows. When it does, UIso comes first, then
                // a second flag for the anisotropic case, and only with that flag set the nine
                // matrix values in row order.
                w.Write(site.ThermalEllipsoid != null);
                if (site.ThermalEllipsoid != null)
                {
                    w.Write((float)site.ThermalEllipsoid.UIso);
                    var anisotropic = site.ThermalEllipsoid as CDAnisotropicThermalEllipsoid;
                    w.Write(anisotropic != null);
                    if (anisotropic != null)
                    {
                        for (int i = 0; i < 9; i++)
                        {
                            w.Write(anisotropic.BAni.Matrix[i / 3, i % 3]);
                        }
                    }
                }
            }
        }

        /// <summary>A one-byte count of characters, then the characters.</summary>
        private static void WriteShortString(BinaryWriter w, string s)
        {
            // The one-byte prefix is the string's character count. The characters then go through
            // the writer's encoding, which for a writer made by Binary is UTF-8. An ASCII label
            // such as "Cl1" therefore takes 1 + 3 = 4 bytes.
            w.Write((byte)s.Length);
            w.Write(s.ToCharArray());
        }

        private static void WriteReflexions(BinaryWriter w, IList<CDReflexion> reflexions)
        {
            // A UInt32 count comes first. Each reflexion then gives five index values (h, k, l,
            // multiplicity, N) through the overload of their own type, and nine values narrowed to
            // float, 36 bytes.
            w.Write((uint)reflexions.Count);
            foreach (var r in reflexions)
            {
                foreach (var i in new[] { r.H, r.K, r.L, r.Multiplicity, r.N })
                {
                    w.Write(i);
                }
                foreach (var v in new[] { r.DSpacing, r.TwoTheta, r.Intensity, r.RelativeIntensity, r.PhaseAngle, r.FReal, r.FImag, r.LorentzPol, r.HalfWidth })
                {
                    w.Write((float)v);
                }
            }
        }

        /// <summary>
        /// The writer is disposed before ToArray, which flushes anything it buffered;
        /// MemoryStream.ToArray still returns the bytes after the stream has been closed.
        /// </summary>
        private static byte[] Binary(Action<BinaryWriter> write)
        {
            var data = new MemoryStream();
            using (var w = new BinaryWriter(data))
            {
                write(w);
            }
            return data.ToArray();
        }

        /// <summary>The records of one dictionary, as CMDataDictionary.FromData reads them back.</summary>
        public class Records
        {
            /// <summary>
            /// Records are appended in the order Add is called. Nothing sorts or deduplicates tags,
            /// so adding a tag twice writes two records.
            /// </summary>
            private readonly MemoryStream Data = new MemoryStream();

            /// <summary>
            /// The tag must be four ASCII characters, of which four bytes are written, and the
            /// length prefix is a four-byte Int32 from BitConverter. For example, Add("MON?", true)
            /// appends 4 + 4 + 1 = 9 bytes. Add returns the same instance, so calls chain.
            /// </summary>
            public Records Add(string tag, byte[] value)
            {
                Data.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
                Data.Write(BitConverter.GetBytes(value.Length), 0, 4);
                Data.Write(value, 0, value.Length);
                return this;
            }

            /// <summary>
            /// Each overload turns its value into bytes and passes them to the byte-array Add: a
            /// bool is one byte, and an int, uint or float four.
            /// </summary>
            public Records Add(string tag, bool value) => Add(tag, BitConverter.GetBytes(value));
            public Records Add(string tag, byte value) => Add(tag, new[] { value });
            public Records Add(string tag, int value) => Add(tag, BitConverter.GetBytes(value));
            public Records Add(string tag, uint value) => Add(tag, BitConverter.GetBytes(value));
            public Records Add(string tag, float value) => Add(tag, BitConverter.GetBytes(value));
            /// <summary>
            /// A null string is written as an empty record: the tag and a zero length, eight bytes
            /// in all.
            /// </summary>
            public Records Add(string tag, string value) => Add(tag, Encoding.UTF8.GetBytes(value ?? string.Empty));
            /// <summary>
            /// Point and Rect hold doubles, so their values take 16 and 32 bytes.
            /// </summary>
            public Records Add(string tag, Point value) => Add(tag, Binary(w => { w.Write(value.X); w.Write(value.Y); }));
            public Records Add(string tag, Rect value) => Add(tag, Binary(w => { w.Write(value.X); w.Write(value.Y); w.Write(value.Width); w.Write(value.Height); }));
            public Records Add(string tag, CMVector value) => Add(tag, Binary(w => { w.Write(value.X); w.Write(value.Y); w.Write(value.Z); }));

            /// <summary>The colour as four floats r, g, b, a from 0 to 1, as ReadLegacyColor reads them.</summary>
            public Records Add(string tag, Color value) => Add(tag, Binary(w => { foreach (var c in new[] { value.R, value.G, value.B, value.A }) w.Write(c / 255f); }));

            /// <summary>A UInt32 count, then each string as a UInt32 byte length and its UTF-8 bytes.</summary>
            public Records Add(string tag, IEnumerable<string> values)
            {
                // The strings are encoded once up front, so the count and each length written
                // below match the bytes. For example, ["Peaks"] gives 4 + 4 + 5 = 13 bytes.
                var strings = values.Select(Encoding.UTF8.GetBytes).ToList();
                return Add(tag, Binary(w =>
                {
                    w.Write((uint)strings.Count);
                    foreach (var s in strings)
                    {
                        w.Write((uint)s.Length);
                        // Write(byte[]) writes the raw bytes with no prefix of its own, which is
                        // why the length is written just before.
                        w.Write(s);
                    }
                }));
            }

            /// <summary>
            /// Copies the bytes appended so far; the buffer stays open, so further Adds may follow.
            /// </summary>
            public byte[] ToArray() => Data.ToArray();
        }
    }
}
