using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DordaLio.ViewModel.Refinement {

    public class RefinementCrystalMultithread {

        // This function calculates the reflexions for a refinement crystal, including calculating intensities for the intensity profile calculated by the profile pointer.
        // It calls RefinementWrapper functions which run important parts of this process in a multithreaded way.

        public static unsafe  bool diffractRefinementCrystal(IntPtr crystalPtr, ref RefinementCrystal thisCrystal, IntPtr profilePtr, ref RefinementProfile profile) {
            RefinementWrapper.calculateReciprocalCell(crystalPtr);

            RefinementWrapper.calculateMetricTensor(crystalPtr);

            // Read after the reciprocal cell and metric tensor are computed, so the managed copy
            // includes them.
            thisCrystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);

            double minDSpacingForPlot = RefinementWrapper.minDSpacingForPlot(profilePtr);

            RefinementWrapper.freeRefinementCrystalReflexions(crystalPtr);

            thisCrystal.refs = ReflexionsArray(crystalPtr, thisCrystal, minDSpacingForPlot);

            // No planes above the minimum spacing makes the whole call fail.
            if (thisCrystal.refs == IntPtr.Zero) return false;

            Marshal.StructureToPtr(thisCrystal, crystalPtr, false);

            calculateIntensitiesForProfile(crystalPtr, ref thisCrystal, profilePtr, profile);

            // This write-back must come before the native calls below, because thisCrystal.refs
            // may now point at the dual-wavelength array.
            Marshal.StructureToPtr(thisCrystal, crystalPtr, false);
                       
            RefinementWrapper.removeZeroIntensityReflexions(crystalPtr);

            // The result of this call is what the method returns.
            bool hasRelativeIntensities = RefinementWrapper.calculateRelativeIntensities(crystalPtr);

            RefinementWrapper.calculatePeakPositionsForPlot(crystalPtr, profilePtr);

            // This re-reads the crystal so the caller sees the native changes from the last three
            // calls.
            thisCrystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);

            return hasRelativeIntensities;
        }


        static unsafe void calculateIntensitiesForProfile(IntPtr crystalPtr,ref RefinementCrystal thisCrystal, IntPtr profilePtr,RefinementProfile profile) {
            
            // First: calculate the similarity indices for reflexions from preferred orientation. 
            // Preferred orientation only works for the primary wavelength
            RefinementWrapper.calculateSimilarityIndices(crystalPtr);

            if (thisCrystal.usePreferredOrientation) {
                RefinementWrapper.normalizeMarchEquation(crystalPtr);
            }


            // Calculate intensities for all reflexions in the new reflexions list. 
            // This is where a multithreaded approach for astronomically faster speeds can be achieved, with only what seems to be slightly higher memory useage.

            IntPtr refsPtr = thisCrystal.refs;

            DynamicArrayRec refsStruct = Marshal.PtrToStructure<DynamicArrayRec>(refsPtr);

            // This is 4 or 8 bytes, so on 64-bit the element at index 3 is at objects + 24.
            int ptrSize = Marshal.SizeOf(typeof(IntPtr));

            int refCount = refsStruct.count;
            

            // Each iteration touches only its own reflexion, and the array is not grown until this
            // loop has finished.
            Parallel.For(0, refCount, (iRef) => {

                IntPtr reflexion = Marshal.ReadIntPtr(new IntPtr(((IntPtr)refsStruct.objects).ToInt64() + iRef * ptrSize));

                RefinementWrapper.calculateIntensityForReflexion(crystalPtr, reflexion, profilePtr);
        
            });


            
            // Parse complete reflexions list and find any which involve spin forbidden reflexions in the primary wavelength
            // (Which are also spin allowed in a secondary wavelength, and which in that secondary wavelength generate a reflexion in the primary wavelength)
            // For each reflexion found, make a secondary reflexion with indices -h,-k,-l,
            // ensure these secondary reflexion have intensities calculated, and where the two overlap, add the primaries to them.
            // As this requires (at the moment) expansion of the dynamic array, and therefore is incompatible with parallel processing, this
            // secondary wavelength diffraction is performed superficially after all primary wavelength diffraction has been calculated.


            if (profile.isDualWavelength) {

                // Each primary adds two entries, itself then its secondary, so the new list
                // interleaves them. For example, 50 primaries give a capacity of 100.
                IntPtr secondaryRefsPtr = RefinementWrapper.makeDynamicArrayWithCapacity(refsStruct.count*2);

                for (int iRef = 0; iRef < refsStruct.count; iRef++) {

                    IntPtr reflexion = Marshal.ReadIntPtr(new IntPtr(((IntPtr)refsStruct.objects).ToInt64() + iRef*ptrSize));

                    IntPtr secondaryReflexion = RefinementWrapper.secondaryWavelengthReflexion(crystalPtr, reflexion, profilePtr);


                    RefinementWrapper.addObjectToDynamicArray(secondaryRefsPtr, reflexion);

                    RefinementWrapper.addObjectToDynamicArray(secondaryRefsPtr, secondaryReflexion);

                }

                RefinementWrapper.freeDynamicArray(refsPtr);

                // The caller writes this new pointer back into crystalPtr.
                thisCrystal.refs = secondaryRefsPtr;
            }
        }





        static unsafe IntPtr ReflexionsArray(IntPtr crystalPtr, RefinementCrystal thisCrystal,  double dMin) {

            // The clamp keeps 1/dMin at or below 100.
            if (dMin < 0.01) dMin = 0.01;

            int h_max = 0, k_max = 0, l_max = 0, maxReflections = 0;

            maxReflections = RefinementWrapper.maxNumRefs(crystalPtr,1.0 / dMin, ref h_max, ref k_max, ref l_max);

            // Halved because the loops below generate only one of each hkl and -h-k-l pair, and
            // the multiplicity of 2 set in the filter loop counts the other one.
            maxReflections /= 2;
            if (maxReflections == 0) return IntPtr.Zero;

            CMVectorRec generalPosition = new CMVectorRec(1.0 / 83.0, 1.0 / 97.0, 1.0 / 127.0);



            // This gets a pointer to the array of pointers to Symmetry Operator matrices, and dereference it to get the pointers, the number dictated by the first element in the 
            // dynamic array.

            DynamicArrayRec geps = Marshal.PtrToStructure<DynamicArrayRec>(thisCrystal.geps);

            for (int iGep = 0; iGep < geps.count; iGep++) {

                // Each element is a pointer, so the stride is IntPtr.Size and not the operator's
                // size.
                IntPtr symOpPtr = new IntPtr(((IntPtr)geps.objects).ToInt64() + iGep * IntPtr.Size);

                RefinementSymmetryOperator symOp = Marshal.PtrToStructure<RefinementSymmetryOperator>(Marshal.ReadIntPtr(symOpPtr));


				CMVectorRec symmetrisedVector = RefinementWrapper.transformVectorWithDisplacedOrigin(Marshal.ReadIntPtr(symOpPtr),generalPosition, thisCrystal.originShift);

                // symmetryPoints must hold at least geps.count entries.
                thisCrystal.symmetryPoints[iGep] = symmetrisedVector;

            }

            // This writes symmetryPoints to native memory for the calls below. The caller's copy
            // is not updated here.
            thisCrystal.refs = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr).refs;
            Marshal.StructureToPtr(thisCrystal, crystalPtr, false);


            // all the results are being cached as reflections are being determined, to be subsequently sorted prior to generating the Reflexions dynamic array.

            // we want a list here, as the code as it was wouldn't work as a parallel processing loop.
            // list is going to be quicker than a fixed array

            List<CDRefGenRec> tempPlanes = new List<CDRefGenRec>(maxReflections);

            // Filled up front so the loops below and the parallel filter can assign by index,
            // because the List indexer cannot add entries.
            for (int iReflection = 0; iReflection < maxReflections; iReflection++) {
                tempPlanes.Add(new CDRefGenRec());
            }




            int currentReflection = 0; int l, k, h;


            // first, generate vectors representing indices at reciprocal lattice points along the x,y and z axes.

            for (h = 1, k = 0, l = 0; h <= h_max; h++) {

                CDRefGenRec planeToUpdate = tempPlanes[currentReflection];
                planeToUpdate.vec = new CMIntVectorRec(h, k, l);
                tempPlanes[currentReflection++] = planeToUpdate;
            }

            for (l = 0, h = -h_max; h <= h_max; h++) {
                for (k = 1; k <= k_max; k++) {

                    CDRefGenRec planeToUpdate = tempPlanes[currentReflection];
                    planeToUpdate.vec = new CMIntVectorRec(h, k, l);
                    tempPlanes[currentReflection++] = planeToUpdate;

                }
            }

            for (h = -h_max; h <= h_max; h++) {
                for (k = -k_max; k <= k_max; k++) {
                    for (l = 1; l <= l_max; l++) {

                        CDRefGenRec planeToUpdate = tempPlanes[currentReflection];
                        planeToUpdate.vec = new CMIntVectorRec(h, k, l);
                        tempPlanes[currentReflection++] = planeToUpdate;
                    }
                }
            }




            // For each of these points, create a vector representing the plane, calculate the dSpacing, and quickly check if the reflection is sensible by that, and whether it is allowed.
            // Store all the indices for sensible reflections in the list of reflections.


            Parallel.For(0, maxReflections, (iReflexion) => {

                CDRefGenRec planeToTest = tempPlanes[iReflexion];

                planeToTest.multiplicity = 0;

                int hIndex = planeToTest.vec.x, kIndex = planeToTest.vec.y, lIndex = planeToTest.vec.z;

                double dSpacing = RefinementWrapper.dSpacingForHKL(crystalPtr,hIndex, kIndex, lIndex);


                if (dSpacing > dMin && !RefinementWrapper.latticeAbsence(crystalPtr, hIndex, kIndex, lIndex)
                                    && RefinementWrapper.allowedReflexion(crystalPtr, hIndex, kIndex, lIndex)) {

                    planeToTest.dSpacing = dSpacing;

                    // This counts hkl and its Friedel mate -h-k-l. Entries that fail the test keep
                    // a multiplicity of zero and are dropped below.
                    planeToTest.multiplicity = 2;

                    // For example, (1,2,0) gives n = 5.
                    planeToTest.n = hIndex * hIndex + kIndex * kIndex + lIndex * lIndex;

                    tempPlanes[iReflexion] = planeToTest;

                }


            });



            // now need to not just cache them, but to do calculations to see what is actually related by symmetry. 
            // We'd like to do real space symmetry checks only for enantiomorphous crystals (as opposed to enantiomorphic space groups).

            List<CDRefGenRec> cachedReflections = new List<CDRefGenRec>();

            int nPlanes = 0;

            for (int iReflexion = 0; iReflexion < maxReflections; iReflexion++) {

                if (tempPlanes[iReflexion].multiplicity > 0) {
                    cachedReflections.Add(tempPlanes[iReflexion]);
                }
            }

            nPlanes = cachedReflections.Count;


            if (nPlanes == 0) return IntPtr.Zero;

            // Better to sort this list than an array.

            cachedReflections.Sort(delegate (CDRefGenRec plane1, CDRefGenRec plane2) {

                // This sorts by descending d. List.Sort is not stable, so the order of equal
                // spacings is unspecified.
                if (plane1.dSpacing < plane2.dSpacing) {
                    return 1; 
                }
                else if (plane1.dSpacing > plane2.dSpacing) {
                    return -1; 
                }
                else {
                    return 0;
                }


            });


            int maxLength = nPlanes;

            int reflexionsLength = 0;


            // With fewer than two entries in geps, or two in a centrosymmetric crystal, no merging
            // is done and every cached plane becomes one reflexion.
            if (geps.count < 2 || (geps.count == 2 && thisCrystal.isCentrosymmetric)) {
                reflexionsLength = maxLength;

            } else {
                // Only use symmetry relations for enantiomorphic crystals without an inversion centre.
                
                CDRefGenRec[] arrayPlanes = cachedReflections.ToArray();


                for (int iReflection = 0; iReflection < nPlanes; iReflection++) {
                    CDRefGenRec plane = cachedReflections[iReflection];
                    /* Planes with multiplicity set to 0 are empty */

                    if (plane.multiplicity != 0) {
                        reflexionsLength += 1;

                        CMIntVectorRec v = plane.vec;
                        int n = 0, length = 0;

                        IntPtr equivalentPlanes = RefinementWrapper.planesRelatedBySymmetry(crystalPtr, ref v, false, ref length);

                        int vectorStructSize = Marshal.SizeOf(typeof(CMIntVectorRec));

                        // Entry 0 of equivalentPlanes is skipped.
                        for (int iEquivRef = 1; iEquivRef < length; iEquivRef++) {

                            CMIntVectorRec equivalentPlaneVector = Marshal.PtrToStructure<CMIntVectorRec>(
                                	new IntPtr(equivalentPlanes.ToInt64() + iEquivRef * vectorStructSize));
                            n++;

                            // Don't check equivalent planes against those which we will 
                            // skip as a result of the spin forbidden reflection check.

                            if (!RefinementWrapper.ignoreReflexionWithIndices(ref equivalentPlaneVector)) {

                                // The search runs over arrayPlanes, which was copied before
                                // merging, so it matches original indices and only looks at later
                                // entries. A plane merged here is zeroed and skipped when its own
                                // turn comes.
                                int planeIndex = RefinementWrapper.findPlaneWithIndices(crystalPtr, ref equivalentPlaneVector, arrayPlanes, iReflection + 1, nPlanes - 1);

                                // Both -1 and int.MaxValue mean no match.
                                if (planeIndex != -1 && planeIndex != int.MaxValue) {

                                    CDRefGenRec equivalentPlane = cachedReflections[planeIndex];
                                    // Planes are merged only when their spacings agree within
                                    // 1e-5.
                                    if (Math.Abs(plane.dSpacing - equivalentPlane.dSpacing) < 1e-5) {
                                        // Unlike in the CrystalDiffract code, we shouldn't ever have two equivalent primary reflexions needing to be adjacent.
                                        plane.vec = new CMIntVectorRec(
                                                    CymeTec.CMVectorMath.CMIntVectorWithBestIndices(plane.vec.ToVector(),
                                                        equivalentPlaneVector.ToVector()));

                                        // For example, two Friedel pairs merge to a multiplicity
                                        // of 4.
                                        plane.multiplicity += equivalentPlane.multiplicity;
                                        cachedReflections[iReflection] = plane;
                                        equivalentPlane.multiplicity = 0;
                                        cachedReflections[planeIndex] = equivalentPlane;
                                    }
                                }
                            }
                        }
                    }
                }
            }



            CymeTec.CMIntVector friedelMate = new CymeTec.CMIntVector();



            // Each surviving plane keeps whichever of hkl and -h-k-l CMIntVectorWithBestIndices
            // picks.
            for (int iIndex = 0; iIndex < nPlanes; iIndex++) {

                if (cachedReflections[iIndex].multiplicity != 0) {
                    
                    friedelMate.H = -cachedReflections[iIndex].vec.x;
                    friedelMate.K = -cachedReflections[iIndex].vec.y;
                    friedelMate.L = -cachedReflections[iIndex].vec.z;

                    CDRefGenRec cr = cachedReflections[iIndex];


                    cr.vec = new CMIntVectorRec(CymeTec.CMVectorMath.CMIntVectorWithBestIndices(cr.vec.ToVector(), friedelMate));

                    cachedReflections[iIndex] = cr;

                }
            }
                
            // The list is sorted by descending d, so the cap drops the smallest-d planes first.
            if (reflexionsLength > 100000) reflexionsLength = 100000;
            
   
            
                // Account for multiplicity, count and mallocate.
                
                IntPtr refsPtr = RefinementWrapper.makeDynamicArrayWithCapacity(reflexionsLength);
                
                // A failed allocation returns IntPtr.Zero, the same as when there are no planes.
                if (refsPtr == IntPtr.Zero) return IntPtr.Zero;
                
                int reflexionIndex = 0;
                
                for (int iReflex = 0; iReflex < nPlanes; iReflex++) {
                    
                    
                    // The index check enforces the cap set above.
                    if (cachedReflections[iReflex].multiplicity > 0 && reflexionIndex < reflexionsLength) {
                        
                        IntPtr reflexionPtr = RefinementWrapper.makeReflexion();
                        
                        RefinementReflexion thisReflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);

                        thisReflexion.h = cachedReflections[iReflex].vec.x;
                        thisReflexion.k = cachedReflections[iReflex].vec.y;
                        thisReflexion.l = cachedReflections[iReflex].vec.z;
                        thisReflexion.multiplicity = cachedReflections[iReflex].multiplicity;
                        thisReflexion.dSpacing = cachedReflections[iReflex].dSpacing;
                        
                        // The reflexion is written back to native memory before the array takes
                        // its pointer.
                        Marshal.StructureToPtr(thisReflexion, reflexionPtr, false);
                        
                        
                        RefinementWrapper.addObjectToDynamicArray(refsPtr, reflexionPtr);
  

                        
                        reflexionIndex++;
                    }
                }
                
                // This is performed once per crystal calculation.
                RefinementWrapper.shrinkDynamicArray(refsPtr);
                
                return refsPtr;

            }

    }



    /// <summary>
    /// Field order is the marshalled layout and has to match the native record.
    /// </summary>
    public struct CMDynamicMatrixRec {
        public Int32 nrows, ncols; //Matrix Dimensions
        public IntPtr m; // Stored Elements as doubles
        public IntPtr block; // Ptr to allocated data block for mem management            

        public static bool isColVector(CMDynamicMatrixRec vector) {
            // A 1×1 matrix counts as a column vector.
            return vector.ncols == 1 ? true : false;
        }

        public static Int32 vectorSize(CMDynamicMatrixRec vector) {
            // A 3×1 matrix gives 3 and a 1×4 matrix gives 4. A non-vector matrix such as 3×4
            // returns ncols.
            return isColVector(vector) ? vector.nrows : vector.ncols;
        }
    }
}
