// Stand-in for the Geometry library (not available): ASCII STL text of the part's triangles.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Geometry
{
    public static class STLExtensions
    {
        /// <summary>Culture for every number written to exported text.</summary>
        public static readonly CultureInfo mCulture = CultureInfo.InvariantCulture;

        public static string GetASCIIRep(FacetedRep aRep)
        {
            return GetTrianglesASCIIRep(aRep.Triangles);
        }

        public static string GetTrianglesASCIIRep(IList<Triangle> aTriangles)
        {
            var text = new StringBuilder();
            text.Append("solid part\n");
            foreach (Triangle t in aTriangles)
            {
                text.Append("  facet normal ").Append(Format(t.Normal)).Append('\n');
                text.Append("    outer loop\n");
                text.Append("      vertex ").Append(Format(t.V1)).Append('\n');
                text.Append("      vertex ").Append(Format(t.V2)).Append('\n');
                text.Append("      vertex ").Append(Format(t.V3)).Append('\n');
                text.Append("    endloop\n");
                text.Append("  endfacet\n");
            }
            text.Append("endsolid part\n");
            return text.ToString();
        }

        private static string Format(Vertex v)
        {
            return v.X.ToString("R", mCulture) + " " + v.Y.ToString("R", mCulture) + " " + v.Z.ToString("R", mCulture);
        }
    }
}
