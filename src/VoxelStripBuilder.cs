/*
 * Builds a voxel strip along one axis from the stored voxelization result through native calls,
 * then computes its weld lines. It throws if m_result is unset and returns null when no strips are
 * found. Both result handles fetched here are released after their data is extracted. TRACE keeps
 * the Trace calls compiled in.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.Collections.Generic;
using Geometry;
using Material;
using CLRTools;

using GpuDoubleHandle = System.IntPtr;  // cl_mem
using GpuLongHandle = System.IntPtr;    // cl_mem
using ComputingHandle = System.IntPtr;
using GpuHandle = System.IntPtr;

internal sealed partial class VoxelStripBuilder
{
    #region member functions
    public VoxelStrip BuildVoxelStrip(Axis axis, List<MeshCoord> markers, double time)
    {
        if (m_result == null)
        {
            Trace.WriteLine("m_handle == NULL && m_gVoxelizationResult == NULL, exit CalcuVoxelStrip");
            throw new InvalidOperationException();
        }

        List<uint> interMarkers = new List<uint>();
        foreach (MeshCoord marker in markers)
        {
            // Markers are flattened to triples: (3,7,2) and (1,0,4) become 3,7,2,1,0,4, so the
            // length passed on is three per marker.
            interMarkers.Add((uint)marker.X);
            interMarkers.Add((uint)marker.Y);
            interMarkers.Add((uint)marker.Z);
        }
        uint[] theNewMarkders = interMarkers.ToArray();

        Trace.WriteLine(TraceChannels.VoxelStripMarkers, "Ex_deltaHolic");
        int intAxis = (int)axis, stripNums = 0;

        // The voxel count passed is internal plus surface voxels; stripNums and m_stripHandle come
        // back through out parameters.
        GpuLongHandle gStripResult = G_CalcuVoxelStrip(m_result.RawData, m_result.AverageVoxelLayers, m_result.VoxelSize, (int)m_result.MeshWidth, (int)m_result.MeshHeight, (int)m_result.MeshDepth, m_result.GridThicknesses, (int)(m_result.InternalVoxels + m_result.SurfaceVoxels), out m_stripHandle, time, intAxis, out stripNums, theNewMarkders, theNewMarkders.Length);

        VoxelStrip result = null;

        if (stripNums > 0)
        {
            result = new VoxelStrip(stripNums, m_result);
            G_ExtractStripSegInfo(gStripResult, result.SegThicknesses, result.SegLengths, result.SegWidths, result.SegProjAreas, result.SegEquivalFlowLengths, result.Results.GridIds, result.Results.GridEquivalentFlowLength);    // segThicknesses, segLengths, segWidths, segProjAreas, segFlowLength, segIds for segment
            result.Results.CalcFillTime(time);

            // The VoxelNum layer is initialised before its array is fetched for the native call to
            // fill, and its ranges are computed only after that.
            result.Results.InitialAResult(VoxelResultType.VoxelNum);
            float[] theResults = result.Results.GetResults(VoxelResultType.VoxelNum);
            G_ExtractStripSegResults(gStripResult, theResults);
            result.Results.CalcResultsRang(VoxelResultType.VoxelNum);//initResults & CalcuResultRanges
        }

        // Released before the null check so the strip handle is freed even when no strips were
        // found.
        G_ReleaseVoxelStrip(gStripResult);

        if (result == null)
            return null;

        // weld line
        uint weldLineMask = 0;
        // The weld pass reads the new strip's grid ids, fill times and result ids, so it can only
        // run once a strip exists.
        GpuLongHandle gWeldResult = G_CalcuStripWeldResult(m_result.RawData, (int)m_result.MeshWidth, (int)m_result.MeshHeight, (int)m_result.MeshDepth, (int)(m_result.InternalVoxels + m_result.SurfaceVoxels),
            result.Results.GridIds, result.Results.GridFillTime, result.Results.GridResId, out weldLineMask);

        result.Results.InitialWeldLineResult(weldLineMask);
        G_ExtractStripWeldLineInfo(gWeldResult, result.Results.VoxelsOnWeldLines, result.Results.WeightOfVoxelsOnWeldLines); // voxelIds & weightOfVoxels on all weldlines begin from here
        G_ReleaseStripWeldResult(gWeldResult);
        return result;
    }
    #endregion
}
