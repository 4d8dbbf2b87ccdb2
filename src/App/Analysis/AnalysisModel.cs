using System.Collections.Generic;
using Geometry;
using Krypton;
using Material;

namespace App.Analysis
{
    /// <summary>
    /// The model of a part that the engine analyses: AnalysisDocument fills it from the data
    /// provider, the provider fills FacetRep and Attribs in place.
    /// Facets, attributes and injection points come in the provider's <see cref="Units"/>;
    /// ConvertModelUnits and ConvertInjectionUnits bring them to metres, the unit every length
    /// inside the engine is in. The Original* lists stay as the provider gave them.
    /// </summary>
    internal class AnalysisModel : IModel
    {
        string mDocumentName;
        GeometricAttribs mAttribs = new GeometricAttribs();
        UnitLengthType mCADLengthUnit;
        UnitMassType mCADMassUnits;
        FacetedRep mFacetRep = new FacetedRep();
        IList<Triangle> mOriginalModelTriangles;
        IList<Vertex> mOriginalInjectionLocations;
        IList<Vertex> mOriginalInjectionNormals;
        IList<Vertex> mInjectionLocations;
        IList<Vertex> mInjectionLocationNormals;
        Vertex mPullDirectionLocation;
        Vertex mPullDirectionVector;
        IVoxelMesh mMesh;
        Plastic mPlastic;
        IVoxelMeshResults mResults;
        UnitLengthType mUnits;

        public string DocumentName
        {
            get { return mDocumentName; }
            set { mDocumentName = value; }
        }

        public GeometricAttribs Attribs
        {
            get { return mAttribs; }
            set { mAttribs = value; }
        }

        public UnitLengthType CADLengthUnit
        {
            get { return mCADLengthUnit; }
            set { mCADLengthUnit = value; }
        }

        public UnitMassType CADMassUnits
        {
            get { return mCADMassUnits; }
            set { mCADMassUnits = value; }
        }

        public FacetedRep FacetRep
        {
            get { return mFacetRep; }
            set { mFacetRep = value; }
        }

        public IList<Triangle> OriginalModelTriangles
        {
            get { return mOriginalModelTriangles; }
            set { mOriginalModelTriangles = value; }
        }

        public IList<Vertex> OriginalInjectionLocations
        {
            get { return mOriginalInjectionLocations; }
            set { mOriginalInjectionLocations = value; }
        }

        public IList<Vertex> OriginalInjectionNormals
        {
            get { return mOriginalInjectionNormals; }
            set { mOriginalInjectionNormals = value; }
        }

        /// <summary>
        /// The system values are shown in: imperial when the host shows inches, feet, pounds or ounces.
        /// </summary>
        public UnitSystem ImpliedUnitSystem
        {
            get
            {
                if (mCADLengthUnit == UnitLengthType.Inches || mCADLengthUnit == UnitLengthType.Feet ||
                    mCADMassUnits == UnitMassType.Pounds || mCADMassUnits == UnitMassType.Ounces)
                    return UnitSystem.Imperial;

                return UnitSystem.Metric;
            }
        }

        public IList<Vertex> InjectionLocations
        {
            get { return mInjectionLocations; }
            set { mInjectionLocations = value; }
        }

        public IList<Vertex> InjectionLocationNormals
        {
            get { return mInjectionLocationNormals; }
            set { mInjectionLocationNormals = value; }
        }

        public Vertex PullDirectionLocation
        {
            get { return mPullDirectionLocation; }
            set { mPullDirectionLocation = value; }
        }

        public Vertex PullDirectionVector
        {
            get { return mPullDirectionVector; }
            set { mPullDirectionVector = value; }
        }

        public IVoxelMesh Mesh
        {
            get { return mMesh; }
            set { mMesh = value; }
        }

        public uint NumberOfInjectionLocations
        {
            get { return mInjectionLocations != null ? (uint)mInjectionLocations.Count : 0; }
        }

        public Plastic Plastic
        {
            get { return mPlastic; }
            set { mPlastic = value; }
        }

        public IVoxelMeshResults Results
        {
            get { return mResults; }
            set { mResults = value; }
        }

        /// <summary>
        /// The length unit facets, attributes and injection points are in at the moment.
        /// </summary>
        public UnitLengthType Units
        {
            get { return mUnits; }
            set { mUnits = value; }
        }

        /// <summary>
        /// Scales the facets (in place) and the attributes (area, volume, length, bounding box)
        /// from <see cref="Units"/> to metres.
        /// </summary>
        public void ConvertModelUnits()
        {
            double scale = Unit.CADToSILength(1.0, mUnits);

            double[] vertices = mFacetRep.Vertices;
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] *= scale;

            mAttribs.Area *= scale * scale;
            mAttribs.Volume *= scale * scale * scale;
            mAttribs.Length *= scale;
            if (mAttribs.BoundingBox != null)
                mAttribs.BoundingBox = new Box(Scale(mAttribs.BoundingBox.Min, scale), Scale(mAttribs.BoundingBox.Max, scale));
        }

        /// <summary>
        /// Scales the injection points (not their normals) from <see cref="Units"/> to metres.
        /// </summary>
        public void ConvertInjectionUnits()
        {
            if (mInjectionLocations == null)
                return;

            double scale = Unit.CADToSILength(1.0, mUnits);

            Vertex[] locations = new Vertex[mInjectionLocations.Count];
            for (int i = 0; i < locations.Length; i++)
                locations[i] = Scale(mInjectionLocations[i], scale);

            mInjectionLocations = locations;
        }

        internal static Vertex Scale(Vertex aVertex, double aScale)
        {
            return new Vertex(aVertex.X * aScale, aVertex.Y * aScale, aVertex.Z * aScale);
        }
    }
}
