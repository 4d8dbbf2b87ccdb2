/*
 * Builds a flow strip and its weld-line results for a voxel mesh by calling a native solver
 * library. BuildVoxelStrip flattens the injection voxels into x,y,z triples and locks three shared
 * memory blocks. It then has the native side build a strip and reads per-segment arrays and
 * per-voxel results back through those blocks. Weld lines are computed next from the fill-time and
 * id data just delivered. Both native handles are released in a finally block on every exit path,
 * and the method returns null when the build yields no segments or no weld-line handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CLRTools;
using CLRTools.Collections;
using Geometry;
using Geometry.Exceptions;
using Material;

namespace App.Analysis
{
    /// <summary>
    /// Holds one voxel mesh and the material parameters derived from a plastic at construction;
    /// each BuildVoxelStrip call is a self-contained native session that reuses both.
    /// </summary>
    class StripBuilder
    {
        /// <summary>
        /// Platform-invoke entry points into the native solver; arrays marked LPArray are passed as
        /// pointers to their first element, so the native code reads and writes caller-owned arrays
        /// during the call.
        /// </summary>
        private static class NativeSolver
        {
            private const string interactiveSolverDLLpath = "InteractiveSolverDLL.dll";

            /// <summary>
            /// Returns an opaque strip handle and reports the segment count through the ref
            /// argument; the handle is later passed to GetStrip, GetDebugVoxelResults and
            /// ReleseStrip.
            /// </summary>
            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern IntPtr BuildStrip([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]byte[] voxelState, double scale, double offset, int meshWidth, int meshHeight, int meshDepth, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]float[] thicknesses, int noVoxels, ref MaterialData parameters, double solidificationTemperature, int axis, ref int iNoBuildOnProgressSegments, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] uint[] coords, int noCoords);

            /// <summary>
            /// Fills caller-supplied arrays; the caller sizes the five double arrays to the segment
            /// count reported by BuildStrip.
            /// </summary>
            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern void GetStrip(IntPtr stripPtr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] position, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] speed, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] thickness, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] length, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] area, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]uint[] ids, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]float[] time);

            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern void GetDebugVoxelResults(IntPtr stripPtr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]float[] debugResults);

            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern void ReleseStrip(IntPtr stripPtr);


            /// <summary>
            /// Returns a weld-line handle and writes the number of weld-line voxels into
            /// icountResults; the caller uses that count to size the result lists before
            /// GetVoxelsOnWeldLines.
            /// </summary>
            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern IntPtr CreateWeldLines([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]byte[] voxelState, int meshWidth, int meshHeight, int meshDepth, int noVoxels, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] uint[] coveredIds, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] float[] coveredTimes, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] uint[] nearWlIds, ref uint icountResults);

            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern void GetVoxelsOnWeldLines(IntPtr wlPtr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] uint[] ids, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] float[] weights);
            [System.Runtime.InteropServices.DllImport(interactiveSolverDLLpath)]
            public static extern void ReleseWeldLines(IntPtr wlPtr);
            
        }
        /// <summary>
        /// Supplies raw voxel state, thicknesses, dimensions and voxel counts to every native call;
        /// it is assigned once in the constructor.
        /// </summary>
        private readonly IVoxelMesh _resultVoxelMesh;

        /// <summary>
        /// Not readonly because it is passed by ref to BuildStrip, and C# forbids taking a ref to a
        /// readonly field outside a constructor.
        /// </summary>
        private MaterialData _param;

        public StripBuilder(IVoxelMesh resultVoxelMesh, Plastic plastic)
        {
            if (resultVoxelMesh == null)
            {
                throw new ArgumentNullException("sourceVoxelMesh == null", "TflowVoxel");
            }

            _resultVoxelMesh = resultVoxelMesh;
            // Material parameters are converted once here, so changes made to the plastic later do
            // not reach this builder.
            _param = MaterialData.FromPlastic(plastic);
        }

        /// <summary>
        /// Returns a strip with per-segment data, fill times, equivalent flow lengths and weld-line
        /// voxels, or null when no segments or no weld lines are produced.
        /// </summary>
        public VoxelStrip BuildVoxelStrip(Axis axis, IList<MeshCoord> injectionVoxels, double totalLength)
        {
            DebugJobTimer dbg = new DebugJobTimer("VoxelFlow.FillFromAxis(...)");
            dbg.Start("All time");
            // Three slots per injection voxel; for example, two voxels give six entries laid out
            // as x0,y0,z0,x1,y1,z1.
            uint[] coords = new uint[ injectionVoxels.Count * 3 ];//{x,y,z}
            // Starts at -1 because each write uses pre-increment, so the first value lands at
            // index 0.
            int index = -1;
            foreach (MeshCoord p in injectionVoxels)
            {
                coords[++index] = (uint)p.X;
                coords[++index] = (uint)p.Y;
                coords[++index] = (uint)p.Z;                
            }

            // These shared blocks serve as scratch space for every native transfer below and are
            // re-paired with different result lists at each stage.
            var buffer1 = MemoryBlocks.FloatBlock;
            var buffer2 = MemoryBlocks.UIntBlockA;
            var buffer3 = MemoryBlocks.UIntBlockB;

            // All three locks are held for the whole native session so no other thread can
            // overwrite a block between a native write and its use; the locks are always taken in
            // the order float, A, B.
            lock (buffer1.Lock) lock (buffer2.Lock) lock (buffer3.Lock)
                    {
                        // Both handles start at zero so the finally block has a value to pass even
                        // when a failure comes before either handle is created.
                        IntPtr pStrip = IntPtr.Zero;
                        IntPtr pWeldLines = IntPtr.Zero;
                        try
                        {
                            VoxelStrip newStrip;
                            byte[] binRepr = _resultVoxelMesh.RawData.Block;
                            float[] thicknesses = _resultVoxelMesh.ThicknessAttributes.Thicknesses.Block;
                            {
                                // If the native call leaves this at 0, the check below treats the
                                // build as having produced nothing.
                                int noBuildOnProgressSegments = 0;
                                try
                                {
                                    double gridSize = _resultVoxelMesh.VoxelSize;

                                    dbg.Stop();
                                    dbg.Start("Strip building time");                                    
                                    // The voxel count passed is internal plus surface voxels, and
                                    // the flattened injection coordinates go with their full array
                                    // length.
                                    pStrip = NativeSolver.BuildStrip(binRepr,
                                                                     scale: _resultVoxelMesh.AverageVoxelLayers,
                                                                     offset: gridSize,
                                                                     meshWidth: (int)_resultVoxelMesh.MeshWidth,
                                                                     meshHeight: (int)_resultVoxelMesh.MeshHeight,
                                                                     meshDepth: (int)_resultVoxelMesh.MeshDepth,
                                                                     thicknesses: thicknesses,
                                                                     noVoxels: (int)(_resultVoxelMesh.InternalVoxels + _resultVoxelMesh.SurfaceVoxels),
                                                                     parameters: ref _param,
                                                                     solidificationTemperature: totalLength,
                                                                     axis: (int)axis,
                                                                     iNoBuildOnProgressSegments: ref noBuildOnProgressSegments,
                                                                     coords: coords,
                                                                     noCoords: coords.Length);
                                }
                                catch (System.Runtime.InteropServices.SEHException)
                                {
                                    // A structured exception raised inside the native build
                                    // reaches callers as OutOfMemoryException, without the
                                    // original exception attached.
                                    throw new OutOfMemoryException();
                                }
                                
                                // Zero or negative segment counts end the build with null; the
                                // finally block still releases pStrip.
                                if (noBuildOnProgressSegments <= 0)
                                {
                                    return null;
                                }

                                dbg.Stop();
                                {
                                    dbg.Start("TflowVoxel.FillFromAxis(...)");
                                    newStrip = new VoxelStrip(noBuildOnProgressSegments, _resultVoxelMesh);
                                    // For GetStrip, buffer1 is paired with the grid equivalent
                                    // flow lengths and buffer2 with the grid ids; the native call
                                    // writes into those blocks inside these scopes.
                                    using (var treadLocalGridEquivalentFlowLength = new SwapBuffer<float>(buffer1.Block, newStrip.Results.GridEquivalentFlowLength, typeof(SolverOutOfMemoryException)))
                                    using (var treadLocalGridIds = new SwapBuffer<uint>(buffer2.Block, newStrip.Results.GridIds, typeof(SolverOutOfMemoryException)))
                                    {
                                        // Per-segment values go into freshly allocated managed
                                        // arrays sized to the segment count and are then copied
                                        // into the strip.
                                        double[] position = new double[newStrip.NoSegments];
                                        double[] speed = new double[newStrip.NoSegments];
                                        double[] thickness = new double[newStrip.NoSegments];
                                        double[] length = new double[newStrip.NoSegments];
                                        double[] area = new double[newStrip.NoSegments];
                                        NativeSolver.GetStrip(pStrip, position, speed, thickness, length, area, buffer2.Block, buffer1.Block);
                                        newStrip.CopyFrom(position, speed, thickness, length, area);
                                    }
                                }
                                // Fill times depend on the segment data copied above, so this step
                                // cannot move ahead of GetStrip.
                                newStrip.Results.CalcFillTime(totalLength);
                                // The equivalent-flow-length result list must exist before it can
                                // be paired with buffer1 for the debug results call.
                                newStrip.Results.InitialAResult(VoxelResultType.EquivalentFlowLength);
                                var equivalentLength = newStrip.Results.GetResults(VoxelResultType.EquivalentFlowLength);
                                using (var treadLocalEquivalentLength = new SwapBuffer<float>(buffer1.Block, equivalentLength, typeof(SolverOutOfMemoryException)))
                                {
                                    NativeSolver.GetDebugVoxelResults(pStrip, buffer1.Block);
                                }
                                // The result range is computed only after the native values are
                                // delivered; running it earlier would measure an unfilled list.
                                newStrip.Results.CalcResultsRang(VoxelResultType.EquivalentFlowLength);

                                dbg.Stop();
                                //WELD Lines calculation
                                dbg.Start("Weld Lines calculation");
                                // CreateWeldLines writes the weld-line voxel count here through
                                // its ref argument.
                                uint weldline_ids_count = 0;
                                // The blocks are re-paired to match CreateWeldLines: buffer3 holds
                                // grid ids, buffer1 fill times and buffer2 result ids.
                                using (var treadLocalGridFillTime = new SwapBuffer<float>(buffer1.Block, newStrip.Results.GridFillTime, typeof(SolverOutOfMemoryException)))
                                using (var treadLocalGridResId = new SwapBuffer<uint>(buffer2.Block, newStrip.Results.GridResId, typeof(SolverOutOfMemoryException)))
                                using (var treadLocalGridIds = new SwapBuffer<uint>(buffer3.Block, newStrip.Results.GridIds, typeof(SolverOutOfMemoryException)))
                                {
                                    pWeldLines = NativeSolver.CreateWeldLines(_resultVoxelMesh.RawData.Block,
                                                                              (int)_resultVoxelMesh.MeshWidth,
                                                                              (int)_resultVoxelMesh.MeshHeight,
                                                                              (int)_resultVoxelMesh.MeshDepth,
                                                                              (int)(_resultVoxelMesh.InternalVoxels + _resultVoxelMesh.SurfaceVoxels),
                                                                              buffer3.Block,
                                                                              buffer1.Block,
                                                                              buffer2.Block,
                                                                              ref weldline_ids_count);
                                }

                                // A zero handle means weld-line creation failed; the method logs
                                // it and returns null, and pStrip is still released in the finally
                                // block.
                                if (pWeldLines == IntPtr.Zero)
                                {
                                    Trace.WriteLine("Weldlines have not been created...");
                                    return null;
                                }

                                // Sizes the weld-line result lists from the native count before
                                // they are paired with the buffers below.
                                newStrip.Results.InitialWeldLineResult(weldline_ids_count);

                                {
                                    float[] weightBuffer = buffer1.Block;
                                    // If the strip has no weight list, an empty PagedList is
                                    // passed instead so SwapBuffer always receives a list.
                                    IList<float> weights = (newStrip.Results.WeightOfVoxelsOnWeldLines == null) ? new PagedList<float>(0) : newStrip.Results.WeightOfVoxelsOnWeldLines;

                                    using (var treadLocalGridFillTime = new SwapBuffer<float>(weightBuffer, weights, typeof(SolverOutOfMemoryException)))
                                    {
                                        uint[] ids = buffer2.Block;
                                        IList<uint> voxelIds = (newStrip.Results.VoxelsOnWeldLines == null) ? new PagedList<uint>(0) : newStrip.Results.VoxelsOnWeldLines;
                                        using (var treadLocalGridResId = new SwapBuffer<uint>(ids, voxelIds, typeof(SolverOutOfMemoryException)))
                                        {
                                            // buffer2.Block and buffer1.Block are the same arrays
                                            // as ids and weightBuffer, so the native call writes
                                            // into the blocks paired with the voxel ids and
                                            // weights.
                                            NativeSolver.GetVoxelsOnWeldLines(pWeldLines, buffer2.Block, buffer1.Block);
                                        }
                                    }
                                }

                                dbg.Stop();

                                return newStrip;
                            }
                        }
                        finally
                        {
                            // Runs on every exit, including both null returns and any exception;
                            // either handle may still be IntPtr.Zero if its creation was never
                            // reached.
                            NativeSolver.ReleseStrip(pStrip);
                            NativeSolver.ReleseWeldLines(pWeldLines);
                        }
                    }
        }

    }
}
