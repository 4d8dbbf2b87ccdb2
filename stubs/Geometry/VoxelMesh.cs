// Stand-in for the Geometry library (not available): the voxelised part (grid states, per-voxel wall thickness and
// the look-ups the plug-in makes on it). MeshFactory builds it; see MeshFactory for the grid layout and voxel ids.
using System;
using CLRTools.Collections;

namespace Geometry
{
    public interface IVoxelMesh
    {
        /// <summary>Number of cells along X.</summary>
        ulong MeshWidth { get; }

        /// <summary>Number of cells along Y.</summary>
        ulong MeshHeight { get; }

        /// <summary>Number of cells along Z.</summary>
        ulong MeshDepth { get; }

        /// <summary>The part's box in metres; its Min is the grid origin.</summary>
        Box BoundingBox { get; }

        /// <summary>The box the grid covers (origin + cells · VoxelSize).</summary>
        Box MeshExtent { get; }

        /// <summary>Cube edge in metres.</summary>
        double VoxelSize { get; }

        /// <summary>One state byte per cell (0 empty, 1 internal, 2 surface), index x + W·(y + H·z).</summary>
        IArrayBlock<byte> RawData { get; }

        ThicknessAttributes ThicknessAttributes { get; }

        /// <summary>Nominal wall thickness in voxel layers.</summary>
        double AverageVoxelLayers { get; }

        ulong InternalVoxels { get; }

        ulong SurfaceVoxels { get; }

        /// <summary>The cell holding a point (metres); false when the point lies outside the grid.</summary>
        bool GetMeshCoord(Vertex aPoint, ref MeshCoord aCoord);

        /// <summary>The surface voxel nearest to a cell.</summary>
        MeshCoord FindSurfaceCoord(MeshCoord aCoord);

        /// <summary>Wall thickness (metres) at a cell; 0 for an empty cell.</summary>
        float GetVoxelThickness(ulong x, ulong y, ulong z);
    }

    /// <summary>Wall thickness of the part, in metres.</summary>
    public class ThicknessAttributes
    {
        internal ThicknessAttributes(float[] thicknesses, float nominal, float maximum)
        {
            Thicknesses = new MeshArray<float>(thicknesses);
            Nominal = nominal;
            Maximum = maximum;
        }

        /// <summary>Median voxel thickness.</summary>
        public float Nominal { get; }

        /// <summary>Largest voxel thickness.</summary>
        public float Maximum { get; }

        /// <summary>Thickness per voxel id.</summary>
        public IArrayBlock<float> Thicknesses { get; }
    }

    /// <summary>An array owned by a mesh, handed out under the block interface.</summary>
    internal sealed class MeshArray<T> : IArrayBlock<T>
    {
        public MeshArray(T[] block)
        {
            Block = block;
        }

        public T[] Block { get; }

        public object Lock { get; } = new object();
    }

    public sealed class VoxelMesh : IVoxelMesh
    {
        private readonly int mW, mH, mD;
        private readonly byte[] mState;
        private readonly int[] mRowFirstId;

        public VoxelMesh(int w, int h, int d, double voxelSize, Box boundingBox, byte[] state, float[] thicknesses,
                         float nominal, float maximum, ulong internalVoxels, ulong surfaceVoxels)
        {
            mW = w;
            mH = h;
            mD = d;
            mState = state;
            VoxelSize = voxelSize;
            BoundingBox = boundingBox;
            Vertex o = boundingBox.Min;
            MeshExtent = new Box(o, new Vertex(o.X + w * voxelSize, o.Y + h * voxelSize, o.Z + d * voxelSize));
            RawData = new MeshArray<byte>(state);
            ThicknessAttributes = new ThicknessAttributes(thicknesses, nominal, maximum);
            AverageVoxelLayers = nominal / voxelSize;
            InternalVoxels = internalVoxels;
            SurfaceVoxels = surfaceVoxels;

            // id of the first voxel of every X row, for cell -> id look-ups
            mRowFirstId = new int[h * d];
            int id = 0;
            for (int row = 0; row < h * d; row++)
            {
                mRowFirstId[row] = id;
                for (int i = row * w, end = i + w; i < end; i++)
                {
                    if (state[i] != 0)
                        id++;
                }
            }
        }

        public ulong MeshWidth
        {
            get { return (ulong)mW; }
        }

        public ulong MeshHeight
        {
            get { return (ulong)mH; }
        }

        public ulong MeshDepth
        {
            get { return (ulong)mD; }
        }

        public Box BoundingBox { get; }

        public Box MeshExtent { get; }

        public double VoxelSize { get; }

        public IArrayBlock<byte> RawData { get; }

        public ThicknessAttributes ThicknessAttributes { get; }

        public double AverageVoxelLayers { get; }

        public ulong InternalVoxels { get; }

        public ulong SurfaceVoxels { get; }

        /// <summary>A point up to half a voxel outside the grid is taken into the nearest border cell.</summary>
        public bool GetMeshCoord(Vertex aPoint, ref MeshCoord aCoord)
        {
            Vertex o = BoundingBox.Min;
            int x, y, z;
            if (!Cell((aPoint.X - o.X) / VoxelSize, mW, out x) || !Cell((aPoint.Y - o.Y) / VoxelSize, mH, out y)
                || !Cell((aPoint.Z - o.Z) / VoxelSize, mD, out z))
                return false;
            aCoord = new MeshCoord((ulong)x, (ulong)y, (ulong)z);
            return true;
        }

        /// <summary>The surface voxel with the smallest Euclidean distance (the first in id order on a tie).</summary>
        public MeshCoord FindSurfaceCoord(MeshCoord aCoord)
        {
            long cx = (long)aCoord.X, cy = (long)aCoord.Y, cz = (long)aCoord.Z;
            if (cx < mW && cy < mH && cz < mD && mState[cx + mW * (cy + mH * cz)] == 2)
                return aCoord;
            long best = long.MaxValue;
            MeshCoord result = aCoord;
            for (int z = 0, i = 0; z < mD; z++)
            {
                for (int y = 0; y < mH; y++)
                {
                    for (int x = 0; x < mW; x++, i++)
                    {
                        if (mState[i] != 2)
                            continue;
                        long dist = (x - cx) * (x - cx) + (y - cy) * (y - cy) + (z - cz) * (z - cz);
                        if (dist < best)
                        {
                            best = dist;
                            result = new MeshCoord((ulong)x, (ulong)y, (ulong)z);
                        }
                    }
                }
            }
            return result;
        }

        public float GetVoxelThickness(ulong x, ulong y, ulong z)
        {
            int index = Index(x, y, z);
            if (mState[index] == 0)
                return 0f;
            int rowStart = index - (int)x;
            int id = mRowFirstId[index / mW];
            for (int i = rowStart; i < index; i++)
            {
                if (mState[i] != 0)
                    id++;
            }
            return ThicknessAttributes.Thicknesses.Block[id];
        }

        private int Index(ulong x, ulong y, ulong z)
        {
            if (x >= (ulong)mW || y >= (ulong)mH || z >= (ulong)mD)
                throw new ArgumentOutOfRangeException(nameof(x), "The cell lies outside the grid.");
            return (int)x + mW * ((int)y + mH * (int)z);
        }

        private static bool Cell(double position, int count, out int cell)
        {
            cell = (int)Math.Min(Math.Max(Math.Floor(position), 0), count - 1);
            return position >= -0.5 && position <= count + 0.5;
        }
    }
}
