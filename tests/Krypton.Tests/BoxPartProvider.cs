/*
 * Builds an in-memory part that reports fixed dimensions, material and gate points to the plug-in,
 * and writes out the triangles of an axis-aligned box when asked for facets. GetFacets calls
 * AddBox once for the outer shell, with the top face inset to model draft. When CavityWall is
 * positive it calls AddBox a second time for an inward-facing inner box, appending to the same
 * vertex and index lists before handing both to the FacetedRep. The settable properties (Gates,
 * Material, Draft, CavityWall, HasFacets, Highlighter, Interactor) let a test change what the host
 * reports between analyses. Most other members return fixed values or null, or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Geometry;
using Krypton;
using Material;

namespace Krypton.Tests
{
    /// <summary>
    /// What a CAD host hands the plug-in for one part: a closed box in millimetres, its material and gates.
    /// Optionally its side walls lean inwards by <see cref="Draft"/> degrees (the top face is smaller) and it holds a
    /// sealed void that leaves walls <see cref="CavityWall"/> thick.
    /// </summary>
    internal class BoxPartProvider : IDataProvider
    {
        /// <summary>
        /// Extents along X, Y and Z in that order, as GetFacets passes them to AddBox; the box's
        /// lower corner sits at the origin.
        /// </summary>
        private readonly double mWidth, mHeight, mDepth;

        public BoxPartProvider(double aWidth, double aHeight, double aDepth, string aMaterial, params Vertex[] aGates)
        {
            mWidth = aWidth;
            mHeight = aHeight;
            mDepth = aDepth;
            Material = aMaterial;
            Gates = aGates;
        }

        public string Material { get; set; }

        public Vertex[] Gates { get; set; }

        public UnitLengthType Units { get; set; } = UnitLengthType.Millimetres;

        public IHighlighter Highlighter { get; set; }

        public IInjectionLocationInteractor Interactor { get; set; }

        public IAssembly ParentAssembly { get; set; }

        /// <summary>
        /// Draft in degrees; GetFacets turns it into an inset of depth × tan(draft) on each side of
        /// the top face, e.g. depth 10 and 5° give about 0.875 mm.
        /// </summary>
        public double Draft { get; set; }

        /// <summary>
        /// Wall thickness left around the sealed void; zero or less gives a solid box. The void
        /// spans [CavityWall, size − CavityWall] on each axis and has no draft.
        /// </summary>
        public double CavityWall { get; set; }

        /// <summary>False: the host cannot give the part's facets.</summary>
        public bool HasFacets { get; set; } = true;

        public string DocumentName => "Box";
        public string CTMFileName => "Box.ctm";
        public UnsupportedDataReason HasSupportedData { get; set; } = UnsupportedDataReason.NO_REASON;
        public UnitLengthType DisplayLengthUnits => UnitLengthType.Millimetres;
        public UnitMassType DisplayMassUnits => default(UnitMassType);

        public bool GetGeometricAttribs(GeometricAttribs aModel) => false;

        /// <summary>
        /// Twelve triangles, two per face, over the eight corners numbered as in AddBox (bit 0
        /// picks max X, bit 1 max Y, bit 2 the top); AddBox offsets them to its own corners and may
        /// swap each triangle's last two entries.
        /// </summary>
        private static readonly int[] sBoxIndices =
        {
            0, 2, 1, 1, 2, 3,  4, 5, 6, 5, 7, 6,  0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7,  0, 4, 2, 2, 4, 6,  1, 3, 5, 3, 7, 5
        };

        public bool GetFacets(FacetedRep aFacetRep)
        {
            // With HasFacets false nothing is passed to the FacetedRep.
            if (!HasFacets)
                return false;
            var vertices = new List<double>();
            var indices = new List<int>();
            // The outer shell starts at vertex 0; the draft inset moves only its top four corners.
            AddBox(vertices, indices, 0, mWidth, mHeight, mDepth, mDepth * Math.Tan(Draft * Math.PI / 180), false);
            // The cavity's corners are appended after the shell's eight, so its indices start at
            // 8; its reversed winding makes its facets face into the void.
            if (CavityWall > 0)
                AddBox(vertices, indices, CavityWall, mWidth - CavityWall, mHeight - CavityWall, mDepth - CavityWall, 0, true);
            aFacetRep.SetFacets(vertices.ToArray(), indices.ToArray());
            return true;
        }

        /// <summary>The box [aMin, aMaxX]x[aMin, aMaxY]x[aMin, aMaxZ], top face inset by aInset, facing inwards when aInverted.</summary>
        private static void AddBox(List<double> aVertices, List<int> aIndices, double aMin, double aMaxX, double aMaxY, double aMaxZ, double aInset, bool aInverted)
        {
            // Index of the first corner this call adds, so the triangles refer to this box's
            // corners and not to an earlier box's.
            int first = aVertices.Count / 3;
            for (int i = 0; i < 8; i++)
            {
                // Only the top corners (bit 2 set) are pulled inwards in X and Y; the bottom face
                // keeps the full aMin..aMax extents.
                double inset = (i & 4) == 0 ? 0 : aInset;
                aVertices.Add((i & 1) == 0 ? aMin + inset : aMaxX - inset);
                aVertices.Add((i & 2) == 0 ? aMin + inset : aMaxY - inset);
                aVertices.Add((i & 4) == 0 ? aMin : aMaxZ);
            }
            for (int k = 0; k < sBoxIndices.Length; k += 3)
            {
                aIndices.Add(first + sBoxIndices[k]);
                // Swapping the second and third corner reverses each triangle's winding, which
                // flips its normal.
                aIndices.Add(first + sBoxIndices[aInverted ? k + 2 : k + 1]);
                aIndices.Add(first + sBoxIndices[aInverted ? k + 1 : k + 2]);
            }
        }

        public string GetMaterial() => Material;
        public void SetMaterial(string aId) => Material = aId;
        public void SetMaterialMapping(string aId) { }
        public void ResetMaterialMapping() { }
        public void LoadMaterialMapping(string aFileName) { }

        public IHighlighter GetHighlighter(bool aQuery, bool aCreate) => Highlighter;

        public Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> GetInjectionLocations()
        {
            // One +Z normal per gate, whatever face the gate lies on.
            Vertex[] normals = Array.ConvertAll(Gates, g => new Vertex(0, 0, 1));
            // Gates and normals are returned twice, so both pairs in the tuple are the same
            // arrays.
            return Tuple.Create(Gates, normals, Gates, normals);
        }

        public void CloseKrypton(IntPtr aHandle) { }
        public IInjectionLocationInteractor GetInjectionLocationInteractor() => Interactor;
        public IMaterial GetCustomMaterial() => null;
        public Color PartColour => Color.Gray;
        public ITransactionManager GetTransactionManager() => null;
        /// <summary>
        /// The provider itself serves as the host document, the key the tests pass to
        /// ISimulationDFM.Manage.
        /// </summary>
        public object Document => this;
        public IList<Triangle> OriginalModelTriangles => null;
        public Vertex PullDirectionLocation => null;
        public Vertex PullDirectionVector => null;
        public void Dispose() { }
    }
}
