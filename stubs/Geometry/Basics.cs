// Stand-in for the Geometry library (not available): points, triangles, the faceted part, boxes, grid
// coordinates, colour schemes, part totals, result layer names, the mesher's scratch blocks and the solver exception.
using System;
using System.Collections;
using System.Collections.Generic;
using CLRTools.Collections;

namespace Geometry
{
    /// <summary>A 3-D point or vector.</summary>
    public class Vertex
    {
        public Vertex(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    /// <summary>One facet: three corners (counter-clockwise seen from outside) and the unit outward normal.</summary>
    public class Triangle
    {
        public Triangle(Vertex v1, Vertex v2, Vertex v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
            double ux = v2.X - v1.X, uy = v2.Y - v1.Y, uz = v2.Z - v1.Z;
            double wx = v3.X - v1.X, wy = v3.Y - v1.Y, wz = v3.Z - v1.Z;
            double nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            Normal = len > 0 ? new Vertex(nx / len, ny / len, nz / len) : new Vertex(0, 0, 0);
        }

        public Vertex V1 { get; }

        public Vertex V2 { get; }

        public Vertex V3 { get; }

        public Vertex Normal { get; }
    }

    /// <summary>
    /// The part as a triangle soup: <see cref="Vertices"/> holds x,y,z per vertex, <see cref="VerticesIndices"/> three
    /// 0-based vertex indices per facet. The host fills it with <see cref="SetFacets"/>; unit conversion scales the
    /// entries of <see cref="Vertices"/> in place. <see cref="Triangles"/> is a view that always reads the current arrays.
    /// </summary>
    public class FacetedRep
    {
        private readonly IList<Triangle> mTriangles;

        public FacetedRep()
        {
            Vertices = new double[0];
            VerticesIndices = new int[0];
            mTriangles = new TriangleView(this);
        }

        public int FacetsCount
        {
            get { return VerticesIndices.Length / 3; }
        }

        public int VertexCount
        {
            get { return Vertices.Length / 3; }
        }

        public int[] VerticesIndices { get; private set; }

        public double[] Vertices { get; private set; }

        public IList<Triangle> Triangles
        {
            get { return mTriangles; }
        }

        /// <summary>Takes the host's arrays (kept, not copied): 3 coordinates per vertex, 3 vertex indices per facet.</summary>
        public void SetFacets(double[] vertices, int[] indices)
        {
            if (vertices == null)
                throw new ArgumentNullException(nameof(vertices));
            if (indices == null)
                throw new ArgumentNullException(nameof(indices));
            if (vertices.Length % 3 != 0 || indices.Length % 3 != 0)
                throw new ArgumentException("Vertices and indices come in threes.");
            int vertexCount = vertices.Length / 3;
            foreach (int index in indices)
            {
                if (index < 0 || index >= vertexCount)
                    throw new ArgumentOutOfRangeException(nameof(indices));
            }
            Vertices = vertices;
            VerticesIndices = indices;
        }

        /// <summary>The box around the vertices the facets use; null when there are no facets.</summary>
        public Box CalcBoundingBox()
        {
            if (FacetsCount == 0)
                return null;
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] max = { double.MinValue, double.MinValue, double.MinValue };
            foreach (int index in VerticesIndices)
            {
                for (int a = 0; a < 3; a++)
                {
                    double v = Vertices[3 * index + a];
                    if (v < min[a])
                        min[a] = v;
                    if (v > max[a])
                        max[a] = v;
                }
            }
            return new Box(new Vertex(min[0], min[1], min[2]), new Vertex(max[0], max[1], max[2]));
        }

        internal Vertex GetVertex(int index)
        {
            return new Vertex(Vertices[3 * index], Vertices[3 * index + 1], Vertices[3 * index + 2]);
        }

        private sealed class TriangleView : IList<Triangle>
        {
            private readonly FacetedRep mRep;

            public TriangleView(FacetedRep rep)
            {
                mRep = rep;
            }

            public Triangle this[int index]
            {
                get
                {
                    if ((uint)index >= (uint)Count)
                        throw new ArgumentOutOfRangeException(nameof(index));
                    int[] ids = mRep.VerticesIndices;
                    return new Triangle(mRep.GetVertex(ids[3 * index]), mRep.GetVertex(ids[3 * index + 1]), mRep.GetVertex(ids[3 * index + 2]));
                }
                set { throw new NotSupportedException(); }
            }

            public int Count
            {
                get { return mRep.FacetsCount; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public int IndexOf(Triangle item)
            {
                for (int i = 0; i < Count; i++)
                {
                    Triangle t = this[i];
                    if (Same(t.V1, item.V1) && Same(t.V2, item.V2) && Same(t.V3, item.V3))
                        return i;
                }
                return -1;
            }

            public bool Contains(Triangle item)
            {
                return IndexOf(item) >= 0;
            }

            public void CopyTo(Triangle[] array, int arrayIndex)
            {
                for (int i = 0; i < Count; i++)
                    array[arrayIndex + i] = this[i];
            }

            public IEnumerator<Triangle> GetEnumerator()
            {
                for (int i = 0; i < Count; i++)
                    yield return this[i];
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public void Add(Triangle item)
            {
                throw new NotSupportedException();
            }

            public void Insert(int index, Triangle item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(Triangle item)
            {
                throw new NotSupportedException();
            }

            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            private static bool Same(Vertex a, Vertex b)
            {
                return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
            }
        }
    }

    /// <summary>An axis-aligned box; Width, Height and Depth are its X, Y and Z extents.</summary>
    public class Box
    {
        public Box(Vertex min, Vertex max)
        {
            Min = min;
            Max = max;
        }

        public Vertex Min { get; }

        public Vertex Max { get; }

        public double Width
        {
            get { return Max.X - Min.X; }
        }

        public double Height
        {
            get { return Max.Y - Min.Y; }
        }

        public double Depth
        {
            get { return Max.Z - Min.Z; }
        }
    }

    /// <summary>Pull direction; the value is the coordinate index.</summary>
    public enum Axis
    {
        X = 0,
        Y = 1,
        Z = 2
    }

    /// <summary>A 0-based voxel grid index.</summary>
    public struct MeshCoord
    {
        public MeshCoord(ulong x, ulong y, ulong z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public ulong X { get; }

        public ulong Y { get; }

        public ulong Z { get; }
    }

    /// <summary>Palette of a highlighted defect: Type2 marks thin regions, Type3 thick ones.</summary>
    public enum DefectColorScheme
    {
        Type2 = 2,
        Type3 = 3
    }

    /// <summary>A set of voxels painted in one defect colour.</summary>
    public class ColoredMeshCoord
    {
        public ColoredMeshCoord(IList<MeshCoord> voxels, DefectColorScheme scheme)
        {
            Voxels = voxels;
        }

        public IList<MeshCoord> Voxels { get; }
    }

    /// <summary>Part totals: area (m²), volume (m³), a characteristic length (m) and the bounding box.</summary>
    public class GeometricAttribs
    {
        public double Area { get; set; }

        public double Volume { get; set; }

        public double Length { get; set; }

        public Box BoundingBox { get; set; }
    }

    public static class GeometricDataHelper
    {
        /// <summary>
        /// Surface area (sum of the facet areas), enclosed volume (|sum of the signed tetrahedra to the origin|) and
        /// characteristic length (bounding-box diagonal), in the units of the facets.
        /// </summary>
        public static void GetGeometricData(FacetedRep aRep, out double area, out double volume, out double length)
        {
            area = 0.0;
            volume = 0.0;
            length = 0.0;
            if (aRep == null || aRep.FacetsCount == 0)
                return;
            double[] v = aRep.Vertices;
            int[] ids = aRep.VerticesIndices;
            double signedVolume = 0.0;
            for (int f = 0; f < aRep.FacetsCount; f++)
            {
                int a = 3 * ids[3 * f], b = 3 * ids[3 * f + 1], c = 3 * ids[3 * f + 2];
                double ux = v[b] - v[a], uy = v[b + 1] - v[a + 1], uz = v[b + 2] - v[a + 2];
                double wx = v[c] - v[a], wy = v[c + 1] - v[a + 1], wz = v[c + 2] - v[a + 2];
                double nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx;
                area += 0.5 * Math.Sqrt(nx * nx + ny * ny + nz * nz);
                signedVolume += (v[a] * (v[b + 1] * v[c + 2] - v[b + 2] * v[c + 1])
                               - v[a + 1] * (v[b] * v[c + 2] - v[b + 2] * v[c])
                               + v[a + 2] * (v[b] * v[c + 1] - v[b + 1] * v[c])) / 6.0;
            }
            volume = Math.Abs(signedVolume);
            Box box = aRep.CalcBoundingBox();
            length = Math.Sqrt(box.Width * box.Width + box.Height * box.Height + box.Depth * box.Depth);
        }
    }

    /// <summary>A per-voxel result layer, and what the host highlighter draws.</summary>
    public enum VoxelResultType
    {
        EquivalentFlowLength,
        WallThickness,
        SinkMarks,
        WeldLine,
        ShortShot,
        UnfilledRegions,
        SharpEdge,
        Fill,
        Facet
    }

    /// <summary>The host's pre-allocated scratch blocks for the mesher (scratch only: a mesh never keeps them).</summary>
    public static class VoxelMesherMemoryBlocks
    {
        public static IArrayBlock<byte> ByteBlock { get; set; }

        public static IArrayBlock<float> FloatBlock { get; set; }
    }
}

namespace Geometry.Exceptions
{
    /// <summary>The voxel grid or a solver buffer does not fit the available blocks.</summary>
    public class SolverOutOfMemoryException : Exception
    {
        public SolverOutOfMemoryException()
            : base("The part does not fit the solver's memory blocks.")
        {
        }

        public SolverOutOfMemoryException(string message)
            : base(message)
        {
        }
    }
}
