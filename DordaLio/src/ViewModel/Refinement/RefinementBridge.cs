/*
 * Converts crystal models between managed objects and native refinement structures, in both
 * directions. The convert*CD* methods first ask RefinementWrapper for a native struct. They copy
 * it into a managed value with Marshal.PtrToStructure, fill its fields, write it back with
 * Marshal.StructureToPtr and return the pointer. Nested atoms, occupants, sites and symmetry
 * operators are placed in native dynamic arrays built with makeDynamicArrayWithCapacity and
 * addObjectToDynamicArray. The convertRefinement* methods go the other way: they read the pointer
 * in each array slot and build new managed objects. ConvertCDCrystal drives the outbound path for
 * a whole crystal, and the three Rec structs at the end carry matrices and vectors as flat fields
 * for marshaling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using CymeTec;
using System.Windows.Media.Animation;
using DordaLio.Model;
using CymeTec.Internal;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// Static helpers only, with no state kept between calls; each pointer returned refers to
    /// native memory created by RefinementWrapper during that call.
    /// </summary>
    public class RefinementBridge
    {
        /// <summary>
        /// A null atom gives IntPtr.Zero, which convertCDSite still appends to its native array;
        /// otherwise only the three coordinates are passed to the native factory.
        /// </summary>
        public static IntPtr convertCDAtom(CDAtom atom)
        {
            if (atom == null)
                return IntPtr.Zero;
            return RefinementWrapper.makeRefinementAtom(atom.X, atom.Y, atom.Z);
        }
        /// <summary>
        /// Copies only x, y and z into a new CDAtom; other native fields, such as the
        /// symmetryOperator set in ConvertCDCrystal, are not carried back.
        /// </summary>
        public static CDAtom convertRefinementAtom(RefinementAtom refinementAtom)
        {
            CDAtom atom = new CDAtom(refinementAtom.x, refinementAtom.y, refinementAtom.z);
            return atom;
        }

        /// <summary>
        /// Yields IntPtr.Zero for a null factor or when the native allocation fails, so callers
        /// must check the result. The flags HasB, HasXHi and HasXLo are copied alongside the groups
        /// they describe: B, the four XHi terms and the nine XLo terms.
        /// </summary>
        public static IntPtr convertCDAtomicScatteringFactor(CDAtomicScatteringFactor asf)
        {
            if (asf == null)
                return IntPtr.Zero;
            IntPtr p = RefinementWrapper.makeRefinementAtomicScatteringFactor();
            if (p == IntPtr.Zero)
                return IntPtr.Zero;
            // The native struct is read into a managed copy first, so any field this method does
            // not set keeps the value makeRefinementAtomicScatteringFactor gave it.
            RefinementAtomicScatteringFactor refinementASF = (RefinementAtomicScatteringFactor)Marshal.PtrToStructure(p, typeof(RefinementAtomicScatteringFactor));
            refinementASF.hasB = asf.HasB;
            refinementASF.hasXHi = asf.HasXHi;
            refinementASF.hasXLo = asf.HasXLo;
            refinementASF.b = asf.B;
            refinementASF.xHi0 = asf.XHi0;
            refinementASF.xHi1 = asf.XHi1;
            refinementASF.xHi2 = asf.XHi2;
            refinementASF.xHi3 = asf.XHi3;
            refinementASF.xLo0 = asf.XLo0;
            refinementASF.xLo1 = asf.XLo1;
            refinementASF.xLo2 = asf.XLo2;
            refinementASF.xLo3 = asf.XLo3;
            refinementASF.xLo4 = asf.XLo4;
            refinementASF.xLo5 = asf.XLo5;
            refinementASF.xLo6 = asf.XLo6;
            refinementASF.xLo7 = asf.XLo7;
            refinementASF.xLo8 = asf.XLo8;
            // Passing true makes the marshaler release data referenced by the old contents of p
            // before writing; the other writers in this class pass false.
            Marshal.StructureToPtr(refinementASF, p, true);
            return p;
        }

        /// <summary>
        /// Builds a new managed factor field by field, the exact reverse of
        /// convertCDAtomicScatteringFactor, flags included.
        /// </summary>
        public static CDAtomicScatteringFactor convertRefinementAtomicScatteringFactor(RefinementAtomicScatteringFactor refinementASF)
        {
            CDAtomicScatteringFactor asf = new CDAtomicScatteringFactor()
            {
                HasB = refinementASF.hasB,
                HasXHi = refinementASF.hasXHi,
                HasXLo = refinementASF.hasXLo,                
                B = refinementASF.b,
                XHi0 = refinementASF.xHi0,
                XHi1 = refinementASF.xHi1,
                XHi2 = refinementASF.xHi2,
                XHi3 = refinementASF.xHi3,
                XLo0 = refinementASF.xLo0,
                XLo1 = refinementASF.xLo1,
                XLo2 = refinementASF.xLo2,
                XLo3 = refinementASF.xLo3,
                XLo4 = refinementASF.xLo4,
                XLo5 = refinementASF.xLo5,
                XLo6 = refinementASF.xLo6,
                XLo7 = refinementASF.xLo7,
                XLo8 = refinementASF.xLo8,
            };
            return asf;
        }

        /// <summary>
        /// The scattering factor is converted first so its pointer can be handed to the native
        /// constructor; a null Asf passes IntPtr.Zero there. The symbol crosses as UTF-8 from
        /// StringUtils.ToUTF8 with true as its second argument.
        /// </summary>
        public static IntPtr convertCDSiteOccupant(CDSiteOccupant occupant)
        {
            if (occupant == null)
                return IntPtr.Zero;
            IntPtr asfp = RefinementBridge.convertCDAtomicScatteringFactor(occupant.Asf);
            IntPtr p                = RefinementWrapper.makeRefinementSiteOccupant(StringUtils.ToUTF8(occupant.Symbol, true), occupant.Occupancy, asfp);
            return p;           
        }
        /// <summary>
        /// The native occupant holds its scattering factor by pointer, so that struct is read from
        /// refinementOccupant.asf before conversion; symbol and occupancy go straight into the
        /// CDSiteOccupant constructor.
        /// </summary>
        public static CDSiteOccupant convertRefinementSiteOccupant(RefinementSiteOccupant refinementOccupant)
        {
            CDSiteOccupant occupant = new CDSiteOccupant(refinementOccupant.symbol, refinementOccupant.occupancy);
            RefinementAtomicScatteringFactor asf = Marshal.PtrToStructure<RefinementAtomicScatteringFactor>(refinementOccupant.asf);            
            occupant.Asf = RefinementBridge.convertRefinementAtomicScatteringFactor(asf);
            return occupant;
        }

        /// <summary>
        /// Same allocate, read, fill and write-back pattern as the scattering factor, with
        /// IntPtr.Zero on null input or failed allocation. The 3x3 anisotropic matrix is flattened
        /// through CMMatrixRec so it marshals inline.
        /// </summary>
        public static IntPtr convertCMThermalEllipsoidUij(CDThermalEllipsoidUij thermalEllipsoidUij)
        {
            if (thermalEllipsoidUij == null)
                return IntPtr.Zero;
            IntPtr p = RefinementWrapper.makeRefinementThermalEllipsoidUij();
            if (p == IntPtr.Zero)
                return IntPtr.Zero;
            RefinementThermalEllipsoidUij refinementThermalEllipsoidUij = (RefinementThermalEllipsoidUij)Marshal.PtrToStructure(p, typeof(RefinementThermalEllipsoidUij));
            refinementThermalEllipsoidUij.uIso = thermalEllipsoidUij.UIso;
            refinementThermalEllipsoidUij.uAni = new CMMatrixRec(thermalEllipsoidUij.UAni);
            Marshal.StructureToPtr(refinementThermalEllipsoidUij, p, false);
            return p;
        }
        /// <summary>
        /// Rebuilds UAni from the flat CMMatrixRec fields and copies UIso.
        /// </summary>
        public static CDThermalEllipsoidUij convertRefinementThermalEllipsoidUij(RefinementThermalEllipsoidUij refinementThermalEllipsoidUij)
        {
            CDThermalEllipsoidUij thermalEllipsoidUij = new CDThermalEllipsoidUij()
            {
                UAni = refinementThermalEllipsoidUij.uAni.ToMatrix(),
                UIso = refinementThermalEllipsoidUij.uIso,
            };
            
            return thermalEllipsoidUij;
        }

        /// <summary>
        /// Renames duplicate labels in place on the crystal passed in, appending a counter that
        /// starts at 2 to the label the site had on entry. For sites O, O, O: the first keeps O,
        /// the second becomes O2, and the third finds O and O2 taken and ends as O3. Labels made
        /// earlier count too, so O, O2, O gives O, O2, O3. A null crystal, a null site list, or
        /// fewer than two sites leaves everything unchanged.
        /// </summary>
        public static void makeUniqueSiteLabels(CMCrystal crystal)
        {
            if (crystal == null)
                return;
            ReadOnlyCollection<CDSite> sites = crystal.Sites;
            if (sites == null || sites.Count < 2)
                return;
            HashSet<string> labels = new HashSet<string>();
            foreach (CDSite site in sites)
            {
                string lbl = site.Label;
                int lblIndex = 1;
                // The test reads site.Label, which changes on each pass, but the suffix is always
                // added to lbl, the label on entry, so suffixes never pile up into forms like O23.
                while (labels.Contains(site.Label))
                {
                    site.Label = lbl + string.Format("{0}", ++lblIndex);
                }
                labels.Add(site.Label);
            }
        }
        /// <summary>
        /// Builds a native site with its atoms and occupants, returning IntPtr.Zero for a null site
        /// or failed allocation. ThermalEllipsoid is cast to CDThermalEllipsoidUij, so any other
        /// ellipsoid type throws InvalidCastException; ConvertCDCrystal calls
        /// MakeAllSitesAnisotropicUij before reaching here.
        /// </summary>
        public static IntPtr convertCDSite(CDSite site)
        {
            if (site == null)
                return IntPtr.Zero;
            IntPtr p = RefinementWrapper.makeEmptySite();
            if (p == IntPtr.Zero)
                return IntPtr.Zero;
            RefinementSite refinementSite = (RefinementSite)Marshal.PtrToStructure(p, typeof(RefinementSite));
            refinementSite.x = site.X;
            refinementSite.y = site.Y;
            refinementSite.z = site.Z;
            refinementSite.include = site.Include;
            refinementSite.simIndex = (uint)site.SimIndex;
            refinementSite.label = StringUtils.ToUTF8(site.Label, true);
            CDThermalEllipsoidUij thermalEllipsoidUij = (CDThermalEllipsoidUij)site.ThermalEllipsoid;
            refinementSite.thermalEllipsoid = RefinementBridge.convertCMThermalEllipsoidUij(thermalEllipsoidUij);
            // Both native arrays are created with the managed counts as capacity before they are
            // filled.
            refinementSite.atoms = RefinementWrapper.makeDynamicArrayWithCapacity(site.Atoms.Count);
            refinementSite.occupants = RefinementWrapper.makeDynamicArrayWithCapacity(site.Occupants.Count);
            // Each atom pointer is appended even when convertCDAtom returned IntPtr.Zero for a
            // null entry, so native slots line up with managed indices.
            foreach (CDAtom atom in site.Atoms)
            {
                IntPtr atomPtr = RefinementBridge.convertCDAtom(atom);
                RefinementWrapper.addObjectToDynamicArray(refinementSite. atoms, atomPtr);
            }

            // SortOccupants is called on the site passed in, before any occupant is appended, so
            // the native array follows the order it leaves.
            site.SortOccupants();
            foreach (CDSiteOccupant occupant in site.Occupants)
            {
                IntPtr occupantPtr = RefinementBridge.convertCDSiteOccupant(occupant);
                RefinementWrapper.addObjectToDynamicArray(refinementSite.occupants, occupantPtr);
            }
            // Written back only after both arrays and the ellipsoid pointer are set, because the
            // managed copy is what holds those pointers.
            Marshal.StructureToPtr(refinementSite, p, false);
            return p;
        }
        /// <summary>
        /// Reverse of convertCDSite: scalar fields are copied, then each native array is walked
        /// slot by slot. The thermal ellipsoid is read through its pointer and rebuilt as a
        /// CDThermalEllipsoidUij.
        /// </summary>
        public static CDSite convertRefinementSite(RefinementSite refinementSite)
        {
            CDSite site = new CDSite();
            site.X = refinementSite.x;
            site.Y = refinementSite.y;
            site.Z = refinementSite.z;
            site.Include = refinementSite.include;
            site.SimIndex = (int)refinementSite.simIndex;
            site.Label = refinementSite.label;
            List<CDSiteOccupant> occupants = new List<CDSiteOccupant>();
            DynamicArrayRec arrayRec = Marshal.PtrToStructure<DynamicArrayRec>(refinementSite.occupants);
            for (int index = 0; index < arrayRec.count; index++)
            {
                // A DynamicArrayRec holds a count and a pointer to a block of element pointers.
                // Slot index lies index * IntPtr.Size bytes in, so in a 64-bit process slot 2 is
                // at offset 16, and ReadIntPtr fetches the element pointer stored there.
                IntPtr p = Marshal.ReadIntPtr(new IntPtr(((IntPtr)arrayRec.objects).ToInt64() + index * IntPtr.Size));
                RefinementSiteOccupant refinementOccupant = Marshal.PtrToStructure<RefinementSiteOccupant>(p);
                CDSiteOccupant occupant = convertRefinementSiteOccupant(refinementOccupant);
                occupants.Add(occupant);
            }
            site.Occupants = occupants;

            List<CDAtom> atoms = new List<CDAtom>();
            DynamicArrayRec atomsRec = Marshal.PtrToStructure<DynamicArrayRec>(refinementSite.atoms);
            for (int index = 0; index < atomsRec.count; index++)
            {
                IntPtr p = Marshal.ReadIntPtr(new IntPtr(((IntPtr)atomsRec.objects).ToInt64() + index * IntPtr.Size));
                RefinementAtom refinementAtom = Marshal.PtrToStructure<RefinementAtom>(p);
                CDAtom atom = convertRefinementAtom(refinementAtom);
                atoms.Add(atom);
            }
            site.Atoms = atoms;

            RefinementThermalEllipsoidUij refinementThermalEllipsoidUij = Marshal.PtrToStructure<RefinementThermalEllipsoidUij>(refinementSite.thermalEllipsoid);
            site.ThermalEllipsoid = RefinementBridge.convertRefinementThermalEllipsoidUij(refinementThermalEllipsoidUij);
            return site;
        }

        /// <summary>
        /// Flattens rotation and translation into CMIntMatrixRec and CMVectorRec and passes the
        /// three coordinate strings as UTF-8; null input or failed allocation gives IntPtr.Zero.
        /// </summary>
        public static IntPtr convertCMSymmetryOperator(CDSymmetryOperator gep)
        {
            if (gep == null)
                return IntPtr.Zero;
            IntPtr p = RefinementWrapper.makeRefinementSymmetryOperator();
            if (p == IntPtr.Zero)
                return IntPtr.Zero;
            RefinementSymmetryOperator refinementGEP = (RefinementSymmetryOperator)Marshal.PtrToStructure(p, typeof(RefinementSymmetryOperator));
            refinementGEP.rot = new CMIntMatrixRec(gep.Rotation);
            refinementGEP.trans = new CMVectorRec(gep.Transformation);
            refinementGEP.xString = StringUtils.ToUTF8(gep.XString, true);
            refinementGEP.yString = StringUtils.ToUTF8(gep.YString, true);
            refinementGEP.zString = StringUtils.ToUTF8(gep.ZString, true);
            Marshal.StructureToPtr(refinementGEP, p, false);
            return p;
        }
        /// <summary>
        /// Only rot and trans are read back; the xString, yString and zString written by
        /// convertCMSymmetryOperator are not restored.
        /// </summary>
        public static CDSymmetryOperator convertRefinementSymmetryOperator(RefinementSymmetryOperator refinementGEP)
        {
            CDSymmetryOperator gep = new CDSymmetryOperator()
            {
                Rotation = refinementGEP.rot.ToMatrix(),
                Transformation = refinementGEP.trans.ToVector(),
            };
            return gep;
        }
        /// <summary>
        /// Rebuilds a CMCrystal from native data. Scalar and tensor fields are copied first, then
        /// the symmetry operator and site arrays are walked with the same slot arithmetic as
        /// convertRefinementSite.
        /// </summary>
        public static CMCrystal ConvertRefinementCrystal(RefinementCrystal refinementCrystal, RefinementProfile profile)
        {
            CMCrystal crystal = new CMCrystal();
            crystal.A = refinementCrystal.a;
            crystal.B = refinementCrystal.b;
            crystal.C = refinementCrystal.c;
            crystal.Alpha = refinementCrystal.alpha;
            crystal.Beta = refinementCrystal.beta;
            crystal.Gamma = refinementCrystal.gamma;
            crystal.AStar = refinementCrystal.aStar;
            crystal.BStar = refinementCrystal.bStar;
            crystal.CStar = refinementCrystal.cStar;
            crystal.AlphaStar = refinementCrystal.alphaStar;
            crystal.BetaStar = refinementCrystal.betaStar;
            crystal.GammaStar = refinementCrystal.gammaStar;
            crystal.Volume = refinementCrystal.volume;
            crystal.ReciprocalMetricTensor = refinementCrystal.reciprocalMetricTensor.ToMatrix();
            crystal.DirectMetricTensor = refinementCrystal.directMetricTensor.ToMatrix();
            crystal.LatticeType = refinementCrystal.ltyp;
            crystal.SpaceGroupSymbol = refinementCrystal.spaceGroupSymbol;
            crystal.OriginShift = refinementCrystal.originShift.ToVector();
            crystal.UseEllipsoids = refinementCrystal.useEllipsoids;
            crystal.MaxIntensity = refinementCrystal.maxIntensity;
            crystal.ParticleSize = refinementCrystal.particleSize;
            crystal.Strain = refinementCrystal.strain;
            crystal.UsePreferredOrientation = refinementCrystal.usePreferredOrientation;
            // The native side stores the orientation type as an int; this cast and the one in
            // ConvertCDCrystal must stay paired.
            crystal.PreferredOrientationType = (PreferredOrientationType)refinementCrystal.preferredOrientationType;
            crystal.PreferredOrientationAmount = refinementCrystal.preferredOrientationAmount;
            crystal.PreferredOrientationVector = refinementCrystal.preferredOrientationVector.ToVector();
            crystal.PreferredOrientationVectorType = refinementCrystal.preferredOrientationVectorType;
            crystal.IsCentroSymmetric = refinementCrystal.isCentrosymmetric;
            crystal.HasInversionOperator = refinementCrystal.hasInversionOperator;
            List<CDSymmetryOperator> gepList = new List<CDSymmetryOperator>();
            DynamicArrayRec arrayRec = Marshal.PtrToStructure<DynamicArrayRec>(refinementCrystal.geps);
            for (int index = 0; index < arrayRec.count; index++)
            {
                IntPtr p = Marshal.ReadIntPtr(new IntPtr(((IntPtr)arrayRec.objects).ToInt64() + index * IntPtr.Size));
                RefinementSymmetryOperator refinementSymmetryOperator = Marshal.PtrToStructure<RefinementSymmetryOperator>(p);
                CDSymmetryOperator gep = convertRefinementSymmetryOperator(refinementSymmetryOperator);
                gepList.Add(gep);
            }
            crystal.Geps = gepList;
            List<CDSite> siteList = new List<CDSite>();
            DynamicArrayRec siteArrayRec = Marshal.PtrToStructure<DynamicArrayRec>(refinementCrystal.sites);
            for (int index = 0; index < siteArrayRec.count; index++)
            {
                IntPtr p = Marshal.ReadIntPtr(new IntPtr(((IntPtr)siteArrayRec.objects).ToInt64() + index * IntPtr.Size));
                RefinementSite refinementSite = Marshal.PtrToStructure<RefinementSite>(p);
                CDSite site = convertRefinementSite(refinementSite);
                siteList.Add(site);
            }
            // Sites are installed through SetSites rather than a property setter.
            crystal.SetSites(siteList);
            // Reflexions are cleared rather than converted; the two thermal ellipsoid passes then
            // run on the complete site list.
            crystal.Reflexions = null;
            crystal.PurgeEmptyThermalEllipsoids();
            crystal.ConvertThermalEllipsoids();
            return crystal;
        }
        /// <summary>
        /// Converts a whole crystal for the native refiner. It returns both the native pointer and
        /// the managed RefinementCrystal value that was written to it; null input or a failed
        /// allocation gives null. The preparation calls below run on the value Clone returns rather
        /// than on the argument.
        /// </summary>
        public static Tuple<IntPtr, RefinementCrystal> ConvertCDCrystal(CMCrystal crystal)
        {
            if (crystal == null)
                return null;
            CMCrystal workingCrystal = (CMCrystal)crystal.Clone();
            // These steps come before any copying. Generated operators fill Geps, the two symmetry
            // flags are computed before they are copied, and sites become Uij ellipsoids before
            // convertCDSite casts them.
            workingCrystal.MakeAllSitesAnisotropicUij();
            workingCrystal.GenerateGepsFromSpacegroup();
            workingCrystal.IsCentroSymmetric = workingCrystal.HasCentreOfSymmetry();
            workingCrystal.HasInversionOperator = workingCrystal.SymmetryIncludesInversion();
            workingCrystal.IndexScatteringFactors();
            IntPtr p = RefinementWrapper.makeEmptyRefinementCrystal();
            if (p == IntPtr.Zero)
                return null;
            RefinementCrystal refinementCrystal = (RefinementCrystal)Marshal.PtrToStructure(p, typeof(RefinementCrystal));
            refinementCrystal.a = workingCrystal.A;
            refinementCrystal.b = workingCrystal.B;
            refinementCrystal.c = workingCrystal.C;
            refinementCrystal.alpha = workingCrystal.Alpha;
            refinementCrystal.beta = workingCrystal.Beta;
            refinementCrystal.gamma = workingCrystal.Gamma;
            refinementCrystal.aStar = workingCrystal.AStar;
            refinementCrystal.bStar = workingCrystal.BStar;
            refinementCrystal.cStar = workingCrystal.CStar;
            refinementCrystal.alphaStar = workingCrystal.AlphaStar;
            refinementCrystal.betaStar = workingCrystal.BetaStar;
            refinementCrystal.gammaStar = workingCrystal.GammaStar;
            refinementCrystal.volume = workingCrystal.Volume;
            refinementCrystal.reciprocalMetricTensor = new CMMatrixRec(workingCrystal.ReciprocalMetricTensor);
            refinementCrystal.directMetricTensor = new CMMatrixRec(workingCrystal.DirectMetricTensor);
            refinementCrystal.ltyp = workingCrystal.LatticeType;
            refinementCrystal.spaceGroupSymbol = StringUtils.ToUTF8(workingCrystal.SpaceGroupSymbol, true);
            refinementCrystal.originShift = new CMVectorRec(workingCrystal.OriginShift);
            refinementCrystal.useEllipsoids = workingCrystal.UseEllipsoids;
            refinementCrystal.maxIntensity = workingCrystal.MaxIntensity;
            refinementCrystal.particleSize = workingCrystal.ParticleSize;
            refinementCrystal.strain = workingCrystal.Strain;
            refinementCrystal.usePreferredOrientation = workingCrystal.UsePreferredOrientation;
            // Enum stored as int, the inverse of the cast in ConvertRefinementCrystal.
            refinementCrystal.preferredOrientationType = (int)workingCrystal.PreferredOrientationType;
            refinementCrystal.preferredOrientationAmount = workingCrystal.PreferredOrientationAmount;
            refinementCrystal.preferredOrientationVector = new CMVectorRec(workingCrystal.PreferredOrientationVector);
            refinementCrystal.preferredOrientationVectorType = workingCrystal.PreferredOrientationVectorType;
            refinementCrystal.isCentrosymmetric = workingCrystal.IsCentroSymmetric;
            refinementCrystal.hasInversionOperator = workingCrystal.HasInversionOperator;
            refinementCrystal.crystalSystem = workingCrystal.CrystalSystem();
            // When Geps is null, the geps field keeps whatever value makeEmptyRefinementCrystal
            // left in it; the same holds for sites below.
            if (workingCrystal.Geps != null)
            {
                refinementCrystal.geps = RefinementWrapper.makeDynamicArrayWithCapacity(workingCrystal.Geps.Count);
                foreach (CDSymmetryOperator gep in workingCrystal.Geps)
                {
                    IntPtr gepP = RefinementBridge.convertCMSymmetryOperator(gep);
                    RefinementWrapper.addObjectToDynamicArray(refinementCrystal.geps, gepP);
                }
            }
            if (workingCrystal.Sites != null)
            {
                // Labels are made unique before sorting by label. The sorted order becomes the
                // order of the native sites array, and the constraint and atom passes below depend
                // on it.
                RefinementBridge.makeUniqueSiteLabels(workingCrystal);
                workingCrystal.SortSitesByLabel();
                refinementCrystal.sites = RefinementWrapper.makeDynamicArrayWithCapacity(workingCrystal.Sites.Count);
                foreach (CDSite site in workingCrystal.Sites)
                {
                    IntPtr sitePtr = RefinementBridge.convertCDSite(site);
                    RefinementWrapper.addObjectToDynamicArray(refinementCrystal.sites, sitePtr);
                }
            }
            // The crystal must be in native memory before the following passes, because site
            // pointers are read back from it and symmetryOperatorRelatingAtomToSite is given p.
            Marshal.StructureToPtr(refinementCrystal, p, true);
            DynamicArrayRec sitesrec = Marshal.PtrToStructure<DynamicArrayRec>(refinementCrystal.sites);

            // constraints[index] is paired with the site in native slot index, so the array is
            // fetched after sorting and is read once per native site.
            CMIntVector[] constraints = workingCrystal.SymmetryConstraints();
            if (constraints != null)
            {
                for (int index = 0; index < sitesrec.count; index++)
                {
                    IntPtr ip = new IntPtr(((IntPtr)sitesrec.objects).ToInt64() + index * IntPtr.Size);
                    IntPtr siteP = Marshal.ReadIntPtr(ip);
                    RefinementSite site = Marshal.PtrToStructure<RefinementSite>(siteP);
                    site.siteConstraints = new CMIntVectorRec(constraints[index]);
                    // Each change is written straight into the site's own native memory,
                    // re-reading its pointer from the slot; the crystal struct holds only the
                    // array pointer, so it need not be rewritten.
                    Marshal.StructureToPtr(site, Marshal.ReadIntPtr(ip), false);
                }
            }

            // For every atom of every site, asks the native library which symmetry operator
            // relates the atom to its site, passing the crystal, atom and site pointers, then
            // stores the answer in the atom's native struct.
            for (int index = 0; index < sitesrec.count; index++)
            {
                // siteP is the address of the slot, not of the site; Marshal.ReadIntPtr(siteP)
                // yields the site pointer.
                IntPtr siteP = new IntPtr(((IntPtr)sitesrec.objects).ToInt64() + index * IntPtr.Size);
                RefinementSite refinementSite = Marshal.PtrToStructure<RefinementSite>(Marshal.ReadIntPtr(siteP));
                DynamicArrayRec atomsrec = Marshal.PtrToStructure<DynamicArrayRec>(refinementSite.atoms);
                for (int aindex = 0; aindex < atomsrec.count; aindex++)
                {
                    IntPtr atomP = new IntPtr(((IntPtr)atomsrec.objects).ToInt64() + aindex * IntPtr.Size);
                    RefinementAtom atom = Marshal.PtrToStructure<RefinementAtom>(Marshal.ReadIntPtr(atomP));
                    atom.symmetryOperator = RefinementWrapper.symmetryOperatorRelatingAtomToSite(p, Marshal.ReadIntPtr(atomP), Marshal.ReadIntPtr(siteP));
                    Marshal.StructureToPtr<RefinementAtom>(atom, Marshal.ReadIntPtr(atomP), false);
                }
            }
            refinementCrystal.refs = IntPtr.Zero;
            // Runs the native check on the finished crystal, after constraints and atom operators
            // are in place.
            RefinementWrapper.checkRefinementCrystal(p);
            return Tuple.Create<IntPtr,RefinementCrystal>(p, refinementCrystal);
        }
    }
    /// <summary>
    /// Flat, marshalable form of a 3x3 integer matrix. Fields are row-major, so m12 is row 1,
    /// column 2, taken from Matrix[0, 1], and their declaration order fixes the marshaled layout.
    /// </summary>
    public struct CMIntMatrixRec
    {
        public CMIntMatrixRec(CMIntMatrix matrix)
        {
            this.m11 = matrix.Matrix[0, 0];
            this.m12 = matrix.Matrix[0, 1];
            this.m13 = matrix.Matrix[0, 2];
            this.m21 = matrix.Matrix[1, 0];
            this.m22 = matrix.Matrix[1, 1];
            this.m23 = matrix.Matrix[1, 2];
            this.m31 = matrix.Matrix[2, 0];
            this.m32 = matrix.Matrix[2, 1];
            this.m33 = matrix.Matrix[2, 2];
        }
        /// <summary>
        /// Passes the nine fields in row-major order, the same order the constructor read them.
        /// </summary>
        public CMIntMatrix ToMatrix()
        {
            CMIntMatrix temp = new CMIntMatrix(this.m11,
                this.m12,
                this.m13,
                this.m21,
                this.m22,
                this.m23,
                this.m31,
                this.m32,
                this.m33);
            return temp;
        }
        public int m11,m12,m13, m21,m22,m23,m31,m32,m33;
    }
    /// <summary>
    /// Double-valued counterpart of CMIntMatrixRec with the same row-major field order, used for
    /// the metric tensors and the anisotropic U matrix.
    /// </summary>
    public struct CMMatrixRec
    {
        public CMMatrixRec(CMMatrix matrix)
        {
            this.m11 = matrix.Matrix[0, 0];
            this.m12 = matrix.Matrix[0, 1];
            this.m13 = matrix.Matrix[0, 2];
            this.m21 = matrix.Matrix[1, 0];
            this.m22 = matrix.Matrix[1, 1];
            this.m23 = matrix.Matrix[1, 2];
            this.m31 = matrix.Matrix[2, 0];
            this.m32 = matrix.Matrix[2, 1];
            this.m33 = matrix.Matrix[2, 2];
        }
        public CMMatrix ToMatrix()
        {
            CMMatrix temp = new CMMatrix(this.m11,
                this.m12,
                this.m13,
                this.m21,
                this.m22,
                this.m23,
                this.m31,
                this.m32,
                this.m33);
            return temp;
        }
        public double m11,m12,m13, m21,m22,m23,m31,m32,m33;
    }
    /// <summary>
    /// Three doubles for a vector; the crystal's origin shift, its preferred orientation vector and
    /// each operator's translation travel in this form.
    /// </summary>
    public struct CMVectorRec
    {
        /// <summary>
        /// Builds from raw components without needing a CMVector.
        /// </summary>
        public CMVectorRec(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        public CMVectorRec(CMVector vec)
        {
            this.x = vec.X;
            this.y = vec.Y;
            this.z = vec.Z;
        }
        public CMVector ToVector()
        {
            CMVector temp = new CMVector(this.x,
                this.y,
                this.z);
            return temp;
        }

        public double x, y, z;
    }
}
