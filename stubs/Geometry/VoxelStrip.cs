// Stand-in for the Geometry library (not available): the flow strip the native solver builds and the per-voxel fill
// results the rules score. Per-voxel lists follow the voxel id rule written on MeshFactory.
using System;
using System.Collections.Generic;
using CLRTools.Collections;

namespace Geometry
{
    /// <summary>Results of the fill simulation.</summary>
    public interface IVoxelMeshResults
    {
        /// <summary>% of the surface voxels whose wall is thicker than 1.2 × nominal.</summary>
        double SinkMarkRatio { get; }

        /// <summary>Sum of the weld-line voxel weights / voxels × 100.</summary>
        double WeldLineRatio { get; }

        /// <summary>% of the voxels the melt does not reach.</summary>
        double UnFilledRatio { get; }

        /// <summary>Seconds until the last voxel is filled.</summary>
        double InjectionTime { get; }

        /// <summary>The weld-line voxels (never null).</summary>
        IList<MeshCoord> WeldLineCoords { get; }

        /// <summary>Fills the WallThickness layer from the mesh.</summary>
        void PopulateThickness();

        /// <summary>The injection points (never null).</summary>
        IList<Vertex> InjectionLocations { get; set; }

        /// <summary>The gate voxels.</summary>
        IList<MeshCoord> InjectionVoxels { get; set; }
    }

    /// <summary>A flow strip: NoSegments segments along the flow, and the per-voxel results.</summary>
    public class VoxelStrip
    {
        public VoxelStrip(int noSegments, IVoxelMesh mesh)
        {
            NoSegments = noSegments;
            SegPositions = new double[noSegments];
            SegSpeeds = new double[noSegments];
            SegLengths = new double[noSegments];
            Results = new VoxelMeshResults(this, mesh);
        }

        public int NoSegments { get; }

        public VoxelMeshResults Results { get; }

        /// <summary>Flow distance at the segment start (m).</summary>
        public double[] SegPositions { get; }

        /// <summary>Melt-front speed (m/s).</summary>
        public double[] SegSpeeds { get; }

        /// <summary>Segment length (m).</summary>
        public double[] SegLengths { get; }

        public void CopyFrom(double[] position, double[] speed, double[] thickness, double[] length, double[] area)
        {
            Array.Copy(position, SegPositions, NoSegments);
            Array.Copy(speed, SegSpeeds, NoSegments);
            Array.Copy(length, SegLengths, NoSegments);
        }
    }

    public class VoxelMeshResults : IVoxelMeshResults
    {
        /// <summary>GridIds entry of a voxel the melt does not reach.</summary>
        public const uint Unfilled = 0xFFFFFFFF;

        private readonly VoxelStrip mStrip;
        private readonly IVoxelMesh mMesh;
        private readonly int mNoVoxels;
        private readonly Dictionary<VoxelResultType, float[]> mLayers = new Dictionary<VoxelResultType, float[]>();
        private readonly Dictionary<VoxelResultType, float[]> mRanges = new Dictionary<VoxelResultType, float[]>();
        private IList<Vertex> mInjectionLocations = new List<Vertex>();
        private IList<MeshCoord> mWeldLineCoords;

        internal VoxelMeshResults(VoxelStrip strip, IVoxelMesh mesh)
        {
            mStrip = strip;
            mMesh = mesh;
            mNoVoxels = (int)(mesh.InternalVoxels + mesh.SurfaceVoxels);
            GridIds = new PagedList<uint>(mNoVoxels);
            GridEquivalentFlowLength = new PagedList<float>(mNoVoxels);
            GridFillTime = new PagedList<float>(mNoVoxels);
            GridResId = new PagedList<uint>(mNoVoxels);
        }

        /// <summary>Segment index per voxel, <see cref="Unfilled"/> for a voxel the melt does not reach.</summary>
        public IList<uint> GridIds { get; }

        /// <summary>Equivalent flow length (m) from the nearest gate per voxel, -1 when unfilled.</summary>
        public IList<float> GridEquivalentFlowLength { get; }

        /// <summary>Fill time (s) per voxel, -1 when unfilled (see <see cref="CalcFillTime"/>).</summary>
        public IList<float> GridFillTime { get; }

        /// <summary>Voxel id of the nearest weld-line voxel per voxel (0xFFFFFFFF when none).</summary>
        public IList<uint> GridResId { get; }

        /// <summary>Voxel ids on weld lines.</summary>
        public IList<uint> VoxelsOnWeldLines { get; private set; }

        /// <summary>Weight in (0,1] of each voxel in <see cref="VoxelsOnWeldLines"/>.</summary>
        public IList<float> WeightOfVoxelsOnWeldLines { get; private set; }

        public double InjectionTime { get; private set; }

        public IList<MeshCoord> InjectionVoxels { get; set; } = new List<MeshCoord>();

        public IList<Vertex> InjectionLocations
        {
            get { return mInjectionLocations; }
            set { mInjectionLocations = value ?? new List<Vertex>(); }
        }

        /// <summary>
        /// Fill time of every voxel: the time to reach the start of its segment (the segments' length / speed summed in
        /// segment order) plus the rest of its equivalent flow length at its segment's speed. The expected total flow
        /// length the strip was built with is already carried by the segments.
        /// </summary>
        public void CalcFillTime(double totalLength)
        {
            int segments = mStrip.NoSegments;
            double[] startTime = new double[segments];
            double time = 0.0;
            for (int s = 0; s < segments; s++)
            {
                startTime[s] = time;
                if (mStrip.SegSpeeds[s] > 0.0)
                    time += mStrip.SegLengths[s] / mStrip.SegSpeeds[s];
            }

            double last = 0.0;
            for (int k = 0; k < mNoVoxels; k++)
            {
                uint s = GridIds[k];
                float length = GridEquivalentFlowLength[k];
                if (s == Unfilled || s >= (uint)segments || length < 0f)
                {
                    GridFillTime[k] = -1f;
                    continue;
                }
                double speed = mStrip.SegSpeeds[s];
                double t = startTime[s] + (speed > 0.0 ? Math.Max(0.0, length - mStrip.SegPositions[s]) / speed : 0.0);
                GridFillTime[k] = (float)t;
                last = Math.Max(last, t);
            }
            InjectionTime = last;
        }

        /// <summary>Allocates a per-voxel layer (zeros).</summary>
        public void InitialAResult(VoxelResultType aType)
        {
            mLayers[aType] = new float[mNoVoxels];
            mRanges.Remove(aType);
        }

        /// <summary>The per-voxel layer, or null when it has not been allocated.</summary>
        public float[] GetResults(VoxelResultType aType)
        {
            float[] layer;
            return mLayers.TryGetValue(aType, out layer) ? layer : null;
        }

        /// <summary>Smallest and largest value of a layer, for the legend; negative entries (no value) are left out.</summary>
        public void CalcResultsRang(VoxelResultType aType)
        {
            float[] layer = GetResults(aType);
            if (layer == null)
                return;
            float min = float.MaxValue, max = float.MinValue;
            foreach (float value in layer)
            {
                if (value < 0f)
                    continue;
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }
            mRanges[aType] = min <= max ? new[] { min, max } : new[] { 0f, 0f };
        }

        /// <summary>The range found by <see cref="CalcResultsRang"/>; false when it has not been computed.</summary>
        public bool GetResultsRange(VoxelResultType aType, out float min, out float max)
        {
            float[] range;
            bool known = mRanges.TryGetValue(aType, out range);
            min = known ? range[0] : 0f;
            max = known ? range[1] : 0f;
            return known;
        }

        /// <summary>Allocates the weld-line lists with <paramref name="count"/> entries each.</summary>
        public void InitialWeldLineResult(uint count)
        {
            VoxelsOnWeldLines = new PagedList<uint>((int)count);
            WeightOfVoxelsOnWeldLines = new PagedList<float>((int)count);
            mWeldLineCoords = null;
        }

        public void PopulateThickness()
        {
            InitialAResult(VoxelResultType.WallThickness);
            Array.Copy(mMesh.ThicknessAttributes.Thicknesses.Block, GetResults(VoxelResultType.WallThickness), mNoVoxels);
            CalcResultsRang(VoxelResultType.WallThickness);
        }

        public double UnFilledRatio
        {
            get
            {
                if (mNoVoxels == 0)
                    return 0.0;
                int unfilled = 0;
                foreach (uint id in GridIds)
                {
                    if (id == Unfilled)
                        unfilled++;
                }
                return unfilled * 100.0 / mNoVoxels;
            }
        }

        public double WeldLineRatio
        {
            get
            {
                if (mNoVoxels == 0 || WeightOfVoxelsOnWeldLines == null)
                    return 0.0;
                double sum = 0.0;
                foreach (float weight in WeightOfVoxelsOnWeldLines)
                    sum += weight;
                return sum * 100.0 / mNoVoxels;
            }
        }

        public double SinkMarkRatio
        {
            get
            {
                float[] thick = mMesh.ThicknessAttributes.Thicknesses.Block;
                double limit = 1.2 * mMesh.ThicknessAttributes.Nominal;
                int surface = 0, thickSurface = 0, id = 0;
                foreach (byte state in mMesh.RawData.Block)
                {
                    if (state == 0)
                        continue;
                    if (state == 2)
                    {
                        surface++;
                        if (thick[id] > limit)
                            thickSurface++;
                    }
                    id++;
                }
                return surface == 0 ? 0.0 : thickSurface * 100.0 / surface;
            }
        }

        public IList<MeshCoord> WeldLineCoords
        {
            get
            {
                if (mWeldLineCoords == null)
                    mWeldLineCoords = FindWeldLineCoords();
                return mWeldLineCoords;
            }
        }

        private IList<MeshCoord> FindWeldLineCoords()
        {
            var result = new PagedList<MeshCoord>();
            if (VoxelsOnWeldLines == null || VoxelsOnWeldLines.Count == 0)
                return result;
            var onLine = new bool[mNoVoxels];
            foreach (uint id in VoxelsOnWeldLines)
            {
                if (id < (uint)mNoVoxels)
                    onLine[id] = true;
            }
            byte[] states = mMesh.RawData.Block;
            ulong w = mMesh.MeshWidth, h = mMesh.MeshHeight, d = mMesh.MeshDepth;
            int next = 0, i = 0;
            for (ulong z = 0; z < d; z++)
            {
                for (ulong y = 0; y < h; y++)
                {
                    for (ulong x = 0; x < w; x++, i++)
                    {
                        if (states[i] != 0 && onLine[next++])
                            result.Add(new MeshCoord(x, y, z));
                    }
                }
            }
            return result;
        }
    }
}
