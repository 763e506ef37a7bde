using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordaLio.Model;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// The diffraction engine, in managed code, over the refinement records in unmanaged memory:
    /// the crystal, its sites, atoms, occupants and operators, the profile and the reflexions, laid
    /// out as the structs of this folder describe them. Records are allocated zeroed with
    /// Marshal.AllocHGlobal and sized with Marshal.SizeOf. A dynamic array is a DynamicArrayRec
    /// block whose objects field points to a table of pointers to its elements; freeing the array
    /// frees the record and the table, never the elements. String fields are written by the
    /// marshaller (StructureToPtr) and released with Marshal.DestroyStructure when their record is
    /// freed.
    /// <para>
    /// This part holds the allocation, the cell, the reflexion list and the intensities. The
    /// least-squares refinement (derivatives, hash tables, background, statistics) comes in another
    /// part of this partial class.
    /// </para>
    /// <para>
    /// A reflexion of the secondary wavelength is marked by the value
    /// <see cref="SecondaryWavelengthMark"/> in the vtable field of its record, which nothing else
    /// writes in managed code and which no real vtable address can equal. The mark travels with
    /// the record (copies, sorting and compaction keep it); the reflexion keeps its true
    /// dSpacing, and the peak position and Lorentz-polarisation factor are taken at
    /// lambda2Angstroms.
    /// </para>
    /// </summary>
    public static partial class RefinementWrapper
    {
        /// <summary>
        /// The value of RefinementReflexion.vtable that marks a reflexion of the secondary
        /// wavelength; primary reflexions hold 0.
        /// </summary>
        public const long SecondaryWavelengthMark = 2;

        /// <summary>Two fractional positions closer than this, modulo a lattice translation, are the same.</summary>
        private const double PositionTolerance = 1e-4;

        /// <summary>Two d-spacings closer than this, in ångström, are the same plane spacing.</summary>
        private const double DSpacingTolerance = 1e-5;

        /// <summary>An intensity at most this fraction of the strongest counts as zero.</summary>
        private const double ZeroIntensityFraction = 1e-10;

        /// <summary>The smallest March–Dollase coefficient, reached at 100 % plates (its inverse at 100 % needles).</summary>
        private const double MinimumMarchCoefficient = 0.01;

        /// <summary>The capacity a growing dynamic array starts from.</summary>
        private const int MinimumGrowCapacity = 4;

        private const double DegToRad = Math.PI / 180.0;

        /// <summary>The offset of the rotation in a RefinementSymmetryOperator (after three string pointers).</summary>
        private static readonly long rotOffset = Marshal.OffsetOf(typeof(RefinementSymmetryOperator), "rot").ToInt64();

        /// <summary>The offset of the translation in a RefinementSymmetryOperator.</summary>
        private static readonly long transOffset = Marshal.OffsetOf(typeof(RefinementSymmetryOperator), "trans").ToInt64();

        /// <summary>Field offsets of the marshalled records, by "Type.field".</summary>
        private static readonly Dictionary<string, IntPtr> fieldOffsets = new Dictionary<string, IntPtr>();

        /// <summary>The crystal records that makeEmptyRefinementCrystal allocated and freeRefinementCrystal has not freed.</summary>
        private static readonly HashSet<IntPtr> crystalRecords = new HashSet<IntPtr>();

        /// <summary>The block that planesRelatedBySymmetry returns, one per thread, reused from call to call.</summary>
        [ThreadStatic]
        private static IntPtr equivalentPlanesBlock;

        /// <summary>The number of CMIntVectorRec that equivalentPlanesBlock holds.</summary>
        [ThreadStatic]
        private static int equivalentPlanesCapacity;

        #region Dynamic arrays

        /// <summary>
        /// Allocates an empty dynamic array with room for a number of pointers.
        /// </summary>
        /// <param name="capacity">The number of pointers to make room for; 0 or less allocates no table yet.</param>
        /// <returns>The DynamicArrayRec block, or IntPtr.Zero when the allocation fails.</returns>
        public static IntPtr makeDynamicArrayWithCapacity(int capacity)
        {
            try
            {
                IntPtr array = AllocZeroed<DynamicArrayRec>();
                var record = new DynamicArrayRec();
                if (capacity > 0)
                {
                    record.objects = AllocZeroed(capacity * IntPtr.Size);
                    record.capacity = capacity;
                }
                Marshal.StructureToPtr(record, array, false);
                return array;
            }
            catch (OutOfMemoryException)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Appends a pointer to a dynamic array, doubling its table when it is full.
        /// </summary>
        /// <param name="arrayPtr">The DynamicArrayRec block.</param>
        /// <param name="objectPtr">The pointer to append; the array does not own what it points to.</param>
        /// <returns>False when there is no array or the table cannot grow.</returns>
        public static bool addObjectToDynamicArray(IntPtr arrayPtr, IntPtr objectPtr)
        {
            if (arrayPtr == IntPtr.Zero)
            {
                return false;
            }
            DynamicArrayRec record = Marshal.PtrToStructure<DynamicArrayRec>(arrayPtr);
            if (record.count >= record.capacity)
            {
                int capacity = Math.Max(MinimumGrowCapacity, record.capacity * 2);
                try
                {
                    record.objects = record.objects == IntPtr.Zero
                        ? Marshal.AllocHGlobal(capacity * IntPtr.Size)
                        : Marshal.ReAllocHGlobal(record.objects, new IntPtr(capacity * IntPtr.Size));
                }
                catch (OutOfMemoryException)
                {
                    return false;
                }
                record.capacity = capacity;
            }
            Marshal.WriteIntPtr(ElementSlot(record.objects, record.count), objectPtr);
            bool crystal;
            lock (crystalRecords)
            {
                crystal = crystalRecords.Contains(objectPtr);
            }
            if (crystal)
            {
                // A crystal's place among the phases is its index, by which the refinement keeps
                // the state of each phase.
                Marshal.WriteInt32(FieldAddress<RefinementCrystal>(objectPtr, "crystalIndex"), record.count);
            }
            record.count++;
            Marshal.StructureToPtr(record, arrayPtr, false);
            return true;
        }

        /// <summary>
        /// Shrinks the table of a dynamic array to its count; an empty array keeps no table.
        /// </summary>
        /// <param name="arrayPtr">The DynamicArrayRec block.</param>
        public static void shrinkDynamicArray(IntPtr arrayPtr)
        {
            if (arrayPtr == IntPtr.Zero)
            {
                return;
            }
            DynamicArrayRec record = Marshal.PtrToStructure<DynamicArrayRec>(arrayPtr);
            if (record.capacity == record.count)
            {
                return;
            }
            if (record.count == 0)
            {
                if (record.objects != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(record.objects);
                }
                record.objects = IntPtr.Zero;
            }
            else
            {
                record.objects = Marshal.ReAllocHGlobal(record.objects, new IntPtr(record.count * IntPtr.Size));
            }
            record.capacity = record.count;
            Marshal.StructureToPtr(record, arrayPtr, false);
        }

        /// <summary>
        /// Frees a dynamic array: its table and its record. The elements are not freed; they may
        /// belong to another array, as after the dual-wavelength step of the diffraction.
        /// </summary>
        /// <param name="arrayPtr">The DynamicArrayRec block; IntPtr.Zero is ignored.</param>
        public static void freeDynamicArray(IntPtr arrayPtr)
        {
            if (arrayPtr == IntPtr.Zero)
            {
                return;
            }
            DynamicArrayRec record = Marshal.PtrToStructure<DynamicArrayRec>(arrayPtr);
            if (record.objects != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(record.objects);
            }
            Marshal.FreeHGlobal(arrayPtr);
        }

        #endregion

        #region Records

        /// <summary>Allocates a zeroed reflexion.</summary>
        public static IntPtr makeReflexion()
        {
            return AllocZeroed<RefinementReflexion>();
        }

        /// <summary>
        /// Allocates a crystal with no sites, operators or reflexions: scale and weight fraction 1,
        /// lattice type P, preferred orientation along the [001] plane normal, everything else
        /// zero. The arrays are left to the caller, who sets them (RefinementBridge.ConvertCDCrystal).
        /// </summary>
        public static IntPtr makeEmptyRefinementCrystal()
        {
            IntPtr crystalPtr = AllocZeroed<RefinementCrystal>();
            var crystal = new RefinementCrystal
            {
                scale = 1,
                weightFraction = 1,
                ltyp = 'P',
                preferredOrientationVector = new CMVectorRec(0, 0, 1),
                preferredOrientationVectorType = VectorType.PlaneNormal,
                includeFriedel = true,
                symmetryPoints = new CMVectorRec[192],
            };
            Marshal.StructureToPtr(crystal, crystalPtr, false);
            lock (crystalRecords)
            {
                crystalRecords.Add(crystalPtr);
            }
            return crystalPtr;
        }

        /// <summary>
        /// Allocates a site at the origin that takes part in the simulation, with no atoms,
        /// occupants or ellipsoid; the caller sets them (RefinementBridge.convertCDSite).
        /// </summary>
        public static IntPtr makeEmptySite()
        {
            IntPtr sitePtr = AllocZeroed<RefinementSite>();
            var site = new RefinementSite { include = true };
            Marshal.StructureToPtr(site, sitePtr, false);
            return sitePtr;
        }

        /// <summary>Allocates an atom at a fractional position, related to its site by no operator yet (-1).</summary>
        public static IntPtr makeRefinementAtom(double x, double y, double z)
        {
            IntPtr atomPtr = AllocZeroed<RefinementAtom>();
            var atom = new RefinementAtom { x = x, y = y, z = z, symmetryOperator = -1 };
            Marshal.StructureToPtr(atom, atomPtr, false);
            return atomPtr;
        }

        /// <summary>
        /// Allocates a site occupant.
        /// </summary>
        /// <param name="symbol">The element or ion symbol, as RefinementBridge passes it (StringUtils.ToUTF8).</param>
        /// <param name="occupancy">The occupancy, 0 to 1.</param>
        /// <param name="asfPtr">Its RefinementAtomicScatteringFactor, which the occupant then owns; may be IntPtr.Zero.</param>
        public static IntPtr makeRefinementSiteOccupant(string symbol, double occupancy, IntPtr asfPtr)
        {
            IntPtr occupantPtr = AllocZeroed<RefinementSiteOccupant>();
            var occupant = new RefinementSiteOccupant { symbol = symbol, occupancy = occupancy, asf = asfPtr };
            Marshal.StructureToPtr(occupant, occupantPtr, false);
            return occupantPtr;
        }

        /// <summary>Allocates a zeroed scattering factor: no neutron length and no X-ray form.</summary>
        public static IntPtr makeRefinementAtomicScatteringFactor()
        {
            return AllocZeroed<RefinementAtomicScatteringFactor>();
        }

        /// <summary>Allocates a zeroed displacement ellipsoid.</summary>
        public static IntPtr makeRefinementThermalEllipsoidUij()
        {
            return AllocZeroed<RefinementThermalEllipsoidUij>();
        }

        /// <summary>Allocates the identity operator, x,y,z, without its strings.</summary>
        public static IntPtr makeRefinementSymmetryOperator()
        {
            IntPtr operatorPtr = AllocZeroed<RefinementSymmetryOperator>();
            var symmetryOperator = new RefinementSymmetryOperator
            {
                rot = new CMIntMatrixRec { m11 = 1, m22 = 1, m33 = 1 },
            };
            Marshal.StructureToPtr(symmetryOperator, operatorPtr, false);
            return operatorPtr;
        }

        /// <summary>
        /// Allocates a profile for one wavelength over a range of the plot. The shape parameters
        /// start where a laboratory instrument has them, so that the first intensities can be
        /// calculated: constant wavelength a width of 0.1° (GW = 0.01, LX = 0.05); time of flight
        /// sigma1 = 40, alpha1 = 0.5, beta0 = 0.03, beta1 = 0.005, with a detector at 2θ = 90° and
        /// dtt1 = 0, which the caller is expected to set.
        /// </summary>
        /// <param name="refinementType">Constant-wavelength X-rays or neutrons, or time-of-flight neutrons.</param>
        /// <param name="radiationType">The radiation, used where the refinement type leaves it open.</param>
        /// <param name="profileType">The peak shape.</param>
        /// <param name="lambdaAngstroms">The primary wavelength, in ångström; also the secondary one until set.</param>
        /// <param name="minX">The low end of the range: 2θ in degrees, or the time of flight.</param>
        /// <param name="maxX">The high end of the range.</param>
        public static IntPtr makeRefinementProfile(RefinementType refinementType, RadiationType radiationType, RefinementProfileType profileType,
            double lambdaAngstroms, double minX, double maxX)
        {
            IntPtr profilePtr = AllocZeroed<RefinementProfile>();
            var profile = new RefinementProfile
            {
                refinementType = refinementType,
                radiationType = radiationType,
                profileType = profileType,
                lambdaAngstroms = lambdaAngstroms,
                lambda2Angstroms = lambdaAngstroms,
                minX = minX,
                maxX = maxX,
            };
            if (IsTimeOfFlight(profile))
            {
                profile.twoThetaTOF = 90;
                profile.sigma1 = 40;
                profile.alpha1 = 0.5;
                profile.beta0 = 0.03;
                profile.beta1 = 0.005;
            }
            else
            {
                profile.GW = 0.01;
                profile.LX = 0.05;
            }
            Marshal.StructureToPtr(profile, profilePtr, false);
            return profilePtr;
        }

        /// <summary>Frees a profile.</summary>
        public static void freeRefinementProfile(IntPtr profilePtr)
        {
            if (profilePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(profilePtr);
            }
        }

        /// <summary>
        /// Frees a crystal and everything it owns: its reflexions, its operators, its sites with
        /// their atoms, occupants, scattering factors and ellipsoids, and its strings.
        /// </summary>
        public static void freeRefinementCrystal(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return;
            }
            freeRefinementCrystalReflexions(crystalPtr);
            IntPtr geps = ReadIntPtrField<RefinementCrystal>(crystalPtr, "geps");
            foreach (IntPtr operatorPtr in Elements(geps))
            {
                FreeRecord<RefinementSymmetryOperator>(operatorPtr);
            }
            freeDynamicArray(geps);
            IntPtr sites = ReadIntPtrField<RefinementCrystal>(crystalPtr, "sites");
            foreach (IntPtr sitePtr in Elements(sites))
            {
                FreeSite(sitePtr);
            }
            freeDynamicArray(sites);
            FreeRecord<RefinementCrystal>(crystalPtr);
            lock (crystalRecords)
            {
                crystalRecords.Remove(crystalPtr);
            }
        }

        /// <summary>
        /// Frees the reflexions of a crystal and sets its refs to IntPtr.Zero.
        /// </summary>
        public static void freeRefinementCrystalReflexions(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return;
            }
            IntPtr refs = ReadIntPtrField<RefinementCrystal>(crystalPtr, "refs");
            foreach (IntPtr reflexionPtr in Elements(refs))
            {
                Marshal.FreeHGlobal(reflexionPtr);
            }
            freeDynamicArray(refs);
            WriteIntPtrField<RefinementCrystal>(crystalPtr, "refs", IntPtr.Zero);
        }

        /// <summary>
        /// Makes a crystal usable by the engine: a missing operator array becomes the identity
        /// alone, a missing site array an empty one, the lattice type upper case, and an unknown
        /// one P.
        /// </summary>
        /// <returns>
        /// False when the crystal cannot be diffracted: no crystal, a cell with no volume, or more
        /// operators than the 192 symmetry points the crystal record holds.
        /// </returns>
        public static bool checkRefinementCrystal(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return false;
            }
            if (ReadIntPtrField<RefinementCrystal>(crystalPtr, "geps") == IntPtr.Zero)
            {
                IntPtr geps = makeDynamicArrayWithCapacity(1);
                addObjectToDynamicArray(geps, makeRefinementSymmetryOperator());
                WriteIntPtrField<RefinementCrystal>(crystalPtr, "geps", geps);
            }
            if (ReadIntPtrField<RefinementCrystal>(crystalPtr, "sites") == IntPtr.Zero)
            {
                WriteIntPtrField<RefinementCrystal>(crystalPtr, "sites", makeDynamicArrayWithCapacity(0));
            }
            IntPtr ltyp = FieldAddress<RefinementCrystal>(crystalPtr, "ltyp");
            char lattice = char.ToUpperInvariant((char)Marshal.ReadByte(ltyp));
            Marshal.WriteByte(ltyp, (byte)("PABCIFR".IndexOf(lattice) < 0 ? 'P' : lattice));
            double[] cell = ReadCell(crystalPtr);
            double volume = CMCrystal.CellVolume(cell[0], cell[1], cell[2], cell[3], cell[4], cell[5]);
            int count = Marshal.PtrToStructure<DynamicArrayRec>(ReadIntPtrField<RefinementCrystal>(crystalPtr, "geps")).count;
            return volume > 0 && count <= 192;
        }

        /// <summary>
        /// The operator that takes a site to one of its atoms, applied about the crystal's origin
        /// shift: x' = R(x − s) + t + s, modulo a lattice translation.
        /// </summary>
        /// <returns>Its index in the crystal's operators, or -1 when none does.</returns>
        public static int symmetryOperatorRelatingAtomToSite(IntPtr crystalPtr, IntPtr atomPtr, IntPtr sitePtr)
        {
            if (crystalPtr == IntPtr.Zero || atomPtr == IntPtr.Zero || sitePtr == IntPtr.Zero)
            {
                return -1;
            }
            RefinementAtom atom = Marshal.PtrToStructure<RefinementAtom>(atomPtr);
            var sitePosition = new CMVectorRec(
                ReadDoubleField<RefinementSite>(sitePtr, "x"),
                ReadDoubleField<RefinementSite>(sitePtr, "y"),
                ReadDoubleField<RefinementSite>(sitePtr, "z"));
            CMVectorRec originShift = Marshal.PtrToStructure<CMVectorRec>(FieldAddress<RefinementCrystal>(crystalPtr, "originShift"));
            IntPtr[] geps = Elements(ReadIntPtrField<RefinementCrystal>(crystalPtr, "geps"));
            for (int index = 0; index < geps.Length; index++)
            {
                CMVectorRec p = transformVectorWithDisplacedOrigin(geps[index], sitePosition, originShift);
                if (IsSamePosition(p, new CMVectorRec(atom.x, atom.y, atom.z)))
                {
                    return index;
                }
            }
            return -1;
        }

        #endregion

        #region Cell

        /// <summary>
        /// Calculates the volume and the reciprocal cell (a*, b*, c* in 1/Å, α*, β*, γ* in
        /// degrees) of a crystal from its direct cell.
        /// </summary>
        /// <returns>False, leaving the crystal as it was, when the cell has no volume.</returns>
        public static bool calculateReciprocalCell(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return false;
            }
            double[] cell = ReadCell(crystalPtr);
            double volume = CMCrystal.CellVolume(cell[0], cell[1], cell[2], cell[3], cell[4], cell[5]);
            if (!(volume > 0))
            {
                return false;
            }
            double ca = Math.Cos(cell[3] * DegToRad), sa = Math.Sin(cell[3] * DegToRad);
            double cb = Math.Cos(cell[4] * DegToRad), sb = Math.Sin(cell[4] * DegToRad);
            double cg = Math.Cos(cell[5] * DegToRad), sg = Math.Sin(cell[5] * DegToRad);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "volume", volume);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "aStar", cell[1] * cell[2] * sa / volume);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "bStar", cell[0] * cell[2] * sb / volume);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "cStar", cell[0] * cell[1] * sg / volume);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "alphaStar", Math.Acos(Clamp((cb * cg - ca) / (sb * sg), -1, 1)) / DegToRad);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "betaStar", Math.Acos(Clamp((ca * cg - cb) / (sa * sg), -1, 1)) / DegToRad);
            WriteDoubleField<RefinementCrystal>(crystalPtr, "gammaStar", Math.Acos(Clamp((ca * cb - cg) / (sa * sb), -1, 1)) / DegToRad);
            return true;
        }

        /// <summary>
        /// Calculates the direct metric tensor G (gᵢⱼ = aᵢ·aⱼ) from the direct cell and the
        /// reciprocal one G* from the reciprocal cell, so calculateReciprocalCell comes first.
        /// </summary>
        public static void calculateMetricTensor(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return;
            }
            double[] cell = ReadCell(crystalPtr);
            double[] reciprocal =
            {
                ReadDoubleField<RefinementCrystal>(crystalPtr, "aStar"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "bStar"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "cStar"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "alphaStar"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "betaStar"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "gammaStar"),
            };
            Marshal.StructureToPtr(new CMMatrixRec(CMCrystal.MetricTensor(cell[0], cell[1], cell[2], cell[3], cell[4], cell[5])), FieldAddress<RefinementCrystal>(crystalPtr, "directMetricTensor"), false);
            Marshal.StructureToPtr(new CMMatrixRec(CMCrystal.MetricTensor(reciprocal[0], reciprocal[1], reciprocal[2], reciprocal[3], reciprocal[4], reciprocal[5])), FieldAddress<RefinementCrystal>(crystalPtr, "reciprocalMetricTensor"), false);
        }

        #endregion

        #region Reflexions

        /// <summary>
        /// The smallest d-spacing inside the range of a profile. Constant wavelength: the d at the
        /// high end maxX (2θ in degrees, less the zero shift) for lambdaAngstroms, λ/2 from 180°
        /// on. Time of flight: the d at the low end minX, from TOF = dtt1·d + dtt2·d² + zero.
        /// </summary>
        /// <returns>The d-spacing in ångström; positive infinity when the range holds no d.</returns>
        public static double minDSpacingForPlot(IntPtr profilePtr)
        {
            if (profilePtr == IntPtr.Zero)
            {
                return double.PositiveInfinity;
            }
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            if (IsTimeOfFlight(profile))
            {
                double tof = profile.minX - profile.zero;
                if (tof <= 0)
                {
                    return 0;
                }
                double discriminant = profile.dtt1 * profile.dtt1 + 4 * profile.dtt2 * tof;
                if (discriminant < 0)
                {
                    return double.PositiveInfinity;
                }
                // The root of dtt2·d² + dtt1·d − tof = 0 in the form that stays exact as dtt2 → 0.
                double denominator = profile.dtt1 + Math.Sqrt(discriminant);
                return denominator > 0 ? 2 * tof / denominator : double.PositiveInfinity;
            }
            double theta = (profile.maxX - profile.zero) / 2;
            if (!(profile.lambdaAngstroms > 0) || theta <= 0)
            {
                return double.PositiveInfinity;
            }
            return theta >= 90 ? profile.lambdaAngstroms / 2 : profile.lambdaAngstroms / (2 * Math.Sin(theta * DegToRad));
        }

        /// <summary>
        /// The box of indices that holds every plane with 1/d ≤ reciprocalDMax: |h| ≤ a/dMin,
        /// |k| ≤ b/dMin, |l| ≤ c/dMin (h = g·a for the reciprocal vector g).
        /// </summary>
        /// <param name="crystalPtr">The crystal.</param>
        /// <param name="reciprocalDMax">1/dMin, in 1/Å.</param>
        /// <param name="hmax">Set to the largest |h|.</param>
        /// <param name="kmax">Set to the largest |k|.</param>
        /// <param name="lmax">Set to the largest |l|.</param>
        /// <returns>
        /// The number of planes of the box other than 000, (2hmax+1)(2kmax+1)(2lmax+1) − 1: twice
        /// the number that the three loops of ReflexionsArray generate, one of each hkl, −h−k−l
        /// pair.
        /// </returns>
        public static int maxNumRefs(IntPtr crystalPtr, double reciprocalDMax, ref int hmax, ref int kmax, ref int lmax)
        {
            hmax = kmax = lmax = 0;
            if (crystalPtr == IntPtr.Zero || !(reciprocalDMax > 0))
            {
                return 0;
            }
            double[] cell = ReadCell(crystalPtr);
            hmax = (int)Math.Floor(reciprocalDMax * cell[0] + 1e-9);
            kmax = (int)Math.Floor(reciprocalDMax * cell[1] + 1e-9);
            lmax = (int)Math.Floor(reciprocalDMax * cell[2] + 1e-9);
            hmax = Math.Max(hmax, 0);
            kmax = Math.Max(kmax, 0);
            lmax = Math.Max(lmax, 0);
            long count = (2L * hmax + 1) * (2L * kmax + 1) * (2L * lmax + 1) - 1;
            return count > int.MaxValue ? int.MaxValue - 1 : (int)count;
        }

        /// <summary>The d-spacing of a plane, from 1/d² = hᵀG*h; 0 for 000.</summary>
        public static double dSpacingForHKL(IntPtr crystalPtr, int h, int k, int l)
        {
            CMMatrixRec g = Marshal.PtrToStructure<CMMatrixRec>(FieldAddress<RefinementCrystal>(crystalPtr, "reciprocalMetricTensor"));
            double q = QuadraticForm(g, h, k, l);
            return q > 0 ? 1 / Math.Sqrt(q) : 0;
        }

        /// <summary>
        /// Whether the centring of the lattice type absents a reflexion: A k+l odd, B h+l odd,
        /// C h+k odd, I h+k+l odd, F mixed parities, R (obverse, hexagonal axes) −h+k+l ≠ 3n. An R
        /// lattice on rhombohedral axes (a = b = c, α = β = γ ≠ 90°) is primitive.
        /// </summary>
        public static bool latticeAbsence(IntPtr crystalPtr, int h, int k, int l)
        {
            char ltyp = (char)Marshal.ReadByte(FieldAddress<RefinementCrystal>(crystalPtr, "ltyp"));
            switch (char.ToUpperInvariant(ltyp))
            {
                case 'A':
                    return IsOdd(k + l);
                case 'B':
                    return IsOdd(h + l);
                case 'C':
                    return IsOdd(h + k);
                case 'I':
                    return IsOdd(h + k + l);
                case 'F':
                    return IsOdd(h + k) || IsOdd(k + l);
                case 'R':
                    return !IsRhombohedralAxes(ReadCell(crystalPtr)) && (-h + k + l) % 3 != 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether the operators allow a reflexion: it is extinct when an operator whose rotation
        /// keeps it (Rᵀh = h) has a translation with exp(2πi h·t) ≠ 1. Lattice centring that the
        /// operators hold is found this way too.
        /// </summary>
        public static bool allowedReflexion(IntPtr crystalPtr, int h, int k, int l)
        {
            foreach (SymmetryOperation operation in ReadOperations(crystalPtr))
            {
                CMIntMatrixRec r = operation.Rotation;
                if (r.m11 * h + r.m21 * k + r.m31 * l == h && r.m12 * h + r.m22 * k + r.m32 * l == k && r.m13 * h + r.m23 * k + r.m33 * l == l)
                {
                    double phase = h * operation.Translation.x + k * operation.Translation.y + l * operation.Translation.z;
                    if (Math.Abs(phase - Math.Round(phase)) > PositionTolerance)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Applies an operator to a fractional position about a displaced origin s:
        /// x' = R(x − s) + t + s, not moved into the cell.
        /// </summary>
        public static CMVectorRec transformVectorWithDisplacedOrigin(IntPtr operatorPtr, CMVectorRec vector, CMVectorRec originShift)
        {
            if (operatorPtr == IntPtr.Zero)
            {
                return vector;
            }
            SymmetryOperation operation = ReadOperation(operatorPtr);
            return Apply(operation, vector, originShift);
        }

        /// <summary>
        /// The planes equivalent to a plane under the rotations of the crystal's operators, Rᵀh,
        /// without repeats and with the plane itself first.
        /// </summary>
        /// <param name="crystalPtr">The crystal.</param>
        /// <param name="vector">The plane hkl.</param>
        /// <param name="includeFriedelMates">Also add −h for every plane h (the Laue class rather than the point group).</param>
        /// <param name="length">Set to the number of planes.</param>
        /// <returns>
        /// A block of <paramref name="length"/> CMIntVectorRec. The wrapper owns it: it is one per
        /// thread and stays valid until the next call on the same thread; don't free it.
        /// </returns>
        public static IntPtr planesRelatedBySymmetry(IntPtr crystalPtr, ref CMIntVectorRec vector, bool includeFriedelMates, ref int length)
        {
            List<CMIntVectorRec> planes = EquivalentPlanes(ReadOperations(crystalPtr), vector, includeFriedelMates);
            int size = Marshal.SizeOf(typeof(CMIntVectorRec));
            if (equivalentPlanesCapacity < planes.Count)
            {
                int capacity = Math.Max(planes.Count, 2 * equivalentPlanesCapacity);
                equivalentPlanesBlock = equivalentPlanesBlock == IntPtr.Zero
                    ? Marshal.AllocHGlobal(capacity * size)
                    : Marshal.ReAllocHGlobal(equivalentPlanesBlock, new IntPtr(capacity * size));
                equivalentPlanesCapacity = capacity;
            }
            for (int index = 0; index < planes.Count; index++)
            {
                Marshal.StructureToPtr(planes[index], new IntPtr(equivalentPlanesBlock.ToInt64() + index * size), false);
            }
            length = planes.Count;
            return equivalentPlanesBlock;
        }

        /// <summary>
        /// Whether a plane is left out when equivalent planes are merged: 000, the origin of the
        /// reciprocal lattice, which is no reflexion.
        /// </summary>
        public static bool ignoreReflexionWithIndices(ref CMIntVectorRec vector)
        {
            return vector.x == 0 && vector.y == 0 && vector.z == 0;
        }

        /// <summary>
        /// Finds a plane among planes[first..last], which must be sorted by descending dSpacing as
        /// ReflexionsArray leaves them. Each entry stands for a plane and its Friedel mate, so an
        /// entry holding hkl or −h−k−l matches. The d-spacing of the plane narrows the search to
        /// the entries within 1e-5 Å of it.
        /// </summary>
        /// <returns>The index of the first match, or -1.</returns>
        public static int findPlaneWithIndices(IntPtr crystalPtr, ref CMIntVectorRec vector, CDRefGenRec[] planes, int first, int last)
        {
            if (planes == null)
            {
                return -1;
            }
            first = Math.Max(first, 0);
            last = Math.Min(last, planes.Length - 1);
            if (first > last)
            {
                return -1;
            }
            double d = dSpacingForHKL(crystalPtr, vector.x, vector.y, vector.z);

            // The first entry not above d + tolerance.
            int low = first, high = last + 1;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (planes[middle].dSpacing > d + DSpacingTolerance)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            for (int index = low; index <= last && planes[index].dSpacing >= d - DSpacingTolerance; index++)
            {
                CMIntVectorRec plane = planes[index].vec;
                if ((plane.x == vector.x && plane.y == vector.y && plane.z == vector.z)
                    || (plane.x == -vector.x && plane.y == -vector.y && plane.z == -vector.z))
                {
                    return index;
                }
            }
            return -1;
        }

        #endregion

        #region Intensities

        /// <summary>
        /// Works out which reflexions of the crystal are alike in a powder pattern, from its
        /// operators: sets isCentrosymmetric (an operator inverts every axis), hasInversionOperator
        /// (the inversion through the origin itself) and includeFriedel, which is always true here:
        /// the scattering factors are real (no anomalous dispersion), so hkl and −h−k−l have the same
        /// intensity, which ReflexionsArray already assumes. diffractRefinementCrystal writes back
        /// its own earlier copy of the crystal afterwards, so only the calls made in between see
        /// these values; they are those RefinementBridge.ConvertCDCrystal computed.
        /// </summary>
        public static void calculateSimilarityIndices(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return;
            }
            bool centrosymmetric = false, inversion = false;
            foreach (SymmetryOperation operation in ReadOperations(crystalPtr))
            {
                CMIntMatrixRec r = operation.Rotation;
                if (r.m11 == -1 && r.m22 == -1 && r.m33 == -1 && r.m12 == 0 && r.m13 == 0 && r.m21 == 0 && r.m23 == 0 && r.m31 == 0 && r.m32 == 0)
                {
                    centrosymmetric = true;
                    CMVectorRec t = operation.Translation;
                    inversion |= IsSamePosition(t, new CMVectorRec(0, 0, 0));
                }
            }
            WriteBoolField<RefinementCrystal>(crystalPtr, "isCentrosymmetric", centrosymmetric);
            WriteBoolField<RefinementCrystal>(crystalPtr, "hasInversionOperator", inversion);
            WriteBoolField<RefinementCrystal>(crystalPtr, "includeFriedel", true);
        }

        /// <summary>
        /// Sets the normalisation of the March–Dollase factor over the equivalents of a reflexion:
        /// 1/n for the n distinct rotations of the crystal's operators. The factor of a reflexion
        /// h is then normalizationForMarchEquation · Σ_R P(Rᵀh), which is the mean of P over the
        /// distinct equivalent planes, since each appears n/m times; with no preferred orientation
        /// (P = 1) it is exactly 1. P itself, (r²cos²α + sin²α/r)^(−3/2), is normalised over the
        /// sphere. A value of 0 or less (never normalised) makes calculateIntensityForReflexion
        /// work it out itself.
        /// </summary>
        public static void normalizeMarchEquation(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return;
            }
            int rotations = DistinctRotations(ReadOperations(crystalPtr)).Count;
            WriteDoubleField<RefinementCrystal>(crystalPtr, "normalizationForMarchEquation", 1.0 / Math.Max(rotations, 1));
        }

        /// <summary>
        /// Calculates the structure factor, the Lorentz-polarisation factor and the intensity of a
        /// reflexion, and stores fReal, fImag, lorentzPol and intensity in it:
        /// F = Σ sites (included) Σ atoms Σ occupants occ·f·T·exp(2πi h·r), with f the X-ray form
        /// factor at s = 1/(2d) (the low-angle Cromer–Mann form, or the high-angle one above
        /// s = 2 Å⁻¹ where there is one) or, for neutrons, the scattering length b; T the
        /// isotropic exp(−8π²U s²) or, with useEllipsoids, the anisotropic exp(−2π² h'ᵀ(a*Ua*)h')
        /// with h' = Rᵀh for the operator R that made the atom. Lp is (1 + cos²2θ)/(sin²θ cosθ)
        /// for X-rays, 1/(sin²θ cosθ) for constant-wavelength neutrons and d⁴ sinθ for time of
        /// flight. intensity = multiplicity·|F|²·Lp·PO, PO the March–Dollase factor when the
        /// crystal uses preferred orientation. A reflexion marked as of the secondary wavelength
        /// is taken at lambda2Angstroms and scaled by radiationIntensityRatio.
        /// </summary>
        public static void calculateIntensityForReflexion(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr)
        {
            if (crystalPtr == IntPtr.Zero || reflexionPtr == IntPtr.Zero || profilePtr == IntPtr.Zero)
            {
                return;
            }
            RefinementCrystal crystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
            SymmetryOperation[] operations = ReadOperations(crystalPtr);

            double d = reflexion.dSpacing > 0 ? reflexion.dSpacing : dSpacingForHKL(crystalPtr, reflexion.h, reflexion.k, reflexion.l);
            reflexion.dSpacing = d;
            bool secondary = isSecondaryWavelengthReflexion(reflexion);
            double lambda = secondary ? profile.lambda2Angstroms : profile.lambdaAngstroms;

            StructureFactor(crystal, operations, reflexion.h, reflexion.k, reflexion.l, d, UsesXRays(profile), out double fReal, out double fImag);
            reflexion.fReal = fReal;
            reflexion.fImag = fImag;
            reflexion.lorentzPol = LorentzPolarisation(profile, d, lambda);
            reflexion.intensity = reflexion.multiplicity * (fReal * fReal + fImag * fImag) * reflexion.lorentzPol
                * PreferredOrientationFactor(crystal, operations, reflexion.h, reflexion.k, reflexion.l);
            if (secondary)
            {
                reflexion.intensity *= profile.radiationIntensityRatio;
            }
            Marshal.StructureToPtr(reflexion, reflexionPtr, false);
        }

        /// <summary>
        /// Makes the reflexion of the secondary wavelength (lambda2Angstroms) that goes with a
        /// primary one: same d-spacing and multiplicity, the Friedel indices −h−k−l as the
        /// dual-wavelength step of RefinementCrystalMultithread describes, marked with
        /// <see cref="SecondaryWavelengthMark"/> in its vtable field, and its intensity calculated at
        /// λ2 and scaled by radiationIntensityRatio (so it is ratio·I₁·Lp(λ2)/Lp(λ1)). A plane that
        /// λ2 cannot reach (λ2 ≥ 2d) gets intensity 0.
        /// </summary>
        /// <returns>The new reflexion, which the caller owns.</returns>
        public static IntPtr secondaryWavelengthReflexion(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr)
        {
            if (reflexionPtr == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
            reflexion.h = -reflexion.h;
            reflexion.k = -reflexion.k;
            reflexion.l = -reflexion.l;
            reflexion.vtable = (nint)SecondaryWavelengthMark;
            reflexion.relativeIntensity = 0;
            IntPtr secondaryPtr = makeReflexion();
            Marshal.StructureToPtr(reflexion, secondaryPtr, false);
            calculateIntensityForReflexion(crystalPtr, secondaryPtr, profilePtr);
            return secondaryPtr;
        }

        /// <summary>Whether a reflexion is of the secondary wavelength (see <see cref="SecondaryWavelengthMark"/>).</summary>
        public static bool isSecondaryWavelengthReflexion(RefinementReflexion reflexion)
        {
            return reflexion.vtable == SecondaryWavelengthMark;
        }

        /// <summary>
        /// Removes and frees the reflexions of a crystal whose intensity is zero: not above 1e-10
        /// of the strongest (which takes in structure factors that vanish only up to rounding), not
        /// positive, or not a number. The order of the others is kept.
        /// </summary>
        public static void removeZeroIntensityReflexions(IntPtr crystalPtr)
        {
            IntPtr refs = crystalPtr == IntPtr.Zero ? IntPtr.Zero : ReadIntPtrField<RefinementCrystal>(crystalPtr, "refs");
            if (refs == IntPtr.Zero)
            {
                return;
            }
            IntPtr[] reflexions = Elements(refs);
            double[] intensities = new double[reflexions.Length];
            double maxIntensity = 0;
            for (int index = 0; index < reflexions.Length; index++)
            {
                intensities[index] = ReadDoubleField<RefinementReflexion>(reflexions[index], "intensity");
                if (intensities[index] > maxIntensity)
                {
                    maxIntensity = intensities[index];
                }
            }
            DynamicArrayRec record = Marshal.PtrToStructure<DynamicArrayRec>(refs);
            int kept = 0;
            for (int index = 0; index < reflexions.Length; index++)
            {
                if (intensities[index] > 0 && intensities[index] > ZeroIntensityFraction * maxIntensity)
                {
                    Marshal.WriteIntPtr(ElementSlot(record.objects, kept++), reflexions[index]);
                }
                else
                {
                    Marshal.FreeHGlobal(reflexions[index]);
                }
            }
            record.count = kept;
            Marshal.StructureToPtr(record, refs, false);
        }

        /// <summary>
        /// Sets the relative intensity of every reflexion of a crystal, 100·I/Imax, and the
        /// crystal's maxIntensity to Imax.
        /// </summary>
        /// <returns>False, with maxIntensity 0, when no reflexion has a positive intensity.</returns>
        public static bool calculateRelativeIntensities(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return false;
            }
            IntPtr[] reflexions = Elements(ReadIntPtrField<RefinementCrystal>(crystalPtr, "refs"));
            double maxIntensity = 0;
            foreach (IntPtr reflexionPtr in reflexions)
            {
                double intensity = ReadDoubleField<RefinementReflexion>(reflexionPtr, "intensity");
                if (intensity > maxIntensity)
                {
                    maxIntensity = intensity;
                }
            }
            WriteDoubleField<RefinementCrystal>(crystalPtr, "maxIntensity", maxIntensity);
            if (!(maxIntensity > 0) || double.IsInfinity(maxIntensity))
            {
                return false;
            }
            foreach (IntPtr reflexionPtr in reflexions)
            {
                double intensity = ReadDoubleField<RefinementReflexion>(reflexionPtr, "intensity");
                WriteDoubleField<RefinementReflexion>(reflexionPtr, "relativeIntensity", 100 * intensity / maxIntensity);
            }
            return true;
        }

        /// <summary>
        /// Sets the position (twoTheta, the x of the peak centre) of every reflexion of a crystal
        /// from its dSpacing. Constant wavelength: 2θ = 2·asin(λ/2d) in degrees plus the zero
        /// shift, with λ2 for reflexions of the secondary wavelength, 180° where λ ≥ 2d. Time of
        /// flight: dtt1·d + dtt2·d² + zero.
        /// </summary>
        public static void calculatePeakPositionsForPlot(IntPtr crystalPtr, IntPtr profilePtr)
        {
            if (crystalPtr == IntPtr.Zero || profilePtr == IntPtr.Zero)
            {
                return;
            }
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            foreach (IntPtr reflexionPtr in Elements(ReadIntPtrField<RefinementCrystal>(crystalPtr, "refs")))
            {
                RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
                double lambda = isSecondaryWavelengthReflexion(reflexion) ? profile.lambda2Angstroms : profile.lambdaAngstroms;
                WriteDoubleField<RefinementReflexion>(reflexionPtr, "twoTheta", PeakPosition(profile, reflexion.dSpacing, lambda));
            }
        }

        #endregion

        #region Physics

        /// <summary>The structure factor of hkl, summed over the included sites.</summary>
        private static void StructureFactor(RefinementCrystal crystal, SymmetryOperation[] operations, int h, int k, int l, double d, bool xRays,
            out double fReal, out double fImag)
        {
            fReal = fImag = 0;
            if (!(d > 0))
            {
                return;
            }
            double s = 1 / (2 * d);
            foreach (IntPtr sitePtr in Elements(crystal.sites))
            {
                RefinementSite site = Marshal.PtrToStructure<RefinementSite>(sitePtr);
                if (!site.include)
                {
                    continue;
                }
                double f = 0;
                foreach (IntPtr occupantPtr in Elements(site.occupants))
                {
                    RefinementSiteOccupant occupant = Marshal.PtrToStructure<RefinementSiteOccupant>(occupantPtr);
                    if (occupant.asf != IntPtr.Zero)
                    {
                        f += occupant.occupancy * ScatteringFactor(Marshal.PtrToStructure<RefinementAtomicScatteringFactor>(occupant.asf), s, xRays);
                    }
                }
                if (f == 0)
                {
                    continue;
                }
                RefinementThermalEllipsoidUij? ellipsoid = site.thermalEllipsoid == IntPtr.Zero
                    ? (RefinementThermalEllipsoidUij?)null
                    : Marshal.PtrToStructure<RefinementThermalEllipsoidUij>(site.thermalEllipsoid);
                foreach (RefinementAtom atom in AtomsOfSite(crystal, operations, site))
                {
                    double t = 1;
                    if (ellipsoid.HasValue)
                    {
                        if (crystal.useEllipsoids)
                        {
                            // The ellipsoid of the site, turned by the operator that made the atom.
                            int hr = h, kr = k, lr = l;
                            int index = (int)atom.symmetryOperator;
                            if (index >= 0 && index < operations.Length)
                            {
                                CMIntMatrixRec r = operations[index].Rotation;
                                hr = r.m11 * h + r.m21 * k + r.m31 * l;
                                kr = r.m12 * h + r.m22 * k + r.m32 * l;
                                lr = r.m13 * h + r.m23 * k + r.m33 * l;
                            }
                            CMMatrixRec u = ellipsoid.Value.uAni;
                            double ha = hr * crystal.aStar, kb = kr * crystal.bStar, lc = lr * crystal.cStar;
                            double q = u.m11 * ha * ha + u.m22 * kb * kb + u.m33 * lc * lc
                                + (u.m12 + u.m21) * ha * kb + (u.m13 + u.m31) * ha * lc + (u.m23 + u.m32) * kb * lc;
                            t = Math.Exp(-2 * Math.PI * Math.PI * q);
                        }
                        else
                        {
                            t = Math.Exp(-8 * Math.PI * Math.PI * ellipsoid.Value.uIso * s * s);
                        }
                    }
                    double phase = 2 * Math.PI * (h * atom.x + k * atom.y + l * atom.z);
                    fReal += f * t * Math.Cos(phase);
                    fImag += f * t * Math.Sin(phase);
                }
            }
        }

        /// <summary>
        /// The atoms of a site; a site that has none gets them here from the operators, each
        /// distinct position with the index of the first operator that gives it.
        /// </summary>
        private static List<RefinementAtom> AtomsOfSite(RefinementCrystal crystal, SymmetryOperation[] operations, RefinementSite site)
        {
            var atoms = new List<RefinementAtom>();
            foreach (IntPtr atomPtr in Elements(site.atoms))
            {
                atoms.Add(Marshal.PtrToStructure<RefinementAtom>(atomPtr));
            }
            if (atoms.Count > 0)
            {
                return atoms;
            }
            var position = new CMVectorRec(site.x, site.y, site.z);
            for (int index = 0; index < operations.Length; index++)
            {
                CMVectorRec p = Apply(operations[index], position, crystal.originShift);
                if (!atoms.Exists(atom => IsSamePosition(new CMVectorRec(atom.x, atom.y, atom.z), p)))
                {
                    atoms.Add(new RefinementAtom { x = p.x, y = p.y, z = p.z, symmetryOperator = index });
                }
            }
            if (atoms.Count == 0)
            {
                atoms.Add(new RefinementAtom { x = site.x, y = site.y, z = site.z, symmetryOperator = -1 });
            }
            return atoms;
        }

        /// <summary>
        /// The scattering factor at s = sinθ/λ: for X-rays the form factor in electrons, for
        /// neutrons the scattering length b in fm; 0 where the table gives none.
        /// </summary>
        private static double ScatteringFactor(RefinementAtomicScatteringFactor asf, double s, bool xRays)
        {
            if (!xRays)
            {
                return asf.hasB ? asf.b : 0;
            }
            if (asf.hasXHi && (s > CDAtomicScatteringFactor.HighAngleLimit || !asf.hasXLo))
            {
                return Math.Exp(asf.xHi0 + s * (asf.xHi1 + s * (asf.xHi2 + s * asf.xHi3)));
            }
            if (!asf.hasXLo)
            {
                return 0;
            }
            double s2 = s * s;
            return asf.xLo0 * Math.Exp(-asf.xLo4 * s2) + asf.xLo1 * Math.Exp(-asf.xLo5 * s2)
                + asf.xLo2 * Math.Exp(-asf.xLo6 * s2) + asf.xLo3 * Math.Exp(-asf.xLo7 * s2) + asf.xLo8;
        }

        /// <summary>The Lorentz-polarisation factor of a plane at a wavelength; 0 where λ cannot reach it.</summary>
        private static double LorentzPolarisation(RefinementProfile profile, double d, double lambda)
        {
            if (!(d > 0))
            {
                return 0;
            }
            if (IsTimeOfFlight(profile))
            {
                return d * d * d * d * Math.Sin(profile.twoThetaTOF / 2 * DegToRad);
            }
            double sinTheta = lambda / (2 * d);
            if (!(sinTheta > 0) || sinTheta >= 1)
            {
                return 0;
            }
            double cosTheta = Math.Sqrt(1 - sinTheta * sinTheta);
            double lorentz = 1 / (sinTheta * sinTheta * cosTheta);
            if (!UsesXRays(profile))
            {
                return lorentz;
            }
            double cosTwoTheta = 1 - 2 * sinTheta * sinTheta;
            return (1 + cosTwoTheta * cosTwoTheta) * lorentz;
        }

        /// <summary>The x of a peak centre: 2θ in degrees, or the time of flight.</summary>
        private static double PeakPosition(RefinementProfile profile, double d, double lambda)
        {
            if (IsTimeOfFlight(profile))
            {
                return profile.dtt1 * d + profile.dtt2 * d * d + profile.zero;
            }
            double sinTheta = d > 0 ? lambda / (2 * d) : 1;
            return (sinTheta >= 1 ? 180 : 2 * Math.Asin(sinTheta) / DegToRad) + profile.zero;
        }

        /// <summary>
        /// The March–Dollase factor of hkl, averaged over its equivalent planes (see
        /// normalizeMarchEquation); 1 without preferred orientation. The coefficient r is
        /// 1 − amount/100 for plates and its inverse for needles, held within [0.01, 100]; α is the
        /// angle between the plane normal and the preferred direction, a plane normal [hkl] or a
        /// lattice vector [uvw].
        /// </summary>
        private static double PreferredOrientationFactor(RefinementCrystal crystal, SymmetryOperation[] operations, int h, int k, int l)
        {
            double amount = Clamp(crystal.preferredOrientationAmount, 0, 100);
            CMVectorRec p = crystal.preferredOrientationVector;
            if (!crystal.usePreferredOrientation || !(amount > 0) || (p.x == 0 && p.y == 0 && p.z == 0))
            {
                return 1;
            }

            // The Crystal.cs comment gives 0 = plates, 1 = needles, but RefinementBridge stores
            // (int)PreferredOrientationType, Plates 1 and Needles 2: only 2 is read as needles.
            bool needles = crystal.preferredOrientationType == (int)PreferredOrientationType.Needles;
            double r = Math.Max(1 - amount / 100, MinimumMarchCoefficient);
            if (needles)
            {
                r = 1 / r;
            }
            bool latticeVector = crystal.preferredOrientationVectorType == VectorType.LatticeVector;
            CMMatrixRec gStar = crystal.reciprocalMetricTensor;
            double pLength = Math.Sqrt(latticeVector
                ? QuadraticForm(crystal.directMetricTensor, p.x, p.y, p.z)
                : QuadraticForm(gStar, p.x, p.y, p.z));
            if (!(pLength > 0))
            {
                return 1;
            }

            List<CMIntMatrixRec> rotations = DistinctRotations(operations);
            double normalization = crystal.normalizationForMarchEquation > 0 ? crystal.normalizationForMarchEquation : 1.0 / rotations.Count;
            double sum = 0;
            foreach (CMIntMatrixRec rotation in rotations)
            {
                double hr = rotation.m11 * h + rotation.m21 * k + rotation.m31 * l;
                double kr = rotation.m12 * h + rotation.m22 * k + rotation.m32 * l;
                double lr = rotation.m13 * h + rotation.m23 * k + rotation.m33 * l;
                double hLength = Math.Sqrt(QuadraticForm(gStar, hr, kr, lr));
                double dot = latticeVector
                    ? hr * p.x + kr * p.y + lr * p.z
                    : hr * (gStar.m11 * p.x + gStar.m12 * p.y + gStar.m13 * p.z)
                        + kr * (gStar.m21 * p.x + gStar.m22 * p.y + gStar.m23 * p.z)
                        + lr * (gStar.m31 * p.x + gStar.m32 * p.y + gStar.m33 * p.z);
                double cos2 = hLength > 0 ? Clamp(dot / (hLength * pLength), -1, 1) : 0;
                cos2 *= cos2;
                sum += Math.Pow(r * r * cos2 + (1 - cos2) / r, -1.5);
            }
            return normalization * sum;
        }

        private static bool UsesXRays(RefinementProfile profile)
        {
            switch (profile.refinementType)
            {
                case RefinementType.kRefinementTypeConstantWavelengthXRays:
                    return true;
                case RefinementType.kRefinementTypeConstantWavelengthNeutrons:
                case RefinementType.kRefinementTypeTimeOfFlightNeutrons:
                    return false;
                default:
                    return profile.radiationType != RadiationType.Neutrons;
            }
        }

        private static bool IsTimeOfFlight(RefinementProfile profile)
        {
            return profile.refinementType == RefinementType.kRefinementTypeTimeOfFlightNeutrons
                || profile.profileType == RefinementProfileType.kRefinementTimeOfFlightProfile1
                || profile.profileType == RefinementProfileType.kRefinementTimeOfFlightProfile2;
        }

        #endregion

        #region Symmetry helpers

        /// <summary>An operator read from its record: the rotation and translation, without the strings.</summary>
        private struct SymmetryOperation
        {
            public CMIntMatrixRec Rotation;
            public CMVectorRec Translation;
        }

        /// <summary>Reads an operator field by field: this runs for every operator of every plane tried.</summary>
        private static SymmetryOperation ReadOperation(IntPtr operatorPtr)
        {
            long rot = operatorPtr.ToInt64() + rotOffset;
            long trans = operatorPtr.ToInt64() + transOffset;
            return new SymmetryOperation
            {
                Rotation = new CMIntMatrixRec
                {
                    m11 = Marshal.ReadInt32(new IntPtr(rot)), m12 = Marshal.ReadInt32(new IntPtr(rot + 4)), m13 = Marshal.ReadInt32(new IntPtr(rot + 8)),
                    m21 = Marshal.ReadInt32(new IntPtr(rot + 12)), m22 = Marshal.ReadInt32(new IntPtr(rot + 16)), m23 = Marshal.ReadInt32(new IntPtr(rot + 20)),
                    m31 = Marshal.ReadInt32(new IntPtr(rot + 24)), m32 = Marshal.ReadInt32(new IntPtr(rot + 28)), m33 = Marshal.ReadInt32(new IntPtr(rot + 32)),
                },
                Translation = new CMVectorRec(
                    BitConverter.Int64BitsToDouble(Marshal.ReadInt64(new IntPtr(trans))),
                    BitConverter.Int64BitsToDouble(Marshal.ReadInt64(new IntPtr(trans + 8))),
                    BitConverter.Int64BitsToDouble(Marshal.ReadInt64(new IntPtr(trans + 16)))),
            };
        }

        private static bool SameRotation(CMIntMatrixRec a, CMIntMatrixRec b)
        {
            return a.m11 == b.m11 && a.m12 == b.m12 && a.m13 == b.m13 && a.m21 == b.m21 && a.m22 == b.m22 && a.m23 == b.m23
                && a.m31 == b.m31 && a.m32 == b.m32 && a.m33 == b.m33;
        }

        /// <summary>The operators of a crystal; none when it has no operator array.</summary>
        private static SymmetryOperation[] ReadOperations(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return new SymmetryOperation[0];
            }
            IntPtr[] geps = Elements(ReadIntPtrField<RefinementCrystal>(crystalPtr, "geps"));
            var operations = new SymmetryOperation[geps.Length];
            for (int index = 0; index < geps.Length; index++)
            {
                operations[index] = ReadOperation(geps[index]);
            }
            return operations;
        }

        /// <summary>The distinct rotations of a set of operators; the identity alone when there are none.</summary>
        private static List<CMIntMatrixRec> DistinctRotations(SymmetryOperation[] operations)
        {
            var rotations = new List<CMIntMatrixRec>();
            foreach (SymmetryOperation operation in operations)
            {
                if (!rotations.Exists(r => SameRotation(r, operation.Rotation)))
                {
                    rotations.Add(operation.Rotation);
                }
            }
            if (rotations.Count == 0)
            {
                rotations.Add(new CMIntMatrixRec { m11 = 1, m22 = 1, m33 = 1 });
            }
            return rotations;
        }

        /// <summary>The distinct planes Rᵀh (and −Rᵀh), the plane itself first.</summary>
        private static List<CMIntVectorRec> EquivalentPlanes(SymmetryOperation[] operations, CMIntVectorRec v, bool includeFriedelMates)
        {
            var planes = new List<CMIntVectorRec> { v };
            foreach (CMIntMatrixRec r in DistinctRotations(operations))
            {
                var plane = new CMIntVectorRec(
                    r.m11 * v.x + r.m21 * v.y + r.m31 * v.z,
                    r.m12 * v.x + r.m22 * v.y + r.m32 * v.z,
                    r.m13 * v.x + r.m23 * v.y + r.m33 * v.z);
                AddDistinct(planes, plane);
                if (includeFriedelMates)
                {
                    AddDistinct(planes, new CMIntVectorRec(-plane.x, -plane.y, -plane.z));
                }
            }
            return planes;
        }

        private static void AddDistinct(List<CMIntVectorRec> planes, CMIntVectorRec plane)
        {
            if (!planes.Exists(p => p.x == plane.x && p.y == plane.y && p.z == plane.z))
            {
                planes.Add(plane);
            }
        }

        /// <summary>x' = R(x − s) + t + s.</summary>
        private static CMVectorRec Apply(SymmetryOperation operation, CMVectorRec v, CMVectorRec s)
        {
            CMIntMatrixRec r = operation.Rotation;
            double x = v.x - s.x, y = v.y - s.y, z = v.z - s.z;
            return new CMVectorRec(
                r.m11 * x + r.m12 * y + r.m13 * z + operation.Translation.x + s.x,
                r.m21 * x + r.m22 * y + r.m23 * z + operation.Translation.y + s.y,
                r.m31 * x + r.m32 * y + r.m33 * z + operation.Translation.z + s.z);
        }

        /// <summary>Whether two fractional positions are the same, a lattice translation apart.</summary>
        private static bool IsSamePosition(CMVectorRec a, CMVectorRec b)
        {
            double dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return Math.Abs(dx - Math.Round(dx)) < PositionTolerance
                && Math.Abs(dy - Math.Round(dy)) < PositionTolerance
                && Math.Abs(dz - Math.Round(dz)) < PositionTolerance;
        }

        #endregion

        #region Cell helpers

        /// <summary>a, b, c, α, β, γ of a crystal.</summary>
        private static double[] ReadCell(IntPtr crystalPtr)
        {
            return new[]
            {
                ReadDoubleField<RefinementCrystal>(crystalPtr, "a"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "b"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "c"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "alpha"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "beta"),
                ReadDoubleField<RefinementCrystal>(crystalPtr, "gamma"),
            };
        }

        /// <summary>vᵀMv.</summary>
        private static double QuadraticForm(CMMatrixRec m, double x, double y, double z)
        {
            return x * (m.m11 * x + m.m12 * y + m.m13 * z) + y * (m.m21 * x + m.m22 * y + m.m23 * z) + z * (m.m31 * x + m.m32 * y + m.m33 * z);
        }

        /// <summary>a = b = c and α = β = γ ≠ 90°.</summary>
        private static bool IsRhombohedralAxes(double[] cell)
        {
            const double tolerance = 1e-4;
            return Math.Abs(cell[0] - cell[1]) < tolerance && Math.Abs(cell[1] - cell[2]) < tolerance
                && Math.Abs(cell[3] - cell[4]) < tolerance && Math.Abs(cell[4] - cell[5]) < tolerance
                && Math.Abs(cell[3] - 90) > tolerance;
        }

        private static bool IsOdd(int n)
        {
            return (n & 1) != 0;
        }

        private static double Clamp(double value, double min, double max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        #endregion

        #region Memory helpers

        /// <summary>Allocates a zeroed block of a number of bytes.</summary>
        private static IntPtr AllocZeroed(int size)
        {
            IntPtr block = Marshal.AllocHGlobal(Math.Max(size, 1));
            Marshal.Copy(new byte[Math.Max(size, 1)], 0, block, Math.Max(size, 1));
            return block;
        }

        /// <summary>Allocates a zeroed block of the marshalled size of a record.</summary>
        private static IntPtr AllocZeroed<T>()
        {
            return AllocZeroed(Marshal.SizeOf(typeof(T)));
        }

        /// <summary>Frees a record and the strings the marshaller allocated for it.</summary>
        private static void FreeRecord<T>(IntPtr record)
        {
            if (record != IntPtr.Zero)
            {
                Marshal.DestroyStructure(record, typeof(T));
                Marshal.FreeHGlobal(record);
            }
        }

        /// <summary>Frees a site with its atoms, its occupants and their scattering factors, and its ellipsoid.</summary>
        private static void FreeSite(IntPtr sitePtr)
        {
            if (sitePtr == IntPtr.Zero)
            {
                return;
            }
            RefinementSite site = Marshal.PtrToStructure<RefinementSite>(sitePtr);
            foreach (IntPtr atomPtr in Elements(site.atoms))
            {
                Marshal.FreeHGlobal(atomPtr);
            }
            freeDynamicArray(site.atoms);
            foreach (IntPtr occupantPtr in Elements(site.occupants))
            {
                IntPtr asf = ReadIntPtrField<RefinementSiteOccupant>(occupantPtr, "asf");
                if (asf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(asf);
                }
                FreeRecord<RefinementSiteOccupant>(occupantPtr);
            }
            freeDynamicArray(site.occupants);
            if (site.thermalEllipsoid != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(site.thermalEllipsoid);
            }
            FreeRecord<RefinementSite>(sitePtr);
        }

        /// <summary>The elements of a dynamic array; none for IntPtr.Zero.</summary>
        private static IntPtr[] Elements(IntPtr arrayPtr)
        {
            if (arrayPtr == IntPtr.Zero)
            {
                return new IntPtr[0];
            }
            DynamicArrayRec record = Marshal.PtrToStructure<DynamicArrayRec>(arrayPtr);
            var elements = new IntPtr[Math.Max(record.count, 0)];
            for (int index = 0; index < elements.Length; index++)
            {
                elements[index] = Marshal.ReadIntPtr(ElementSlot(record.objects, index));
            }
            return elements;
        }

        /// <summary>The address of slot index in a table of pointers.</summary>
        private static IntPtr ElementSlot(IntPtr objects, int index)
        {
            return new IntPtr(objects.ToInt64() + (long)index * IntPtr.Size);
        }

        /// <summary>The address of a field of a record, from its marshalled offset.</summary>
        private static IntPtr FieldAddress<T>(IntPtr record, string field)
        {
            string key = typeof(T).Name + "." + field;
            IntPtr offset;
            lock (fieldOffsets)
            {
                if (!fieldOffsets.TryGetValue(key, out offset))
                {
                    offset = Marshal.OffsetOf(typeof(T), field);
                    fieldOffsets[key] = offset;
                }
            }
            return new IntPtr(record.ToInt64() + offset.ToInt64());
        }

        private static double ReadDoubleField<T>(IntPtr record, string field)
        {
            return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(FieldAddress<T>(record, field)));
        }

        private static void WriteDoubleField<T>(IntPtr record, string field, double value)
        {
            Marshal.WriteInt64(FieldAddress<T>(record, field), BitConverter.DoubleToInt64Bits(value));
        }

        private static IntPtr ReadIntPtrField<T>(IntPtr record, string field)
        {
            return Marshal.ReadIntPtr(FieldAddress<T>(record, field));
        }

        private static void WriteIntPtrField<T>(IntPtr record, string field, IntPtr value)
        {
            Marshal.WriteIntPtr(FieldAddress<T>(record, field), value);
        }

        /// <summary>Writes a one-byte (I1) bool field.</summary>
        private static void WriteBoolField<T>(IntPtr record, string field, bool value)
        {
            Marshal.WriteByte(FieldAddress<T>(record, field), (byte)(value ? 1 : 0));
        }

        #endregion
    }
}
