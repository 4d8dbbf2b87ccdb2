// Stand-in for the Geometry library (not available): the voxel mesher. It turns the closed triangle mesh of the part
// (metres) into a grid of state bytes and a wall thickness per voxel.
using System;
using CLRTools.Collections;
using Geometry.Exceptions;

namespace Geometry
{
    /// <summary>
    /// Voxelises a closed triangle mesh given in metres.
    /// <para>Grid: W = MeshWidth (X), H = MeshHeight (Y), D = MeshDepth (Z). Cell (x,y,z) covers
    /// BoundingBox.Min + [x,x+1)·VoxelSize (likewise y, z). RawData.Block holds one byte per cell at index
    /// x + W·(y + H·z): 0 = empty, 1 = internal, 2 = surface (non-empty with an empty 6-neighbour or on the grid border).</para>
    /// <para>Voxel id rule (shared by the mesh, the native solver and the results): per-voxel arrays have
    /// noVoxels = InternalVoxels + SurfaceVoxels entries, and entry k belongs to the k-th non-empty cell of RawData in
    /// that same x-fastest order (x, then y, then z). ThicknessAttributes.Thicknesses.Block is indexed by voxel id.</para>
    /// <para>Voxel size: the edge that gives about 1 million cells in the part's box, made finer when the estimated wall
    /// (2·volume/area) would get fewer than 3 layers, then coarser until W·H·D &lt;= 1&lt;&lt;24 and 3·noVoxels &lt;= 1&lt;&lt;24
    /// (the shared scratch blocks). If that leaves the estimated wall less than one voxel thick, the part cannot be
    /// meshed: SolverOutOfMemoryException.</para>
    /// <para>Fill: the cells whose centres lie between a facet crossing and the next one along the ray through them
    /// parallel to Z (crossings paired in order; a centre on a shared facet edge counts once).</para>
    /// <para>Thickness (metres) from three measures per voxel: the chord (the shortest of the part's chords through the
    /// voxel centre along X, Y and Z, exact from the facet crossings), the ball (diameter 2r of the largest ball inside the
    /// part containing the voxel: r is the Euclidean distance from the ball's centre cell to the nearest empty cell
    /// centre, and the ball holds the cells within r + 1/2) and the cube (2r - 1/2 of the largest axis-aligned cube, by
    /// chessboard distance). Thickness = min(chord, ball), except where the chord is more than twice the ball, which takes
    /// the cube (no more than the chord): at sharp outer edges balls cannot reach into the corner, and where two walls overlap at a right angle
    /// every chord runs along a wall. Flat walls get their exact thickness, slanted and curved walls the ball's.
    /// Nominal = median over the voxels, Maximum = largest.</para>
    /// </summary>
    public class MeshFactory
    {
        private const long BlockLength = 1L << 24;
        private const double TargetCells = 1.0e6;
        private const double WallLayers = 3.0;
        private const float Far = 1e20f;

        /// <summary>The voxel mesh of the part, or null when the part has no facets or encloses no volume.</summary>
        public IVoxelMesh CreateMesh(FacetedRep aRep)
        {
            if (aRep == null || aRep.FacetsCount == 0)
                return null;
            double area, volume, length;
            GeometricDataHelper.GetGeometricData(aRep, out area, out volume, out length);
            if (!(volume > 0.0) || !(area > 0.0))
                return null;
            Box box = aRep.CalcBoundingBox();
            double wall = 2.0 * volume / area;
            double size = Math.Min(Math.Pow(box.Width * box.Height * box.Depth / TargetCells, 1.0 / 3.0), wall / WallLayers);
            size = Math.Max(size, Math.Pow(3.0 * volume / BlockLength, 1.0 / 3.0));
            while (true)
            {
                if (!(size <= wall))
                    throw new SolverOutOfMemoryException("The part's walls cannot be resolved within the solver's memory blocks.");
                double w = Cells(box.Width, size), h = Cells(box.Height, size), d = Cells(box.Depth, size);
                if (w * h * d > BlockLength)
                {
                    size *= Math.Max(1.01, Math.Pow(w * h * d / BlockLength, 1.0 / 3.0));
                    continue;
                }
                int W = (int)w, H = (int)h, D = (int)d;
                int[] dims = { W, H, D };
                var casts = new Crossings[3];
                for (int axis = 0; axis < 3; axis++)
                    casts[axis] = Cast(aRep, box.Min, size, dims, axis);
                byte[] state = new byte[W * H * D];
                long voxels = Fill(casts[2], W, H, D, state);
                if (voxels == 0)
                    return null;
                if (3 * voxels > BlockLength)
                {
                    size *= Math.Max(1.01, Math.Pow(3.0 * voxels / BlockLength, 1.0 / 3.0));
                    continue;
                }
                return Build(box, size, W, H, D, state, (int)voxels, casts);
            }
        }

        private static double Cells(double extent, double size)
        {
            return Math.Max(1.0, Math.Ceiling(extent / size - 1e-9));
        }

        /// <summary>
        /// The facet crossings of the lines of cell centres parallel to one axis, sorted per line, in cells along the
        /// axis from the grid origin. Line (iu, iv) = iu + nu·iv, where u and v are the next two axes after it.
        /// </summary>
        private sealed class Crossings
        {
            public int Axis;
            public int[] Start;
            public double[] Position;
        }

        private static Crossings Cast(FacetedRep aRep, Vertex o, double s, int[] dims, int axis)
        {
            int u = (axis + 1) % 3, v = (axis + 2) % 3, nu = dims[u], nv = dims[v];
            double[] origin = { o.X, o.Y, o.Z };
            double[] vertices = aRep.Vertices;
            int[] ids = aRep.VerticesIndices;
            var cast = new Crossings { Axis = axis, Start = new int[nu * nv + 1] };
            int[] next = null;
            var p = new double[3, 3];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int f = 0; f < aRep.FacetsCount; f++)
                {
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int index = 3 * ids[3 * f + corner];
                        p[corner, 0] = (vertices[index + u] - origin[u]) / s;
                        p[corner, 1] = (vertices[index + v] - origin[v]) / s;
                        p[corner, 2] = (vertices[index + axis] - origin[axis]) / s;
                    }
                    int b = 1, c = 2;
                    double area2 = (p[1, 0] - p[0, 0]) * (p[2, 1] - p[0, 1]) - (p[1, 1] - p[0, 1]) * (p[2, 0] - p[0, 0]);
                    if (area2 == 0.0)
                        continue;
                    if (area2 < 0.0)
                    {
                        b = 2;
                        c = 1;
                        area2 = -area2;
                    }
                    double ax = p[0, 0], ay = p[0, 1], az = p[0, 2];
                    double bx = p[b, 0], by = p[b, 1], bz = p[b, 2];
                    double cx = p[c, 0], cy = p[c, 1], cz = p[c, 2];
                    int i0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ax, Math.Min(bx, cx)) - 0.5));
                    int i1 = Math.Min(nu - 1, (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx)) - 0.5));
                    int j0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ay, Math.Min(by, cy)) - 0.5));
                    int j1 = Math.Min(nv - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy)) - 0.5));
                    for (int j = j0; j <= j1; j++)
                    {
                        double py = j + 0.5;
                        for (int i = i0; i <= i1; i++)
                        {
                            double px = i + 0.5;
                            double ea = (cx - bx) * (py - by) - (cy - by) * (px - bx);
                            double eb = (ax - cx) * (py - cy) - (ay - cy) * (px - cx);
                            double ec = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
                            if (!Covers(ea, cx - bx, cy - by) || !Covers(eb, ax - cx, ay - cy) || !Covers(ec, bx - ax, by - ay))
                                continue;
                            int line = i + nu * j;
                            if (pass == 0)
                                cast.Start[line + 1]++;
                            else
                                cast.Position[next[line]++] = (ea * az + eb * bz + ec * cz) / area2;
                        }
                    }
                }
                if (pass == 0)
                {
                    for (int line = 0; line < nu * nv; line++)
                        cast.Start[line + 1] += cast.Start[line];
                    cast.Position = new double[cast.Start[nu * nv]];
                    next = (int[])cast.Start.Clone();
                }
            }
            for (int line = 0; line < nu * nv; line++)
                Array.Sort(cast.Position, cast.Start[line], cast.Start[line + 1] - cast.Start[line]);
            return cast;
        }

        /// <summary>
        /// Calls <paramref name="inside"/>(first cell index, stride, count, chord) for every stretch of cells whose centres lie
        /// between a crossing and the next one (crossings paired in order along each line; an unpaired last one is dropped).
        /// </summary>
        private static void ForEachInterval(Crossings cast, int w, int h, int d, Action<int, int, int, double> inside)
        {
            int[] dims = { w, h, d };
            int[] strides = { 1, w, w * h };
            int axis = cast.Axis, u = (axis + 1) % 3, v = (axis + 2) % 3, nu = dims[u], nv = dims[v];
            for (int iv = 0; iv < nv; iv++)
            {
                for (int iu = 0; iu < nu; iu++)
                {
                    int line = iu + nu * iv, first = iu * strides[u] + iv * strides[v];
                    for (int k = cast.Start[line]; k + 1 < cast.Start[line + 1]; k += 2)
                    {
                        double enter = cast.Position[k], leave = cast.Position[k + 1];
                        int from = Math.Max(0, (int)Math.Ceiling(enter - 0.5));
                        int to = Math.Min(dims[axis], (int)Math.Ceiling(leave - 0.5));
                        if (from < to)
                            inside(first + from * strides[axis], strides[axis], to - from, leave - enter);
                    }
                }
            }
        }

        /// <summary>Fills the cells inside the Z crossings and marks the surface; returns the number of non-empty cells.</summary>
        private static long Fill(Crossings alongZ, int w, int h, int d, byte[] state)
        {
            ForEachInterval(alongZ, w, h, d, (first, stride, count, chord) =>
            {
                for (int k = 0, i = first; k < count; k++, i += stride)
                    state[i] = 1;
            });

            int wh = w * h;
            long voxels = 0;
            for (int z = 0, i = 0; z < d; z++)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++, i++)
                    {
                        if (state[i] == 0)
                            continue;
                        voxels++;
                        bool surface = x == 0 || y == 0 || z == 0 || x == w - 1 || y == h - 1 || z == d - 1
                                       || state[i - 1] == 0 || state[i + 1] == 0 || state[i - w] == 0 || state[i + w] == 0
                                       || state[i - wh] == 0 || state[i + wh] == 0;
                        state[i] = (byte)(surface ? 2 : 1);
                    }
                }
            }
            return voxels;
        }

        /// <summary>Edge test with a top-left tie rule, so a centre on an edge shared by two facets counts once.</summary>
        private static bool Covers(double e, double dx, double dy)
        {
            return e > 0.0 || (e == 0.0 && (dy < 0.0 || (dy == 0.0 && dx < 0.0)));
        }

        private static IVoxelMesh Build(Box box, double size, int w, int h, int d, byte[] state, int voxels, Crossings[] casts)
        {
            float[] thick = new float[voxels];
            IArrayBlock<float> scratch = VoxelMesherMemoryBlocks.FloatBlock;
            if (scratch != null && scratch.Block.Length >= state.Length)
            {
                lock (scratch.Lock)
                {
                    WallThickness(state, w, h, d, size, casts, scratch.Block, thick);
                }
            }
            else
            {
                WallThickness(state, w, h, d, size, casts, new float[state.Length], thick);
            }

            ulong surface = 0;
            foreach (byte b in state)
            {
                if (b == 2)
                    surface++;
            }
            float[] sorted = (float[])thick.Clone();
            Array.Sort(sorted);
            float nominal = sorted[sorted.Length / 2];
            float maximum = sorted[sorted.Length - 1];
            return new VoxelMesh(w, h, d, size, box, state, thick, nominal, maximum, (ulong)voxels - surface, surface);
        }

        /// <summary>Writes the wall thickness (metres) of every voxel into <paramref name="thick"/> (by voxel id).</summary>
        private static void WallThickness(byte[] state, int w, int h, int d, double size, Crossings[] casts, float[] cell, float[] thick)
        {
            int n = state.Length;
            int[] best = new int[n];

            // cube measure: largest axis-aligned cube (chessboard distance)
            ChessboardDistance(state, w, h, d, cell);
            LargestBall(state, w, h, d, cell, best, false);
            float[] cube = new float[thick.Length];
            for (int i = 0, id = 0; i < n; i++)
            {
                if (state[i] != 0)
                    cube[id++] = 2f * cell[best[i]] - 0.5f;
            }

            // ball measure: largest ball (Euclidean distance)
            EuclideanDistance(state, w, h, d, cell);
            LargestBall(state, w, h, d, cell, best, true);
            for (int i = 0, id = 0; i < n; i++)
            {
                if (state[i] != 0)
                    thick[id++] = 2f * cell[best[i]];
            }

            // shortest axis chord, then the choice between the measures
            AxisChords(state, w, h, d, casts, cell);
            for (int i = 0, id = 0; i < n; i++)
            {
                if (state[i] == 0)
                    continue;
                float run = cell[i], ball = thick[id];
                thick[id] = (float)((run > 2f * ball ? Math.Min(cube[id], run) : Math.Min(run, ball)) * size);
                id++;
            }
        }

        /// <summary>Chessboard distance (cells) from every cell centre to the nearest empty one; outside the grid is empty.</summary>
        private static void ChessboardDistance(byte[] state, int w, int h, int d, float[] dist)
        {
            for (int i = 0; i < state.Length; i++)
                dist[i] = state[i] == 0 ? 0f : Far;
            var earlier = new EarlierNeighbours(w, h);
            int[] offset = earlier.Offset;
            for (int pass = 0; pass < 2; pass++)
            {
                int step = pass == 0 ? 1 : -1;
                for (int zc = 0, z = step > 0 ? 0 : d - 1; zc < d; zc++, z += step)
                {
                    for (int yc = 0, y = step > 0 ? 0 : h - 1; yc < h; yc++, y += step)
                    {
                        for (int xc = 0, x = step > 0 ? 0 : w - 1; xc < w; xc++, x += step)
                        {
                            int i = x + w * y + w * h * z;
                            if (state[i] == 0)
                                continue;
                            float nearest = dist[i];
                            bool interior = x > 0 && y > 0 && z > 0 && x < w - 1 && y < h - 1 && z < d - 1;
                            for (int k = 0; k < EarlierNeighbours.Count; k++)
                            {
                                int j = interior ? i + step * offset[k] : earlier.Index(w, h, d, step, x, y, z, k);
                                nearest = Math.Min(nearest, (j < 0 ? 0f : dist[j]) + 1f);
                            }
                            dist[i] = nearest;
                        }
                    }
                }
            }
        }

        /// <summary>Euclidean distance (cells) from every cell centre to the nearest empty one; outside the grid is empty.</summary>
        private static void EuclideanDistance(byte[] state, int w, int h, int d, float[] dist)
        {
            int n = state.Length, wh = w * h;
            for (int i = 0; i < n; i++)
                dist[i] = state[i] == 0 ? 0f : Far;
            var line = new float[Math.Max(w, Math.Max(h, d))];
            var work = new DistanceLine(line.Length);
            for (int z = 0; z < d; z++)
                for (int y = 0; y < h; y++)
                    work.Transform(dist, w * y + wh * z, 1, w, line);
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                    work.Transform(dist, x + wh * z, w, h, line);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    work.Transform(dist, x + w * y, wh, d, line);
            for (int i = 0; i < n; i++)
                dist[i] = (float)Math.Sqrt(dist[i]);
        }

        /// <summary>
        /// For every voxel, the centre of the largest ball (Euclidean: reaching half a cell beyond its radius) or cube
        /// (chessboard) inside the part that contains it, passed on between 26-neighbours in raster sweeps.
        /// </summary>
        private static void LargestBall(byte[] state, int w, int h, int d, float[] radius, int[] best, bool euclidean)
        {
            int wh = w * h;
            for (int i = 0; i < state.Length; i++)
                best[i] = state[i] == 0 ? -1 : i;
            var earlier = new EarlierNeighbours(w, h);
            int[] offset = earlier.Offset;
            for (int round = 0; round < 4; round++)
            {
                bool changed = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    int step = pass == 0 ? 1 : -1;
                    for (int zc = 0, z = step > 0 ? 0 : d - 1; zc < d; zc++, z += step)
                    {
                        for (int yc = 0, y = step > 0 ? 0 : h - 1; yc < h; yc++, y += step)
                        {
                            for (int xc = 0, x = step > 0 ? 0 : w - 1; xc < w; xc++, x += step)
                            {
                                int i = x + w * y + wh * z;
                                if (state[i] == 0)
                                    continue;
                                bool interior = x > 0 && y > 0 && z > 0 && x < w - 1 && y < h - 1 && z < d - 1;
                                float own = radius[best[i]];
                                for (int k = 0; k < EarlierNeighbours.Count; k++)
                                {
                                    int j = interior ? i + step * offset[k] : earlier.Index(w, h, d, step, x, y, z, k);
                                    int c = j < 0 ? -1 : best[j];
                                    if (c < 0 || radius[c] <= own)
                                        continue;
                                    int cz = c / wh, cy = (c - cz * wh) / w, cx = c - cz * wh - cy * w;
                                    bool covers;
                                    if (euclidean)
                                    {
                                        float reach = radius[c] + 0.5f;
                                        covers = (cx - x) * (cx - x) + (cy - y) * (cy - y) + (cz - z) * (cz - z) < reach * reach;
                                    }
                                    else
                                    {
                                        covers = Math.Max(Math.Abs(cx - x), Math.Max(Math.Abs(cy - y), Math.Abs(cz - z))) < radius[c];
                                    }
                                    if (covers)
                                    {
                                        best[i] = c;
                                        own = radius[c];
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                }
                if (!changed)
                    break;
            }
        }

        /// <summary>Per non-empty cell, the shortest chord (cells) of the part through its centre along X, Y or Z.</summary>
        private static void AxisChords(byte[] state, int w, int h, int d, Crossings[] casts, float[] run)
        {
            for (int i = 0; i < state.Length; i++)
                run[i] = float.MaxValue;
            foreach (Crossings cast in casts)
            {
                ForEachInterval(cast, w, h, d, (first, stride, count, chord) =>
                {
                    for (int k = 0, i = first; k < count; k++, i += stride)
                    {
                        if (state[i] != 0 && chord < run[i])
                            run[i] = (float)chord;
                    }
                });
            }
        }

        /// <summary>The 13 neighbours a raster sweep (x fastest) has already visited, forwards (step 1) or backwards (-1).</summary>
        private sealed class EarlierNeighbours
        {
            public const int Count = 13;
            private readonly int[] mDx = new int[Count], mDy = new int[Count], mDz = new int[Count];

            /// <summary>Index offset of neighbour k for a forward sweep (negate for a backward one).</summary>
            public readonly int[] Offset = new int[Count];

            public EarlierNeighbours(int w, int h)
            {
                int k = 0;
                for (int dz = -1; dz <= 0; dz++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dz == 0 && (dy > 0 || (dy == 0 && dx >= 0)))
                                continue;
                            mDx[k] = dx;
                            mDy[k] = dy;
                            mDz[k] = dz;
                            Offset[k] = dx + w * (dy + h * dz);
                            k++;
                        }
                    }
                }
            }

            /// <summary>Cell index of neighbour k of (x,y,z), or -1 outside the grid.</summary>
            public int Index(int w, int h, int d, int step, int x, int y, int z, int k)
            {
                int nx = x + step * mDx[k], ny = y + step * mDy[k], nz = z + step * mDz[k];
                if (nx < 0 || ny < 0 || nz < 0 || nx >= w || ny >= h || nz >= d)
                    return -1;
                return x + w * (y + h * z) + step * Offset[k];
            }
        }

        /// <summary>1-D squared distance transform (lower envelope of parabolas) with empty sites just outside both ends.</summary>
        private sealed class DistanceLine
        {
            private readonly int[] mSite;
            private readonly double[] mValue;
            private readonly double[] mBound;

            public DistanceLine(int longest)
            {
                mSite = new int[longest + 2];
                mValue = new double[longest + 2];
                mBound = new double[longest + 3];
            }

            public void Transform(float[] data, int start, int stride, int count, float[] line)
            {
                bool any = false;
                for (int q = 0, i = start; q < count; q++, i += stride)
                {
                    line[q] = data[i];
                    any |= line[q] != 0f;
                }
                if (!any)
                    return;

                int k = 0;
                mSite[0] = -1;
                mValue[0] = 0.0;
                mBound[0] = double.NegativeInfinity;
                mBound[1] = double.PositiveInfinity;
                for (int q = 0; q <= count; q++)
                {
                    double fq = q == count ? 0.0 : line[q];
                    if (fq >= Far)
                        continue;
                    double s;
                    while (true)
                    {
                        int p = mSite[k];
                        s = ((fq + (double)q * q) - (mValue[k] + (double)p * p)) / (2.0 * (q - p));
                        if (s <= mBound[k])
                            k--;
                        else
                            break;
                    }
                    k++;
                    mSite[k] = q;
                    mValue[k] = fq;
                    mBound[k] = s;
                    mBound[k + 1] = double.PositiveInfinity;
                }

                k = 0;
                for (int q = 0, i = start; q < count; q++, i += stride)
                {
                    while (mBound[k + 1] < q)
                        k++;
                    double dq = q - mSite[k];
                    data[i] = (float)(dq * dq + mValue[k]);
                }
            }
        }
    }
}
