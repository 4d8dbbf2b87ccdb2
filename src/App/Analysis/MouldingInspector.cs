/*
 * Runs moulding checks (undercuts, draft angle, knife edges and wall thickness) through a native
 * solver library on a voxel mesh and its triangle mesh. The constructor passes both meshes to the
 * solver and keeps the returned handle, and every later native call receives that handle. Each
 * check has two steps: an Inspect method runs the native analysis, then count and list getters
 * read its results. The getters copy coordinates out of a shared, locked uint buffer into
 * PagedList results. Tolerances live in static fields shared by all instances; they are loaded
 * lazily from an XmlConfigStore and written back to it whenever a setter changes them.
 */
using CLRTools.Collections;
using System;
using System.Runtime.InteropServices;

namespace App.Analysis {
    using static StringResources;
    using static Geometry.Unit;
    using Geometry;
    using Geometry.Inspectors;
    using CLRTools;
    using System.Diagnostics;

    /// <summary>
    /// Holds one native inspectors object per instance, so callers must Dispose it to release the
    /// solver's memory; the static tolerance settings are shared across all instances.
    /// </summary>
    internal class MouldingInspector : IMouldingInspectors, IDisposable {

        /// <summary>
        /// Set once the native handle has been released, so that repeated Dispose calls do nothing.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Native inspectors object created by InitInspectors; it is zero only before construction
        /// finishes or after disposal, and every Native* call takes it as its first argument.
        /// </summary>
        IntPtr inspectorsHandle = IntPtr.Zero;
        readonly IVoxelMesh voxelMesh;
        readonly FacetedRep facetedRep;
        /// <summary>
        /// Undercut percentage per axis, indexed by the Axis value cast to int; -1 marks an axis
        /// not yet inspected, and InspectUndercuts overwrites all three entries.
        /// </summary>
        double[] undercutPercentages = new double[] { -1, -1, -1 };
        /// <summary>
        /// The comparisons against this limit are inclusive, so an axis at exactly 5.0 percent
        /// still counts as partable.
        /// </summary>
        const double MaxUndercutPercent = 5; // Max 5% undercut permitted in inspection
        /// <summary>
        /// Every DllImport in this class resolves its entry point from this one library name.
        /// </summary>
        const string SolverDllName = "InteractiveSolverDLL.dll";
        const double MinDraftAngle = 0.5; // Min acceptable draft angle
        const double MinThickness = 8.0;
        /// <summary>
        /// Initializes the mould inspectors
        /// </summary>
        /// <param name="anDims">Mesh dimensions</param>
        /// <param name="anVoxels">Voxels data</param>
        /// <param name="anOrigin">Mesh origin</param>
        /// <param name="aVoxelSize">Voxel size</param>
        /// <returns>Pointer to the inspectors</returns>
        [DllImport(SolverDllName, EntryPoint = "InitMouldingInspectors")]
        static extern IntPtr NativeInitMouldingInspectors([In] int[] anDims, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] anVoxels, [In] double[] anOrigin, [In] double aVoxelSize,
            [In] int anFacetCount, [In] int anVertexCount, [In] int[] anIndices, [In] double[] anVertices);

        /// <summary>
        /// Release the mould inspectors
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "ReleaseMouldingInspectors")]
        static extern void NativeReleaseMouldingInspectors(IntPtr inspectors);

        /// <summary>
        /// Inspect for undercuts
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "InspectUndercuts")]
        static extern void NativeInspectUndercuts(IntPtr inspectors);

        /// <summary>
        /// Returns the count of undercut voxels in a given axis
        /// </summary>
        /// <param name="axis">Undercut axis</param>
        [DllImport(SolverDllName, EntryPoint = "GetUndercutsCount")]
        static extern int NativeGetUndercutsCount(IntPtr inspectors, int axis);

        /// <summary>
        /// Returns the list of undercut voxels
        /// </summary>
        /// <param name="axis">Undercut axis</param>
        /// <param name="undercuts">Used-allocated array of undercuts indices</param>
        [DllImport(SolverDllName, EntryPoint = "GetUndercuts")]
        static extern void NativeGetUndercuts(IntPtr inspectors, int axis, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] uint[] undercuts);

        /// <summary>
        /// Returns the undercut precentage in all 3 axes
        /// </summary>
        /// <param name="precentage">3 cells double array of the precentages</param>
        [DllImport(SolverDllName, EntryPoint = "GetUndercutPrecentage")]
        static extern void NativeGetUndercutPrecentage(IntPtr inspectors, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] double[] precentage);

        /// <summary>
        /// Inspect for draft angle
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        /// <param name="minDraftAngleDegree">Minimum required draft angle in Degree</param>
        [DllImport(SolverDllName, EntryPoint = "InspectDraftAngle")]
        static extern void NativeInspectDraftAngle(IntPtr inspectors, double minDraftAngleDegree);

        /// <summary>
        /// Returns the precentage of surface area with low draft angles
        /// </summary>
        [DllImport(SolverDllName, EntryPoint = "GetLowDraftAnglePrecentage")]
        static extern double NativeGetLowDraftAnglePrecentage(IntPtr inspectors, int anAxis);

        /// <summary>
        /// Returns the precentages of surface area with low draft angles
        /// </summary>
        [DllImport(SolverDllName, EntryPoint = "GetLowDraftAnglePrecentages")]
        static extern void NativeGetLowDraftAnglePrecentages(IntPtr inspectors, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] double[] anPrecentages);

        /// <summary>
        /// Returns the count of surfaces with low draft angle
        /// </summary>
        [DllImport(SolverDllName, EntryPoint = "GetLowDraftAngleCount")]
        static extern int NativeGetLowDraftAngleCount(IntPtr inspectors, int anAxis);

        /// <summary>
        /// Returns the list of triangles for a given axis with low draft angle
        /// </summary>
        [DllImport(SolverDllName, EntryPoint = "GetLowDraftAngleTriIds")]
        static extern void NativeGetLowDraftAngleTriIds(IntPtr inspectors, int anAxis, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] uint[] anTriIds);

        /// <summary>
        /// Inspect for knife edges
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        /// <param name="mold_chatter_tolerance">Thickness that will count as too close to zero. This is normally on a thin wall (thickness &lt; mold chatter tolerance) or a half braded wall (thickness == mold chatter tolerance)</param>
        [DllImport(SolverDllName, EntryPoint = "InspectKnifeEdges")]
        static extern void NativeInspectKnifeEdges(IntPtr inspectors, double mold_chatter_tolerance);

        /// <summary>
        /// Returns the count of knife edge voxels
        /// </summary>
        [DllImport(SolverDllName, EntryPoint = "GetKnifeEdgesCount")]
        static extern int NativeGetKnifeEdgesCount(IntPtr inspectors);

        /// <summary>
        /// Returns the list of knife edge voxels
        /// </summary>
        [DllImport(SolverDllName, EntryPoint = "GetKnifeEdges")]
        static extern void NativeGetKnifeEdges(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] edges);

        /// <summary>
        /// Inspect for thin/thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        /// <param name="anVoxelThicknesses">Voxels thicknesses</param>
        /// <param name="minThickMm">Minimum thickness in Mm</param>
        /// <param name="maxThickMm">Maximum thickness in Mm</param>
        /// <param name="minFarThickMm">Minimum far distance thickness in Mm</param>
        /// <param name="maxFarThickMm">Maximum far distance thickness in Mm</param>
        /// <param name="minExtremeThickMM">Minimum thickness in Mm</param>
        /// <param name="maxExtremeThickMm">Maximum thickness in Mm</param>
        [DllImport(SolverDllName, EntryPoint = "InspectThickness")]
        static extern void NativeInspectThickness(IntPtr inspectors, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] anVoxelThicknesses,
            float minThickMm, float maxThickMm, float minFarThickMm, float maxFarThickMm,
            float minExtremeThickMM, float maxExtremeThickMm);

        /// <summary>
        /// Returns the count of too thin voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetTooThinVoxelsCount")]
        static extern int NativeGetTooThinVoxelsCount(IntPtr inspectors);

        /// <summary>
        /// Returns the count of too thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetTooThickVoxelsCount")]
        static extern int NativeGetTooThickVoxelsCount(IntPtr inspectors);

        /// <summary>
        /// Returns the count of far distaned too thin voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetFarTooThinVoxelsCount")]
        static extern int NativeGetFarTooThinVoxelsCount(IntPtr inspectors);

        /// <summary>
        /// Returns the count of far distance too thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetFarTooThickVoxelsCount")]
        static extern int NativeGetFarTooThickVoxelsCount(IntPtr inspectors);

        /// <summary>
        /// Returns the count of extreme too thin voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetExtermeThinVoxelsCount")]
        static extern int NativeGetExtremeThinVoxelsCount(IntPtr inspectors);

        /// <summary>
        /// Returns the count of extreme too thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetExtremeThickVoxelsCount")]
        static extern int NativeGetExtremeThickVoxelsCount(IntPtr inspectors);

        /// <summary>
        /// Returns the list of too thin voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetTooThinVoxels")]
        static extern void NativeGetTooThinVoxels(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] thin_voxels);

        /// <summary>
        /// Returns the list of too thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetTooThickVoxels")]
        static extern void NativeGetTooThickVoxels(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] thick_voxels);

        /// <summary>
        /// Returns the list of far distance too thin voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetFarTooThinVoxels")]
        static extern void NativeGetFarTooThinVoxels(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] thin_voxels);

        /// <summary>
        /// Returns the list of far distance too thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        [DllImport(SolverDllName, EntryPoint = "GetFarTooThickVoxels")]
        static extern void NativeGetFarTooThickVoxels(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] thick_voxels);

        /// <summary>
        /// Returns the list of extreme too thin voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        /// <param name="thin_voxels">Output (thin voxels indices)</param>
        [DllImport(SolverDllName, EntryPoint = "GetExtermeThinVoxels")]
        static extern void NativeGetExtremeThinVoxels(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] thin_voxels);

        /// <summary>
        /// Returns the list of extreme too thick voxels
        /// </summary>
        /// <param name="inspectors">Pointer to the inspectors object</param>
        /// <param name="thick_voxels">Output (thick voxels indices)</param>
        [DllImport(SolverDllName, EntryPoint = "GetExtremeThickVoxels")]
        static extern void NativeGetExtremeThickVoxels(IntPtr inspectors, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] thick_voxels);

        /// <summary>
        /// Default draft angle in degrees, used until LoadSettings replaces it with the stored
        /// value.
        /// </summary>
        static double draftAngle = MinDraftAngle;
        /// <summary>
        /// Kept in step with draftAngle as sin(π·deg/180) whenever the angle is loaded through the
        /// getter or set; for example, setting DraftAngle to 1 gives about 0.01745.
        /// </summary>
        static double draftAngleSine = 0.008726535498373935;
        /// <summary>
        /// Default knife-edge distance until LoadSettings reads the stored value.
        /// </summary>
        static double knifeEdgeDistance = 0.001;
        /// <summary>
        /// While false, each settings getter reloads all six values from the config store;
        /// LoadSettings sets it, and SaveSettings and ResetSettings clear it.
        /// </summary>
        static bool settingsLoaded;
        /// <summary>
        /// Thin/thick ratios are multiplied by the mesh's nominal thickness in InspectThickness;
        /// with a nominal thickness of 2.0, the defaults give limits of 1.6 and 2.4.
        /// </summary>
        static double tooThinRatio = 0.8;
        static double tooThickRatio = 1.2;
        /// <summary>
        /// Far ratios define the wider band; with a nominal thickness of 2.0, the defaults give
        /// limits of 1.0 and 3.0.
        /// </summary>
        static double farTooThinRatio = 0.5;
        static double farTooThickRatio = 1.5;

        /// <summary>
        /// The mesh and faceted representation are kept because InitInspectors needs them now and
        /// GetLowDraftTriangles later maps triangle ids back through facetedRep.
        /// </summary>
        internal MouldingInspector(IVoxelMesh aVoxelMesh, FacetedRep aFacetedRep) {
            this.voxelMesh = aVoxelMesh;
            facetedRep = aFacetedRep;
            // The native object is created at construction, so inspect methods can be called as
            // soon as the constructor returns.
            this.InitInspectors();
        }

        /// <summary>
        /// Suppressing finalization after an explicit dispose means the native release happens only
        /// once.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The native handle is released on both the disposing and the non-disposing path, because
        /// it is unmanaged memory; only the managed array is cleared when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposed) {
                return;
            }
            if (inspectorsHandle != IntPtr.Zero) {
                NativeReleaseMouldingInspectors(inspectorsHandle);
                // Zeroing the handle stops a second release call on the same pointer.
                inspectorsHandle = IntPtr.Zero;
            }

            if (disposing) {
                // After disposal the percentage array is null, so IsPartable and UndercutPercent
                // must be called before Dispose.
                undercutPercentages = null;
            }

            disposed = true;
        }

        /// <summary>
        /// Packs the voxel grid size (width, height, depth) and the bounding box minimum corner
        /// into plain arrays, because the native entry point takes flat int and double arrays.
        /// </summary>
        void InitInspectors() {
            var dims = new int[] { (int)voxelMesh.MeshWidth, (int)voxelMesh.MeshHeight,
                                                                (int)voxelMesh.MeshDepth };
            var origin = new double[] {
                voxelMesh.BoundingBox.Min.X, voxelMesh.BoundingBox.Min.Y,
                voxelMesh.BoundingBox.Min.Z
            };

            // A single native call receives the raw voxel bytes, the voxel size, and the triangle
            // index and vertex arrays with their counts; the handle it returns is what every other
            // call uses.
            inspectorsHandle = NativeInitMouldingInspectors(dims, voxelMesh.RawData.Block, origin,
                                                voxelMesh.VoxelSize, facetedRep.FacetsCount, facetedRep.VertexCount,
                                                                                        facetedRep.VerticesIndices, facetedRep.Vertices);
        }

        /// <summary>
        /// Reads all six tolerances from the store at once and marks them loaded; the store is
        /// disposed straight after reading.
        /// </summary>
        static void LoadSettings() {
            using (var parameters = new XmlConfigStore()) {
                tooThinRatio = parameters.VariantLowerTolerance;
                tooThickRatio = parameters.VariantHighTolerance;
                farTooThinRatio = parameters.LarglyVariantLowerTolerance;
                farTooThickRatio = parameters.LarglyVariantHighTolerance;
                knifeEdgeDistance = parameters.KnifeEdgeThickness;
                draftAngle = parameters.LowDraftAngle;
            }
            settingsLoaded = true;
        }

        /// <summary>
        /// Writes the in-memory values of all six settings, so any value not yet loaded is written
        /// with its static default.
        /// </summary>
        static void SaveSettings() {
            using (var parameters = new XmlConfigStore()) {
                parameters.VariantLowerTolerance = tooThinRatio;
                parameters.VariantHighTolerance = tooThickRatio;
                parameters.LarglyVariantLowerTolerance = farTooThinRatio;
                parameters.LarglyVariantHighTolerance = farTooThickRatio;
                parameters.KnifeEdgeThickness = knifeEdgeDistance;
                parameters.LowDraftAngle = draftAngle;
            }
            // Clearing the flag makes the next getter reread the store, so values are read back as
            // the store holds them.
            settingsLoaded = false;
        }

        /// <summary>
        /// Forces the next settings read to come from the config store again, for example after the
        /// store was changed elsewhere.
        /// </summary>
        public static void ResetSettings() {
            settingsLoaded = false;
        }

        /// <summary>
        /// The getter refreshes draftAngleSine only when it reloads settings; once the flag is set,
        /// it returns the cached angle.
        /// </summary>
        public static double DraftAngle {
            get {
                if (!settingsLoaded) {
                    LoadSettings();
                    draftAngleSine = Math.Sin(Math.PI * draftAngle / 180);
                }

                return draftAngle;
            }
            set {
                // An unchanged value returns early, which avoids rewriting the config store.
                if (draftAngle == value) {
                    return;
                }
                draftAngle = value;
                // The sine is recomputed before saving, so it matches the new angle even though
                // the flag is cleared afterwards.
                draftAngleSine = Math.Sin(Math.PI * draftAngle / 180);
                SaveSettings();
            }
        }

        /// <summary>
        /// Same lazy-load and save-on-change pattern as DraftAngle; any setter writes all six
        /// values, not just this one.
        /// </summary>
        public static double TooThinRatio {
            get {
                if (!settingsLoaded) {
                    LoadSettings();
                }

                return tooThinRatio;
            }
            set {
                if (tooThinRatio == value) {
                    return;
                }
                tooThinRatio = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// Upper ratio for ordinary thickness variation, read by InspectThickness through this
        /// getter.
        /// </summary>
        public static double TooThickRatio {
            get {
                if (!settingsLoaded) {
                    LoadSettings();
                }

                return tooThickRatio;
            }
            set {
                if (tooThickRatio == value) {
                    return;
                }
                tooThickRatio = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// Lower ratio for the far (larger) variation band.
        /// </summary>
        public static double FarTooThinRatio {
            get {
                if (!settingsLoaded) {
                    LoadSettings();
                }

                return farTooThinRatio;
            }
            set {
                if (farTooThinRatio == value) {
                    return;
                }
                farTooThinRatio = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// Upper ratio for the far (larger) variation band.
        /// </summary>
        public static double FarTooThickRatio {
            get {
                if (!settingsLoaded) {
                    LoadSettings();
                }

                return farTooThickRatio;
            }
            set {
                if (farTooThickRatio == value) {
                    return;
                }
                farTooThickRatio = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// InspectKnifeEdges reads the knife-edge thickness straight from the config store, not
        /// from this property.
        /// </summary>
        public static double KnifeEdgeDistance {
            get {
                if (!settingsLoaded) {
                    LoadSettings();
                }

                return knifeEdgeDistance;
            }
            set {
                if (knifeEdgeDistance == value) {
                    return;
                }
                knifeEdgeDistance = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// The native analysis must run before the percentages are fetched; the three values then
        /// replace the -1 sentinels.
        /// </summary>
        public void InspectUndercuts() {
            NativeInspectUndercuts(inspectorsHandle);

            double[] percentages = new double[3];
            // The native side fills a fresh three-element array, which is then copied element by
            // element into the field.
            NativeGetUndercutPrecentage(inspectorsHandle, percentages);
            undercutPercentages[0] = percentages[0];
            undercutPercentages[1] = percentages[1];
            undercutPercentages[2] = percentages[2];
        }

        /// <summary>
        /// Returns true as soon as any axis has a percentage from 0 to MaxUndercutPercent, so one
        /// usable parting direction is enough. For example, {7, 3, -1} returns true at the second
        /// axis, and {7, 9, 6} returns false. If all three are still -1, it traces a message and
        /// throws InvalidOperationException.
        /// </summary>
        public bool IsPartable() {
            bool inspected = false;
            foreach (double percent in undercutPercentages) {
                if (percent > 0) {
                    inspected = true;
                }
                if (percent >= 0 && percent <= MaxUndercutPercent) {
                    return true;
                }
            }
            if (!inspected) {
                Trace.WriteLine(DecryptString(431));
                throw new InvalidOperationException();
            }
            return false;
        }

        /// <summary>
        /// Checks one axis only; an uninspected axis throws from UndercutPercent instead of
        /// returning false.
        /// </summary>
        public bool IsPartable(Axis aAxis) {
            return UndercutPercent(aAxis) <= MaxUndercutPercent;
        }

        /// <summary>
        /// The axis enum value is used directly as an array index, so it must be 0, 1 or 2.
        /// </summary>
        public double UndercutPercent(Axis aAxis) {
            double undercutPrecentage = undercutPercentages[(int)aAxis];
            // A negative value is the sentinel for "not inspected", so this throws instead of
            // reporting a percentage.
            if (undercutPrecentage < 0) {
                Trace.WriteLine(DecryptString(530));
                throw new InvalidOperationException();
            }
            return undercutPrecentage;
        }

        /// <summary>
        /// Returns an empty list, never null, when the axis has no undercut voxels.
        /// </summary>
        public PagedList<MeshCoord> GetUndercutVoxels(Axis aAxis) {
            PagedList<MeshCoord>
                                result = new PagedList<MeshCoord>();
            int axis = (int)aAxis;
            // Each undercut voxel comes back as three uint coordinates, so the count is scaled by
            // three to get the number of buffer entries to read.
            int undercutCount = 3 * NativeGetUndercutsCount(inspectorsHandle, axis);
            if (undercutCount > 0) {
                // The uint buffer is shared, and the lock keeps other readers from overwriting it
                // while the native side fills it and this loop copies it. The buffer must be large
                // enough to hold every coordinate the native call writes.
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] undercuts = arrayBlock.Block;
                    NativeGetUndercuts(inspectorsHandle, axis, undercuts);
                    // Steps three entries at a time; with 2 voxels, undercutCount is 6 and the
                    // loop builds MeshCoords from entries 0–2 and 3–5.
                    for (int i = 0; i < undercutCount; i += 3) {
                        result.Add(new MeshCoord(undercuts[i], undercuts[i + 1],
                            undercuts[i + 2]));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the DraftAngle property, so the stored setting is loaded first if needed.
        /// </summary>
        public void InspectDraftAngle() {
            NativeInspectDraftAngle(inspectorsHandle, DraftAngle);
        }

        /// <summary>
        /// Only meaningful after InspectDraftAngle has run; the axis is passed to the native side
        /// as its int value.
        /// </summary>
        public double GetLowDraftAnglePrecentage(Axis aAxis) {
            return NativeGetLowDraftAnglePrecentage(inspectorsHandle, (int)aAxis);
        }

        /// <summary>
        /// Unlike the voxel getters, the native side returns one triangle id per entry, so the
        /// count is used unscaled. Each id is looked up in facetedRep.Triangles, the same faceted
        /// representation given at construction.
        /// </summary>
        public PagedList<Triangle> GetLowDraftTriangles(Axis aAxis) {
            PagedList<Triangle>
                                result = new PagedList<Triangle>();
            int axis = (int)aAxis;
            int lowDraftCount = NativeGetLowDraftAngleCount(inspectorsHandle, axis);
            if (lowDraftCount > 0) {
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    NativeGetLowDraftAngleTriIds(inspectorsHandle, axis, arrayBlock.Block);
                    for (int i = 0; i < lowDraftCount; ++i) {
                        int triangleIndex = (int)arrayBlock.Block[i];
                        result.Add(facetedRep.Triangles[triangleIndex]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the thickness from a fresh config store on each call; the 0.001 initial value is
        /// always overwritten by the store's value before the native call.
        /// </summary>
        public void InspectKnifeEdges() {
            double knifeEdgeThickness = 0.001;
            using (var parameters = new XmlConfigStore()) {
                knifeEdgeThickness = parameters.KnifeEdgeThickness;
            }
            NativeInspectKnifeEdges(inspectorsHandle, knifeEdgeThickness);
        }

        /// <summary>
        /// Each knife-edge voxel is three coordinates; with no edges, an empty list is returned.
        /// </summary>
        public PagedList<MeshCoord> GetKnifeEdges() {
            PagedList<MeshCoord>
                                result = new PagedList<MeshCoord>();
            int edges_3_count = 3 * NativeGetKnifeEdgesCount(inspectorsHandle);
            if (edges_3_count > 0) {
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetKnifeEdges(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < edges_3_count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Calls LoadSettings unconditionally, so the ratio properties below see freshly loaded
        /// values and do not reload again.
        /// </summary>
        public void InspectThickness() {
            LoadSettings();

            // Each limit is the nominal thickness times a ratio; for example, nominal 3.0 with
            // FarTooThinRatio 0.5 gives 1.5.
            float farTooThinThickness = voxelMesh.ThicknessAttributes.Nominal * (float)FarTooThinRatio;
            float tooThinThickness = voxelMesh.ThicknessAttributes.Nominal * (float)TooThinRatio;
            float farTooThickThickness = voxelMesh.ThicknessAttributes.Nominal * (float)FarTooThickRatio;
            float tooThickThickness = voxelMesh.ThicknessAttributes.Nominal * (float)TooThickRatio;
            // The extreme limits are fixed at 0.49 and 8.01 millimetres and ignore the stored
            // ratios; CADToSILength converts them from millimetres before they go to the native
            // side.
            float extremeThinThickness = 0.49f;
            float extremeThickThickness = 8.01f;
            extremeThinThickness = (float)CADToSILength(extremeThinThickness, UnitLengthType.Millimetres);
            extremeThickThickness = (float)CADToSILength(extremeThickThickness, UnitLengthType.Millimetres);

            // The per-voxel thickness array is passed whole; the native side classifies voxels
            // against all six limits in one pass.
            float[] voxelThicknesses = voxelMesh.ThicknessAttributes.Thicknesses.Block;
            // The arguments follow the native order: thin/thick, then far thin/thick, then extreme
            // thin/thick.
            NativeInspectThickness(inspectorsHandle, voxelThicknesses, tooThinThickness, tooThickThickness, farTooThinThickness,
                                farTooThickThickness, extremeThinThickness, extremeThickThickness);
        }

        /// <summary>
        /// Returns null, not an empty list, when no voxel is too thin, so callers must check for
        /// null, unlike the undercut and knife-edge getters.
        /// </summary>
        public PagedList<MeshCoord> GetTooThinVoxels() {
            int tooThinVox3Count = 3 * NativeGetTooThinVoxelsCount(inspectorsHandle);
            if (tooThinVox3Count > 0) {
                PagedList<MeshCoord>
                                                            result = new PagedList<MeshCoord>();
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetTooThinVoxels(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < tooThinVox3Count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetTooThinVoxels: three coordinates per voxel, the shared locked buffer,
        /// and null when the count is zero.
        /// </summary>
        public PagedList<MeshCoord> GetTooThickVoxels() {
            int tooThickVox3Count = 3 * NativeGetTooThickVoxelsCount(inspectorsHandle);
            if (tooThickVox3Count > 0) {
                PagedList<MeshCoord>
                                                            result = new PagedList<MeshCoord>();
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetTooThickVoxels(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < tooThickVox3Count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads the far-band thin voxels found by the last InspectThickness call; returns null
        /// when there are none.
        /// </summary>
        public PagedList<MeshCoord> GetFarTooThinVoxels() {
            int farTooThinVox3Count = 3 * NativeGetFarTooThinVoxelsCount(inspectorsHandle);
            if (farTooThinVox3Count > 0) {
                PagedList<MeshCoord> result = new PagedList<MeshCoord>();
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetFarTooThinVoxels(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < farTooThinVox3Count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads the far-band thick voxels found by the last InspectThickness call; returns null
        /// when there are none.
        /// </summary>
        public PagedList<MeshCoord> GetFarTooThickVoxels() {
            int farTooThickVox3Count = 3 * NativeGetFarTooThickVoxelsCount(inspectorsHandle);
            if (farTooThickVox3Count > 0) {
                PagedList<MeshCoord> result = new PagedList<MeshCoord>();
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetFarTooThickVoxels(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < farTooThickVox3Count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads voxels below the fixed extreme thin limit; returns null when none were found.
        /// </summary>
        public PagedList<MeshCoord> GetExtermeThinVoxels() {
            int extremeThinVox3Count = 3 * NativeGetExtremeThinVoxelsCount(inspectorsHandle);
            if (extremeThinVox3Count > 0) {
                PagedList<MeshCoord> result = new PagedList<MeshCoord>();
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetExtremeThinVoxels(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < extremeThinVox3Count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads voxels above the fixed extreme thick limit; returns null when none were found.
        /// </summary>
        public PagedList<MeshCoord> GetExtremeThickVoxels() {
            int extremeThickVox3Count = 3 * NativeGetExtremeThickVoxelsCount(inspectorsHandle);
            if (extremeThickVox3Count > 0) {
                PagedList<MeshCoord> result = new PagedList<MeshCoord>();
                IArrayBlock<uint> arrayBlock = MemoryBlocks.UIntBlockA;
                lock (arrayBlock.Lock) {
                    uint[] voxelCoords = arrayBlock.Block;
                    NativeGetExtremeThickVoxels(inspectorsHandle, voxelCoords);
                    for (int i = 0; i < extremeThickVox3Count; i += 3) {
                        result.Add(new MeshCoord(voxelCoords[i], voxelCoords[i + 1],
                            voxelCoords[i + 2]));
                    }
                }
                return result;
            }
            return null;
        }
    }
}
