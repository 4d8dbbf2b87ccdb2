/*
 * Wraps a Krypton model and exposes descriptive values for it: its geometry as ASCII STL text,
 * injection locations and normals, pull direction, plastic id and a file path. Where the model
 * offers both original and processed data, the original is returned and the processed value is the
 * fallback when the original is null. The path passed to the constructor is kept unless it is null
 * or empty, in which case a string built from the assembly's company and product replaces it. Most
 * appearance properties return null or Color.Empty.
 */
namespace App.Analysis
{
    internal class ModelDescription
    {

        private readonly Krypton.IModel mModel;
        /// <summary>
        /// Set only in the constructor; CadFilePath and ModelName both return it, so the default
        /// path applies to both.
        /// </summary>
        private readonly string mCadFilePath;

        public ModelDescription(Krypton.IModel model,
                                  string cadFilePath)
        {
            mModel = model;
            mCadFilePath = cadFilePath;

            if (string.IsNullOrEmpty(mCadFilePath))
            {
                string company = null, product = null;
                // The locals start as null because ref arguments must be definitely assigned
                // before the call.
                CLRTools.AssemblyUtils.GetCompanyAndProduct(GetType(), ref company, ref product);
                mCadFilePath = string.Format(StringResources.DecryptString(1087), company, product);
            }
        }

        public string AsciiRepresentation
        {
            get
            {
                // Original triangles take precedence, so the unit check below is skipped whenever
                // they exist.
                if (mModel.OriginalModelTriangles != null)
                {
                    return Geometry.STLExtensions.GetTrianglesASCIIRep(mModel.OriginalModelTriangles);
                }

                // Facets in any unit other than metres are written as they are, with no
                // conversion.
                if (mModel.Units != Geometry.UnitLengthType.Metres)
                {
                    return Geometry.STLExtensions.GetASCIIRep(mModel.FacetRep);
                }

                // The engine scaled the facets to metres; the file gives them in millimetres (ModelType)
                Geometry.FacetedRep facets = new Geometry.FacetedRep();
                // Each vertex is divided by the SI length of one millimetre; with that factor at
                // 0.001, a coordinate of 0.05 becomes 50. The index list is reused unchanged, so
                // the faces keep their vertex order.
                facets.SetFacets(System.Array.ConvertAll(mModel.FacetRep.Vertices, v => v / Geometry.Unit.CADToSILength(1.0, Geometry.UnitLengthType.Millimetres)), mModel.FacetRep.VerticesIndices);
                return Geometry.STLExtensions.GetASCIIRep(facets);
            }
        }

        public System.Collections.Generic.IList<Geometry.Vertex> InjectionLocations
        {
            get
            {
                // If both lists are null, the result is null.
                return mModel.OriginalInjectionLocations ?? mModel.InjectionLocations;
            }
        }

        public System.Collections.Generic.IList<Geometry.Vertex> InjectionNormals
        {
            get
            {
                // The fallback property has a different name from its counterpart,
                // InjectionLocationNormals, unlike the pairing in InjectionLocations.
                return mModel.OriginalInjectionNormals ?? mModel.InjectionLocationNormals;
            }
        }

        public string CadName
        {
            get
            {
                return StringResources.DecryptString(6525);
            }
        }

        public string CadFilePath
        {
            get
            {
                return mCadFilePath;
            }
        }

        public string ControlName
        {
            get
            {
                return StringResources.DecryptString(6560);
            }
        }

        public string ModelName
        {
            get
            {
                return mCadFilePath;
            }
        }

        public Geometry.UnitNames ModelType
        {
            get
            {
                // A constant that matches the millimetre output produced by the conversion in
                // AsciiRepresentation.
                return Geometry.UnitNames.Millimeter;
            }
        }

        public string ModelUnits
        {
            get
            {
                return StringResources.DecryptString(6573);
            }
        }

        public string ModelOrientation
        {
            get
            {
                return null;
            }
        }

        public string AssemblyName
        {
            get
            {
                return null;
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return null;
            }
        }

        public string MaterialAmbient
        {
            get
            {
                return null;
            }
        }

        public string KryptonMaterial
        {
            get
            {
                // A model with no plastic yields a null id instead of a dereference of null.
                if (mModel.Plastic == null)
                {
                    return null;
                }

                return mModel.Plastic.Id;
            }
        }

        public Geometry.Vertex PullDirectionLocation
        {
            get
            {
                return mModel.PullDirectionLocation;
            }
        }

        public Geometry.Vertex PullDirectionVector
        {
            get
            {
                return mModel.PullDirectionVector;
            }
        }

        public string MaterialDiffuse
        {
            get
            {
                return null;
            }
        }

        public string MaterialSpecular
        {
            get { return null; }
        }

        public string MaterialShininess
        {
            get { return null; }
        }

        public string BackgroundGradient
        {
            get { return null; }
        }

        public void GetMaterialColors(
            out System.Drawing.Color ambient,
            out System.Drawing.Color diffuse,
            out System.Drawing.Color specular,
            out System.Drawing.Color emission)
        {
            // The chained assignment gives every out parameter a value, which C# requires before
            // the method returns.
            ambient = diffuse = specular = emission = System.Drawing.Color.Empty;
        }

        public System.Drawing.Color BackgroundRgbColor
        {
            get { return System.Drawing.Color.Empty; }
        }
    }
}
