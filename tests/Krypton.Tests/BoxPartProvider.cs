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
    /// </summary>
    internal class BoxPartProvider : IDataProvider
    {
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

        public IAssembly ParentAssembly { get; set; }

        public string DocumentName => "Box";
        public string CTMFileName => "Box.ctm";
        public UnsupportedDataReason HasSupportedData => UnsupportedDataReason.NO_REASON;
        public UnitLengthType DisplayLengthUnits => UnitLengthType.Millimetres;
        public UnitMassType DisplayMassUnits => default(UnitMassType);

        public bool GetGeometricAttribs(GeometricAttribs aModel) => false;

        public bool GetFacets(FacetedRep aFacetRep)
        {
            double[] vertices = new double[24];
            for (int i = 0; i < 8; i++)
            {
                vertices[3 * i] = (i & 1) == 0 ? 0 : mWidth;
                vertices[3 * i + 1] = (i & 2) == 0 ? 0 : mHeight;
                vertices[3 * i + 2] = (i & 4) == 0 ? 0 : mDepth;
            }
            int[] indices =
            {
                0, 2, 1, 1, 2, 3,  4, 5, 6, 5, 7, 6,  0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7,  0, 4, 2, 2, 4, 6,  1, 3, 5, 3, 7, 5
            };
            aFacetRep.SetFacets(vertices, indices);
            return true;
        }

        public string GetMaterial() => Material;
        public void SetMaterial(string aId) => Material = aId;
        public void SetMaterialMapping(string aId) { }
        public void ResetMaterialMapping() { }
        public void LoadMaterialMapping(string aFileName) { }

        public IHighlighter GetHighlighter(bool aQuery, bool aCreate) => Highlighter;

        public Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> GetInjectionLocations()
        {
            Vertex[] normals = Array.ConvertAll(Gates, g => new Vertex(0, 0, 1));
            return Tuple.Create(Gates, normals, Gates, normals);
        }

        public void CloseKrypton(IntPtr aHandle) { }
        public IInjectionLocationInteractor GetInjectionLocationInteractor() => null;
        public IMaterial GetCustomMaterial() => null;
        public Color PartColour => Color.Gray;
        public ITransactionManager GetTransactionManager() => null;
        public object Document => this;
        public IList<Triangle> OriginalModelTriangles => null;
        public Vertex PullDirectionLocation => null;
        public Vertex PullDirectionVector => null;
        public void Dispose() { }
    }
}
