using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using CymeTec;
using DordaLio.ViewModel;

namespace DordaLio.Model
{
    /// <summary>
    /// A crystal structure: its unit cell, its symmetry, the sites of its asymmetric unit with the
    /// atoms they generate, and the sample parameters of its simulated pattern.
    /// </summary>
    [Serializable]
    public partial class CMCrystal : ICloneable
    {
        /// <summary>Avogadro's number, per mole.</summary>
        private const double Avogadro = 6.02214076e23;

        /// <summary>Tolerance below which two fractional positions are the same.</summary>
        private const double PositionTolerance = 1e-4;

        /// <summary>The cell as first calculated, which RestoreOriginalCell brings back.</summary>
        private double[] originalCell;

        /// <summary>Initializes a new, empty crystal in P 1.</summary>
        public CMCrystal()
        {
            LatticeType = 'P';
            OriginShift = new CMVector();
            Geps = new List<CDSymmetryOperator>();
            Sites = new ReadOnlyCollection<CDSite>(new List<CDSite>());
            DirectMetricTensor = new CMMatrix();
            ReciprocalMetricTensor = new CMMatrix();
            PreferredOrientationType = PreferredOrientationType.Plates;
            PreferredOrientationVector = new CMVector(0, 0, 1);
            PreferredOrientationVectorType = VectorType.PlaneNormal;
            Notes = string.Empty;
        }

        #region Cell

        /// <summary>Gets or sets the cell edge a, in ångström.</summary>
        public double A { get; set; }

        /// <summary>Gets or sets the cell edge b, in ångström.</summary>
        public double B { get; set; }

        /// <summary>Gets or sets the cell edge c, in ångström.</summary>
        public double C { get; set; }

        /// <summary>Gets or sets the cell angle α, in degrees.</summary>
        public double Alpha { get; set; }

        /// <summary>Gets or sets the cell angle β, in degrees.</summary>
        public double Beta { get; set; }

        /// <summary>Gets or sets the cell angle γ, in degrees.</summary>
        public double Gamma { get; set; }

        /// <summary>Gets or sets the reciprocal cell edge a*, in inverse ångström.</summary>
        public double AStar { get; set; }

        /// <summary>Gets or sets the reciprocal cell edge b*.</summary>
        public double BStar { get; set; }

        /// <summary>Gets or sets the reciprocal cell edge c*.</summary>
        public double CStar { get; set; }

        /// <summary>Gets or sets the reciprocal cell angle α*, in degrees.</summary>
        public double AlphaStar { get; set; }

        /// <summary>Gets or sets the reciprocal cell angle β*, in degrees.</summary>
        public double BetaStar { get; set; }

        /// <summary>Gets or sets the reciprocal cell angle γ*, in degrees.</summary>
        public double GammaStar { get; set; }

        /// <summary>Gets or sets the cell volume, in cubic ångström.</summary>
        public double Volume { get; set; }

        /// <summary>Gets or sets the density, in kg/m³.</summary>
        public double Density { get; set; }

        /// <summary>Gets or sets the direct metric tensor G.</summary>
        public CMMatrix DirectMetricTensor { get; set; }

        /// <summary>Gets or sets the reciprocal metric tensor G*, with 1/d² = hᵀG*h.</summary>
        public CMMatrix ReciprocalMetricTensor { get; set; }

        /// <summary>The volume of a cell.</summary>
        public static double CellVolume(double a, double b, double c, double alpha, double beta, double gamma)
        {
            double ca = Math.Cos(alpha.DegreesToRadians());
            double cb = Math.Cos(beta.DegreesToRadians());
            double cg = Math.Cos(gamma.DegreesToRadians());
            return a * b * c * Math.Sqrt(Math.Max(0, 1 - ca * ca - cb * cb - cg * cg + 2 * ca * cb * cg));
        }

        /// <summary>Calculates the volume, the reciprocal cell and both metric tensors from the direct cell.</summary>
        public void CalculateReciprocalCell()
        {
            double ca = Math.Cos(Alpha.DegreesToRadians()), sa = Math.Sin(Alpha.DegreesToRadians());
            double cb = Math.Cos(Beta.DegreesToRadians()), sb = Math.Sin(Beta.DegreesToRadians());
            double cg = Math.Cos(Gamma.DegreesToRadians()), sg = Math.Sin(Gamma.DegreesToRadians());
            Volume = CellVolume(A, B, C, Alpha, Beta, Gamma);
            AStar = B * C * sa / Volume;
            BStar = A * C * sb / Volume;
            CStar = A * B * sg / Volume;
            AlphaStar = MathExtension.RadToDeg * Math.Acos((cb * cg - ca) / (sb * sg));
            BetaStar = MathExtension.RadToDeg * Math.Acos((ca * cg - cb) / (sa * sg));
            GammaStar = MathExtension.RadToDeg * Math.Acos((ca * cb - cg) / (sa * sb));
            CalculateMetricTensor();
        }

        /// <summary>Calculates both metric tensors from the direct and reciprocal cells.</summary>
        public void CalculateMetricTensor()
        {
            DirectMetricTensor = MetricTensor(A, B, C, Alpha, Beta, Gamma);
            ReciprocalMetricTensor = MetricTensor(AStar, BStar, CStar, AlphaStar, BetaStar, GammaStar);
            if (originalCell == null)
            {
                originalCell = new[] { A, B, C, Alpha, Beta, Gamma };
            }
        }

        /// <summary>Brings back the cell as it was first calculated, before any edit.</summary>
        public void RestoreOriginalCell()
        {
            if (originalCell != null)
            {
                SetCell(originalCell);
            }
        }

        /// <summary>
        /// Sets one cell parameter (0 to 2 the edges a, b and c, 3 to 5 the angles α, β and γ) and
        /// calculates the reciprocal cell again. With preserveSymmetry the cell keeps the metric of
        /// its crystal system: the parameters that the system ties to the edited one take its
        /// value, and the angles that it fixes stay at 90° (γ at 120° on hexagonal axes).
        /// </summary>
        public void SetCellParameter(int index, double value, bool preserveSymmetry)
        {
            double[] cell = { A, B, C, Alpha, Beta, Gamma };
            cell[index] = value;
            if (preserveSymmetry)
            {
                int system = CrystalSystem();
                foreach (int[] tied in TiedCellParameters(system).Where(t => t.Contains(index)))
                {
                    foreach (int i in tied)
                    {
                        cell[i] = value;
                    }
                }
                for (int i = 0; i < 3; i++)
                {
                    cell[3 + i] = FixedCellAngle(system, i) ?? cell[3 + i];
                }
            }
            SetCell(cell);
        }

        /// <summary>Takes the edges and angles of a cell and calculates the reciprocal cell.</summary>
        private void SetCell(double[] cell)
        {
            A = cell[0];
            B = cell[1];
            C = cell[2];
            Alpha = cell[3];
            Beta = cell[4];
            Gamma = cell[5];
            CalculateReciprocalCell();
        }

        /// <summary>The groups of cell parameters that a crystal system keeps equal.</summary>
        private static int[][] TiedCellParameters(int system)
        {
            switch (system)
            {
                case CDSpaceGroups.CrystalSystemCubic:
                    return new[] { new[] { 0, 1, 2 } };
                case CDSpaceGroups.CrystalSystemRhombohedral:
                    return new[] { new[] { 0, 1, 2 }, new[] { 3, 4, 5 } };
                case CDSpaceGroups.CrystalSystemTetragonal:
                case CDSpaceGroups.CrystalSystemTrigonal:
                case CDSpaceGroups.CrystalSystemHexagonal:
                    return new[] { new[] { 0, 1 } };
                default:
                    return new int[0][];
            }
        }

        /// <summary>
        /// The value that a crystal system fixes for the angle α, β or γ (0 to 2), or null where it
        /// is free. A monoclinic cell keeps free the one angle that is not 90° (β when all are).
        /// </summary>
        private double? FixedCellAngle(int system, int angle)
        {
            switch (system)
            {
                case CDSpaceGroups.CrystalSystemCubic:
                case CDSpaceGroups.CrystalSystemTetragonal:
                case CDSpaceGroups.CrystalSystemOrthorhombic:
                    return 90;
                case CDSpaceGroups.CrystalSystemTrigonal:
                case CDSpaceGroups.CrystalSystemHexagonal:
                    return angle == 2 ? 120 : 90;
                case CDSpaceGroups.CrystalSystemMonoclinic:
                    int unique = Alpha != 90 ? 0 : Gamma != 90 ? 2 : 1;
                    return angle == unique ? (double?)null : 90;
                default:
                    return null;
            }
        }

        /// <summary>Calculates the density from the atoms of the unit cell, stores it in Density and returns it, in kg/m³.</summary>
        public double CalculateDensity()
        {
            double mass = 0;
            foreach (CDSite site in Sites)
            {
                foreach (CDSiteOccupant occupant in site.Occupants)
                {
                    CDAtomicScatteringFactor factor = VMScatteringFactors.FactorForSymbol(occupant.Symbol);
                    mass += site.Atoms.Count * occupant.Occupancy * (factor != null ? factor.Mass : 0);
                }
            }
            double volume = CellVolume(A, B, C, Alpha, Beta, Gamma);
            Density = volume > 0 ? 1000.0 * mass / (Avogadro * volume * 1e-24) : 0;
            return Density;
        }

        /// <summary>The metric tensor of a cell; angles in degrees.</summary>
        internal static CMMatrix MetricTensor(double a, double b, double c, double alpha, double beta, double gamma)
        {
            double ab = a * b * Math.Cos(gamma.DegreesToRadians());
            double ac = a * c * Math.Cos(beta.DegreesToRadians());
            double bc = b * c * Math.Cos(alpha.DegreesToRadians());
            return new CMMatrix(a * a, ab, ac, ab, b * b, bc, ac, bc, c * c);
        }

        #endregion

        #region Symmetry

        /// <summary>Gets or sets the space-group symbol; null or empty where the operators alone give the symmetry.</summary>
        public string SpaceGroupSymbol { get; set; }

        /// <summary>Gets or sets the lattice letter: P, A, B, C, F, I or R.</summary>
        public char LatticeType { get; set; }

        /// <summary>Gets or sets the origin choice, 1 or 2, or 0 where the group has one origin.</summary>
        public int OriginChoice { get; set; }

        /// <summary>Gets or sets the origin of the operators, in the fractional coordinates of the sites.</summary>
        public CMVector OriginShift { get; set; }

        /// <summary>Gets or sets the general equivalent positions, lattice centring included.</summary>
        public List<CDSymmetryOperator> Geps { get; set; }

        /// <summary>Gets or sets whether the structure has a centre of symmetry.</summary>
        public bool IsCentroSymmetric { get; set; }

        /// <summary>Gets or sets whether the operators hold the inversion through the origin.</summary>
        public bool HasInversionOperator { get; set; }

        /// <summary>
        /// Replaces the operators with those of the space-group symbol and origin choice, lattice
        /// centring included. A crystal without a symbol, or with one the tables don't know, keeps
        /// its operators.
        /// </summary>
        public void GenerateGepsFromSpacegroup()
        {
            if (string.IsNullOrEmpty(SpaceGroupSymbol))
            {
                return;
            }
            char latticeType = 'P';
            int numGEPs = 0;
            char[][] cards = new char[CDSpaceGroups.MaxGEPs][];
            CDSpaceGroups.SpaceG(SpaceGroupSymbol, OriginChoice, Alpha, Beta, Gamma, ref latticeType, ref numGEPs, ref cards);
            if (numGEPs > 0)
            {
                LatticeType = latticeType;
                Geps = cards.Take(numGEPs).Select(card => new CDSymmetryOperator(new string(card))).ToList();
                AppendLatticeCentringGeps();
            }
        }

        /// <summary>
        /// Adds to each operator its copies shifted by the centring translations of the lattice type.
        /// An R lattice on rhombohedral axes (equal angles) is primitive and adds none.
        /// </summary>
        public void AppendLatticeCentringGeps()
        {
            if (LatticeType == 'R' && IsRhombohedralCell())
            {
                return;
            }
            int numOffsets = 0;
            double[,] offsets = new double[4, 3];
            CDSpaceGroups.Bravais(LatticeType, ref numOffsets, offsets);
            var centred = new List<CDSymmetryOperator>(Geps);
            for (int i = 1; i < numOffsets; i++)
            {
                foreach (CDSymmetryOperator gep in Geps)
                {
                    var op = (CDSymmetryOperator)gep.Clone();
                    op.Transformation = new CMVector(
                        MathExtension.MoveIntoCell(gep.Transformation.X + offsets[i, 0]),
                        MathExtension.MoveIntoCell(gep.Transformation.Y + offsets[i, 1]),
                        MathExtension.MoveIntoCell(gep.Transformation.Z + offsets[i, 2]));
                    if (!centred.Any(other => SameOperator(other, op)))
                    {
                        centred.Add(op);
                    }
                }
            }
            Geps = centred;
        }

        /// <summary>
        /// Finds the space group whose operators the crystal holds, and takes its symbol, lattice
        /// type and origin choice. Without operators, they are generated from the symbol.
        /// </summary>
        /// <returns>True when the space group is known.</returns>
        public bool DetectSpaceGroup()
        {
            if (Geps == null || Geps.Count == 0)
            {
                GenerateGepsFromSpacegroup();
                return Geps != null && Geps.Count > 0;
            }
            if (Geps.Count > CDSpaceGroups.MaxGEPs)
            {
                return false;
            }
            string[] cards = Geps.Select(gep => gep.Card).ToArray();
            int numGEPs = cards.Length;
            char latticeType = LatticeType;
            string symbol = null;
            int originChoice = 0;
            if (!CDSpaceGroups.GetSpacegroupFromGEPs(cards, ref numGEPs, ref latticeType, ref symbol, ref originChoice))
            {
                return false;
            }
            SpaceGroupSymbol = symbol;
            LatticeType = latticeType;
            OriginChoice = originChoice;
            return true;
        }

        /// <summary>
        /// Drops the symmetry: each atom of the unit cell becomes a site of its own, in P 1.
        /// </summary>
        public void DiscardSymmetry()
        {
            var sites = new List<CDSite>();
            foreach (CDSite site in Sites)
            {
                foreach (CDAtom atom in site.Atoms)
                {
                    var single = (CDSite)site.Clone();
                    single.X = atom.X;
                    single.Y = atom.Y;
                    single.Z = atom.Z;
                    single.Atoms = new List<CDAtom> { new CDAtom(atom.X, atom.Y, atom.Z) };
                    sites.Add(single);
                }
            }
            SetSites(sites);
            SpaceGroupSymbol = "P 1";
            LatticeType = 'P';
            OriginChoice = 0;
            OriginShift = new CMVector();
            Geps = new List<CDSymmetryOperator> { new CDSymmetryOperator("x,y,z") };
        }

        /// <summary>Whether an operator inverts every axis, with any translation.</summary>
        public bool HasCentreOfSymmetry()
        {
            return Geps != null && Geps.Any(IsInversion);
        }

        /// <summary>Whether the operators hold the inversion through the origin itself.</summary>
        public bool SymmetryIncludesInversion()
        {
            return Geps != null && Geps.Any(gep => IsInversion(gep) && new CMVector(MathExtension.MoveIntoCell(gep.Transformation.X), MathExtension.MoveIntoCell(gep.Transformation.Y), MathExtension.MoveIntoCell(gep.Transformation.Z)).IsZero());
        }

        /// <summary>The crystal system, as one of the CDSpaceGroups.CrystalSystem codes.</summary>
        public int CrystalSystem()
        {
            string symbol = SpaceGroupSymbol ?? string.Empty;
            int crystalSystem = CDSpaceGroups.CrystalSystemNone;
            if (!CDSpaceGroups.CheckSymmetry(ref symbol, OriginChoice, Alpha, Beta, Gamma, ref crystalSystem))
            {
                return CDSpaceGroups.CrystalSystemTriclinic;
            }
            return crystalSystem;
        }

        /// <summary>The name of the crystal system of a space group: "Cubic", "Hexagonal", … or "Triclinic".</summary>
        public static string CrystalSystemStringForSpacegroupSymbol(string spacegroup, double alpha, double beta, double gamma)
        {
            string symbol = spacegroup ?? string.Empty;
            int crystalSystem = CDSpaceGroups.CrystalSystemNone;
            CDSpaceGroups.CheckSymmetry(ref symbol, 0, alpha, beta, gamma, ref crystalSystem);
            switch (crystalSystem)
            {
                case CDSpaceGroups.CrystalSystemCubic:
                    return "Cubic";
                case CDSpaceGroups.CrystalSystemTetragonal:
                    return "Tetragonal";
                case CDSpaceGroups.CrystalSystemHexagonal:
                    return "Hexagonal";
                case CDSpaceGroups.CrystalSystemTrigonal:
                    return "Trigonal";
                case CDSpaceGroups.CrystalSystemRhombohedral:
                    return "Rhombohedral";
                case CDSpaceGroups.CrystalSystemOrthorhombic:
                    return "Orthorhombic";
                case CDSpaceGroups.CrystalSystemMonoclinic:
                    return "Monoclinic";
                default:
                    return "Triclinic";
            }
        }

        /// <summary>
        /// The freedom of each site's coordinates under its site symmetry, one vector of codes per
        /// site for x, y and z: 0 fixed, 3 free, and for coupled axes 1 on the free one and on each
        /// that follows it, -1 on one that moves opposite and 2 on one that moves twice as far.
        /// </summary>
        public CMIntVector[] SymmetryConstraints()
        {
            if (Sites == null || Geps == null)
            {
                return null;
            }
            return Sites.Select(site => ConstraintsForSite(site)).ToArray();
        }

        private CMIntVector ConstraintsForSite(CDSite site)
        {
            var position = new CMVector(site.X, site.Y, site.Z);
            var projector = new double[3, 3];
            int order = 0;
            foreach (CDSymmetryOperator gep in Geps)
            {
                if (IsSamePosition(ApplyWithOrigin(gep, position), position))
                {
                    order++;
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            projector[i, j] += gep.Rotation.Matrix[i, j];
                        }
                    }
                }
            }
            if (order == 0)
            {
                return new CMIntVector(3, 3, 3);
            }

            // The mean of the site-symmetry rotations projects any shift onto the allowed ones;
            // its columns span them.
            var codes = new int[3];
            var basis = new List<double[]>();
            for (int j = 0; j < 3; j++)
            {
                var column = new[] { projector[0, j] / order, projector[1, j] / order, projector[2, j] / order };
                if (column.Any(v => Math.Abs(v) > 1e-6) && !basis.Any(b => Parallel(b, column)))
                {
                    basis.Add(column);
                }
            }
            if (basis.Count == 3)
            {
                return new CMIntVector(3, 3, 3);
            }

            // An axis that no allowed shift moves is fixed; an axis moved by one shift alone is
            // free; axes moved together by one shift are coupled in the ratio of its components.
            foreach (double[] b in basis)
            {
                var moved = Enumerable.Range(0, 3).Where(i => Math.Abs(b[i]) > 1e-6).ToList();
                if (moved.Count == 1 || moved.Any(i => basis.Count(other => Math.Abs(other[i]) > 1e-6) > 1))
                {
                    foreach (int i in moved)
                    {
                        codes[i] = 3;
                    }
                    continue;
                }
                double smallest = moved.Min(i => Math.Abs(b[i]));
                int free = moved.First(i => Math.Abs(Math.Abs(b[i]) - smallest) < 1e-6);
                double scale = b[free];
                foreach (int i in moved)
                {
                    codes[i] = (int)Math.Round(b[i] / scale);
                }
            }
            return new CMIntVector(codes[0], codes[1], codes[2]);
        }

        private static bool Parallel(double[] a, double[] b)
        {
            double cx = a[1] * b[2] - a[2] * b[1];
            double cy = a[2] * b[0] - a[0] * b[2];
            double cz = a[0] * b[1] - a[1] * b[0];
            return Math.Abs(cx) < 1e-6 && Math.Abs(cy) < 1e-6 && Math.Abs(cz) < 1e-6;
        }

        private static bool IsInversion(CDSymmetryOperator gep)
        {
            var m = gep.Rotation.Matrix;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (m[i, j] != (i == j ? -1 : 0))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool SameOperator(CDSymmetryOperator a, CDSymmetryOperator b)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (a.Rotation.Matrix[i, j] != b.Rotation.Matrix[i, j])
                    {
                        return false;
                    }
                }
            }
            return IsSamePosition(a.Transformation, b.Transformation);
        }

        private bool IsRhombohedralCell()
        {
            return Alpha.NearestInteger() == Beta.NearestInteger() && Beta.NearestInteger() == Gamma.NearestInteger();
        }

        #endregion

        #region Sites

        /// <summary>Gets the sites of the asymmetric unit.</summary>
        public ReadOnlyCollection<CDSite> Sites { get; private set; }

        /// <summary>Gets or sets whether the structure file gave displacement ellipsoids.</summary>
        public bool HasEllipsoids { get; set; }

        /// <summary>Gets or sets whether the simulation uses the displacement ellipsoids.</summary>
        public bool UseEllipsoids { get; set; }

        /// <summary>Replaces the sites of the asymmetric unit.</summary>
        public void SetSites(List<CDSite> sites)
        {
            Sites = new ReadOnlyCollection<CDSite>(new List<CDSite>(sites ?? new List<CDSite>()));
        }

        /// <summary>
        /// Merges sites that stand at the same position: their occupants join the first site. A
        /// site that the operators generate from an earlier one with the same occupants is dropped.
        /// </summary>
        public void MergeDuplicateSites()
        {
            var merged = new List<CDSite>();
            foreach (CDSite site in Sites)
            {
                var position = new CMVector(site.X, site.Y, site.Z);
                CDSite same = merged.FirstOrDefault(other => IsSamePosition(new CMVector(other.X, other.Y, other.Z), position));
                if (same != null)
                {
                    foreach (CDSiteOccupant occupant in site.Occupants.Where(o => !same.Occupants.Any(s => s.Symbol == o.Symbol)))
                    {
                        same.Occupants.Add(occupant);
                    }
                    continue;
                }
                bool generated = merged.Any(other => SameOccupants(other, site)
                    && Geps.Any(gep => IsSamePosition(ApplyWithOrigin(gep, new CMVector(other.X, other.Y, other.Z)), position)));
                if (!generated)
                {
                    merged.Add(site);
                }
            }
            SetSites(merged);
        }

        /// <summary>Sorts the sites by label.</summary>
        public void SortSitesByLabel()
        {
            SetSites(Sites.OrderBy(site => site.Label, StringComparer.Ordinal).ToList());
        }

        /// <summary>
        /// Fills the unit cell: each operator is applied to each site, the results are moved into
        /// the cell and the copies dropped, leaving the site's atoms. The operators come from the
        /// space-group symbol where it has one.
        /// </summary>
        public void GenerateUnitCell()
        {
            GenerateGepsFromSpacegroup();
            foreach (CDSite site in Sites)
            {
                var atoms = new List<CDAtom>();
                var position = new CMVector(site.X, site.Y, site.Z);
                foreach (CDSymmetryOperator gep in Geps)
                {
                    CMVector p = ApplyWithOrigin(gep, position);
                    var inCell = new CMVector(MathExtension.MoveIntoCell(p.X), MathExtension.MoveIntoCell(p.Y), MathExtension.MoveIntoCell(p.Z));
                    if (!atoms.Any(atom => IsSamePosition(new CMVector(atom.X, atom.Y, atom.Z), inCell)))
                    {
                        atoms.Add(new CDAtom(inCell.X, inCell.Y, inCell.Z));
                    }
                }
                site.Atoms = atoms;
            }
        }

        /// <summary>Links each occupant to the scattering factors of its species.</summary>
        public void IndexScatteringFactors()
        {
            foreach (CDSite site in Sites)
            {
                foreach (CDSiteOccupant occupant in site.Occupants)
                {
                    occupant.Asf = VMScatteringFactors.FactorForSymbol(occupant.Symbol);
                }
            }
        }

        /// <summary>Gives every site a U(ij) ellipsoid: isotropic ones get the tensor of their U(iso), sites without one a zero tensor.</summary>
        public void MakeAllSitesAnisotropicUij()
        {
            foreach (CDSite site in Sites)
            {
                CDThermalEllipsoid ellipsoid = site.ThermalEllipsoid;
                if (ellipsoid is CDThermalEllipsoidUij)
                {
                    continue;
                }
                if (ellipsoid is CDAnisotropicThermalEllipsoid anisotropic)
                {
                    site.ThermalEllipsoid = new CDThermalEllipsoidUij(anisotropic.Uij(AStar, BStar, CStar)) { UIso = anisotropic.UIso };
                }
                else
                {
                    double uIso = ellipsoid?.UIso ?? 0;
                    site.ThermalEllipsoid = new CDThermalEllipsoidUij(IsotropicUij(uIso)) { UIso = uIso };
                }
            }
        }

        /// <summary>
        /// Turns U(ij) ellipsoids back into the isotropic form where the tensor is that of an
        /// isotropic displacement, else into the anisotropic form. An isotropic site takes the
        /// U(iso) that the diffraction uses: the tensor's with ellipsoids, its U(iso) (as a
        /// refinement leaves it) without.
        /// </summary>
        public void ConvertThermalEllipsoids()
        {
            foreach (CDSite site in Sites)
            {
                if (site.ThermalEllipsoid is CDThermalEllipsoidUij uij)
                {
                    CMMatrix isotropic = IsotropicUij(uij.UAni.Matrix[0, 0]);
                    bool isIsotropic = true;
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            isIsotropic &= Math.Abs(uij.UAni.Matrix[i, j] - isotropic.Matrix[i, j]) < 1e-6;
                        }
                    }
                    site.ThermalEllipsoid = isIsotropic
                        ? CDThermalEllipsoid.CreateUIso(UseEllipsoids ? uij.UAni.Matrix[0, 0] : uij.UIso)
                        : (CDThermalEllipsoid)CDAnisotropicThermalEllipsoid.Create(uij.UAni, AStar, BStar, CStar) ?? CDThermalEllipsoid.CreateUIso(uij.UIso);
                }
            }
        }

        /// <summary>Removes the ellipsoids that hold no displacement at all.</summary>
        public void PurgeEmptyThermalEllipsoids()
        {
            foreach (CDSite site in Sites)
            {
                CDThermalEllipsoid ellipsoid = site.ThermalEllipsoid;
                if (ellipsoid != null && ellipsoid.UIso == 0 && (ellipsoid.MatrixRec == null || ellipsoid.MatrixRec.Matrix.Cast<double>().All(v => v == 0)))
                {
                    site.ThermalEllipsoid = null;
                }
            }
        }

        /// <summary>The U(ij) tensor of an isotropic displacement: U(iso) on the diagonal and U(iso) times the cosines of the reciprocal angles off it.</summary>
        private CMMatrix IsotropicUij(double uIso)
        {
            double cgs = Math.Cos(GammaStar.DegreesToRadians()) * uIso;
            double cbs = Math.Cos(BetaStar.DegreesToRadians()) * uIso;
            double cas = Math.Cos(AlphaStar.DegreesToRadians()) * uIso;
            return new CMMatrix(uIso, cgs, cbs, cgs, uIso, cas, cbs, cas, uIso);
        }

        #endregion

        #region Sample

        /// <summary>Gets or sets the largest intensity of the calculated reflexions.</summary>
        public double MaxIntensity { get; set; }

        /// <summary>Gets or sets the particle size, in ångström; 0 for no size broadening.</summary>
        public double ParticleSize { get; set; }

        /// <summary>Gets or sets the strain; 0 for no strain broadening.</summary>
        public double Strain { get; set; }

        /// <summary>Gets or sets whether the preferred orientation applies.</summary>
        public bool UsePreferredOrientation { get; set; }

        /// <summary>Gets or sets the habit of the preferred orientation.</summary>
        public PreferredOrientationType PreferredOrientationType { get; set; }

        /// <summary>Gets or sets the direction of the preferred orientation.</summary>
        public CMVector PreferredOrientationVector { get; set; }

        /// <summary>Gets or sets whether the direction is a plane normal or a lattice vector.</summary>
        public VectorType PreferredOrientationVectorType { get; set; }

        /// <summary>Gets or sets the amount of preferred orientation, 0 to 100 %.</summary>
        public double PreferredOrientationAmount { get; set; }

        #endregion

        /// <summary>Gets or sets the notes of the structure file.</summary>
        public string Notes { get; set; }

        /// <summary>
        /// The chemical formula of the unit-cell contents, reduced by their common factor, with
        /// carbon and hydrogen first and then the elements in alphabetical order.
        /// </summary>
        public string FormulaString()
        {
            var counts = new Dictionary<string, double>();
            foreach (CDSite site in Sites)
            {
                foreach (CDSiteOccupant occupant in site.Occupants)
                {
                    string element = new string((occupant.Symbol ?? string.Empty).TakeWhile(char.IsLetter).ToArray());
                    if (element.Length > 0)
                    {
                        counts.TryGetValue(element, out double count);
                        counts[element] = count + site.Atoms.Count * occupant.Occupancy;
                    }
                }
            }
            if (counts.Count == 0)
            {
                return string.Empty;
            }

            // The largest whole number that divides every count, where all counts are whole.
            int factor = 0;
            if (counts.Values.All(v => Math.Abs(v - Math.Round(v)) < 1e-3 && Math.Round(v) > 0))
            {
                foreach (double v in counts.Values)
                {
                    int n = (int)Math.Round(v);
                    while (n != 0)
                    {
                        int r = factor % n;
                        factor = n;
                        n = r;
                    }
                }
            }
            double divisor = factor > 0 ? factor : 1;
            var order = counts.Keys.OrderBy(e => e == "C" ? 0 : (e == "H" && counts.ContainsKey("C") ? 1 : 2)).ThenBy(e => e, StringComparer.Ordinal);
            var formula = new StringBuilder();
            foreach (string element in order)
            {
                double n = counts[element] / divisor;
                formula.Append(element);
                if (Math.Abs(n - 1) > 1e-3)
                {
                    formula.Append(Math.Abs(n - Math.Round(n)) < 1e-3 ? string.Format("{0}", Math.Round(n)) : n.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            return formula.ToString();
        }

        /// <summary>Makes a deep copy of the crystal.</summary>
        public object Clone()
        {
            var crystal = (CMCrystal)MemberwiseClone();
            crystal.OriginShift = new CMVector(OriginShift.X, OriginShift.Y, OriginShift.Z);
            crystal.PreferredOrientationVector = new CMVector(PreferredOrientationVector.X, PreferredOrientationVector.Y, PreferredOrientationVector.Z);
            crystal.DirectMetricTensor = (CMMatrix)DirectMetricTensor?.Clone();
            crystal.ReciprocalMetricTensor = (CMMatrix)ReciprocalMetricTensor?.Clone();
            crystal.Geps = Geps?.Select(gep => (CDSymmetryOperator)gep.Clone()).ToList();
            crystal.SetSites(Sites.Select(site => (CDSite)site.Clone()).ToList());
            crystal.originalCell = (double[])originalCell?.Clone();
            return crystal;
        }

        /// <summary>Applies an operator about the crystal's origin: x' = R(x − s) + t + s.</summary>
        private CMVector ApplyWithOrigin(CDSymmetryOperator gep, CMVector position)
        {
            CMVector s = OriginShift;
            CMVector p = gep.Apply(position - s);
            return new CMVector(p.X + s.X, p.Y + s.Y, p.Z + s.Z);
        }

        /// <summary>Whether two fractional positions are the same, a lattice translation apart.</summary>
        private static bool IsSamePosition(CMVector a, CMVector b)
        {
            for (int i = 0; i < 3; i++)
            {
                double d = a[i] - b[i];
                if (Math.Abs(d - Math.Round(d)) > PositionTolerance)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool SameOccupants(CDSite a, CDSite b)
        {
            return a.Occupants.Select(o => o.Symbol).OrderBy(s => s).SequenceEqual(b.Occupants.Select(o => o.Symbol).OrderBy(s => s));
        }
    }
}
