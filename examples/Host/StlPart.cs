// The example host's parts: an STL file read as the CAD document, the IDataProvider the plug-in asks for the part's
// data, and the host's renderer (IHighlighter), which only prints what it is asked to show.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Geometry;
using Krypton;
using Krypton.Rules;
using Material;

namespace Krypton.Examples.Host
{
    /// <summary>An injection location as the user placed it: a point on the part and the surface normal there (mm).</summary>
    internal sealed class Gate
    {
        public Gate(Vertex aPoint, Vertex aNormal)
        {
            Point = aPoint;
            Normal = aNormal;
        }

        public Vertex Point { get; }
        public Vertex Normal { get; }
    }

    /// <summary>One part of the host: the triangles of an STL file (millimetres), its material and its gates.</summary>
    internal sealed class StlPart : IDataProvider
    {
        /// <summary>
        /// Distinct corner coordinates as flat x,y,z triples; vertex number n sits at 3n, 3n+1 and
        /// 3n+2.
        /// </summary>
        private readonly double[] mVertices;
        /// <summary>
        /// Three vertex numbers per facet, in file order, which is why FacetCount divides by three.
        /// </summary>
        private readonly int[] mIndices;
        private readonly HostRenderer mRenderer;
        private string mMaterial;

        /// <summary>
        /// The file is read in the constructor, so a StlPart exists only for a file that parsed;
        /// read errors leave the constructor as exceptions. FileName is set first because
        /// DocumentName, the prefix of the renderer's lines, is derived from it.
        /// </summary>
        public StlPart(string aFileName, string aMaterial)
        {
            FileName = aFileName;
            mMaterial = aMaterial;
            StlReader.Read(aFileName, out mVertices, out mIndices);
            mRenderer = new HostRenderer(DocumentName);
            Gates = new List<Gate>();
        }

        public string FileName { get; }
        /// <summary>
        /// The host's own list: gates added after construction, as Program adds them, show up in
        /// the next GetInjectionLocations call.
        /// </summary>
        public IList<Gate> Gates { get; }
        public int FacetCount => mIndices.Length / 3;
        public IAssembly ParentAssembly { get; set; }

        /// <summary>True when the point lies in the part's box grown by aMargin (mm): the gate is on this part.</summary>
        public bool Holds(Vertex aPoint, double aMargin)
        {
            // The box is recomputed on every call by scanning every third coordinate from axis a,
            // so each call makes a pass over the vertices. The bounds are inclusive. Example: with
            // x from 0 to 20 and aMargin 1, x = 20.8 is accepted and x = 21.5 rejected; failing
            // any one axis returns false at once.
            double[] p = { aPoint.X, aPoint.Y, aPoint.Z };
            for (int a = 0; a < 3; a++)
            {
                double min = double.MaxValue, max = double.MinValue;
                for (int i = a; i < mVertices.Length; i += 3)
                {
                    min = Math.Min(min, mVertices[i]);
                    max = Math.Max(max, mVertices[i]);
                }
                if (p[a] < min - aMargin || p[a] > max + aMargin)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The file name without folder or extension, such as "bracket" for bracket.stl. It names
        /// the part in every console line and in the assembly name.
        /// </summary>
        public string DocumentName => Path.GetFileNameWithoutExtension(FileName);
        public string CTMFileName => null;
        public UnsupportedDataReason HasSupportedData => UnsupportedDataReason.NO_REASON;
        public UnitLengthType Units => UnitLengthType.Millimetres;
        public UnitLengthType DisplayLengthUnits => UnitLengthType.Millimetres;
        public UnitMassType DisplayMassUnits => UnitMassType.Grams;

        public bool GetGeometricAttribs(GeometricAttribs aModel) => false;

        /// <summary>
        /// The copies keep mVertices unchanged whatever the receiver does with the arrays, so later
        /// calls and Holds still see millimetres.
        /// </summary>
        public bool GetFacets(FacetedRep aFacetRep)
        {
            // The plug-in converts the vertices to metres in place: it gets its own copy every time.
            aFacetRep.SetFacets((double[])mVertices.Clone(), (int[])mIndices.Clone());
            return true;
        }

        public string GetMaterial() => mMaterial;

        /// <summary>
        /// Replaces the material, so the next GetMaterial returns the new id. The mapping calls
        /// below only print or do nothing.
        /// </summary>
        public void SetMaterial(string aId)
        {
            Console.WriteLine("[host] {0}: material set to '{1}'", DocumentName, aId);
            mMaterial = aId;
        }

        public void SetMaterialMapping(string aId) => Console.WriteLine("[host] {0}: material mapping '{1}' (not kept)", DocumentName, aId);
        public void ResetMaterialMapping() { }
        public void LoadMaterialMapping(string aFileName) { }

        /// <summary>
        /// Both flags are ignored: every call returns the one renderer made in the constructor.
        /// </summary>
        public IHighlighter GetHighlighter(bool aQuery, bool aCreate) => mRenderer;

        /// <summary>
        /// Built from Gates at call time. Items three and four are separate arrays that hold the
        /// same Vertex objects as items one and two, because Array.Clone copies only references.
        /// With no gates, all four arrays are empty, not null.
        /// </summary>
        public Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> GetInjectionLocations()
        {
            Vertex[] points = Gates.Select(g => g.Point).ToArray();
            Vertex[] normals = Gates.Select(g => g.Normal).ToArray();
            return Tuple.Create(points, normals, (Vertex[])points.Clone(), (Vertex[])normals.Clone());
        }

        public void CloseKrypton(IntPtr aHandle) => Console.WriteLine("[host] {0}: the plug-in asks to be closed", DocumentName);
        public IInjectionLocationInteractor GetInjectionLocationInteractor() => null;
        public IMaterial GetCustomMaterial() => null;
        public Color PartColour => Color.LightSteelBlue;
        public ITransactionManager GetTransactionManager() => null;
        public object Document => this;
        public IList<Triangle> OriginalModelTriangles => null;
        public Vertex PullDirectionLocation => null;
        public Vertex PullDirectionVector => null;
        public void Dispose() { }
    }

    /// <summary>Reads binary and ASCII STL into a vertex list (identical corners welded) and three indices per facet.</summary>
    internal static class StlReader
    {
        /// <summary>
        /// A binary file is recognised by its size; anything else is parsed as ASCII. Both paths
        /// fill corners with nine coordinates per facet, and identical corners are then merged into
        /// shared vertices.
        /// </summary>
        public static void Read(string aFileName, out double[] aVertices, out int[] aIndices)
        {
            byte[] bytes = File.ReadAllBytes(aFileName);
            var corners = new List<double>();
            // Binary: 80-byte header, facet count, 50 bytes per facet; everything else is read as text.
            if (bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length)
            {
                uint count = BitConverter.ToUInt32(bytes, 80);
                for (int f = 0; f < count; f++)
                    for (int c = 0; c < 9; c++)
                        corners.Add(BitConverter.ToSingle(bytes, 84 + 50 * f + 12 + 4 * c));
            }
            else
            {
                // A null separator array splits on any whitespace, and empty entries are dropped,
                // so line breaks and indentation don't matter. Only the word vertex is acted on;
                // the facet, normal and loop words and their numbers are passed over.
                string[] words = Encoding.ASCII.GetString(bytes).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < words.Length; i++)
                {
                    if (words[i] != "vertex")
                        continue;
                    // Three words must follow. A word that isn't a number makes double.Parse throw
                    // FormatException.
                    if (i + 3 >= words.Length)
                        throw new InvalidDataException(aFileName + ": vertex without three coordinates");
                    for (int c = 1; c <= 3; c++)
                        corners.Add(double.Parse(words[i + c], NumberStyles.Float, CultureInfo.InvariantCulture));
                    i += 3;
                }
            }
            // A facet has nine coordinates, so a count not divisible by nine means an incomplete
            // facet, and an empty list means no facet; both are rejected.
            if (corners.Count == 0 || corners.Count % 9 != 0)
                throw new InvalidDataException(aFileName + ": no STL facets (binary or ASCII) found");

            // Welding keys on exact coordinate equality, so corners that differ by any rounding
            // stay separate. Vertex numbers follow first appearance. Example: facets (A,B,C) and
            // (C,B,D) give vertices A,B,C,D and indices 0,1,2,2,1,3.
            var index = new Dictionary<Tuple<double, double, double>, int>();
            var vertices = new List<double>();
            // One index per corner, so aIndices has corners.Count / 3 entries, three per facet.
            // Facets whose corners coincide are kept as they are.
            aIndices = new int[corners.Count / 3];
            for (int k = 0; k < aIndices.Length; k++)
            {
                var key = Tuple.Create(corners[3 * k], corners[3 * k + 1], corners[3 * k + 2]);
                int id;
                if (!index.TryGetValue(key, out id))
                {
                    id = index.Count;
                    index.Add(key, id);
                    vertices.Add(key.Item1);
                    vertices.Add(key.Item2);
                    vertices.Add(key.Item3);
                }
                aIndices[k] = id;
            }
            aVertices = vertices.ToArray();
        }
    }

    /// <summary>The CAD host's renderer, not rebuilt here: it prints what the plug-in asks it to show.</summary>
    internal sealed class HostRenderer : IHighlighter
    {
        private readonly string mPart;

        public HostRenderer(string aPart)
        {
            mPart = aPart;
        }

        public event EventHandler<CLRTools.EventArgs<uint>> FrameChanged;

        public bool FPVAllowed => false;

        /// <summary>
        /// Every renderer call ends here as one console line prefixed with the part name; nothing
        /// is drawn or stored.
        /// </summary>
        private void Say(string aWhat) => Console.WriteLine("[renderer] {0}: {1}", mPart, aWhat);

        public void Highlight(HighlightDetails aDetails, VoxelResultType aResultType) => Say("Highlight " + aResultType + ": " + Describe(aDetails, aResultType));
        public void StopHighlighting(bool aDestoryARKWindow, int aTransacting, bool bTransactionInProgress) => Say("StopHighlighting");
        public void PlayAnimation(HighlightDetails aDetails) => Say("PlayAnimation: " + Describe(aDetails, VoxelResultType.Fill));
        public void PauseAnimation() => Say("PauseAnimation");
        public void StopAnimation() => Say("StopAnimation");
        public void LoopAnimation(HighlightDetails aDetails, bool aPushed) => Say("LoopAnimation " + (aPushed ? "on" : "off"));
        public void ShowAnimationFrame(HighlightDetails aDetails, uint aFrame) => Say("ShowAnimationFrame " + aFrame);
        public void ShowMaterialProperties() => Say("ShowMaterialProperties");
        public void SaveFinishedPartImage() => Say("SaveFinishedPartImage");
        public void HighlightFinishedPartDefects(bool aShow) => Say("HighlightFinishedPartDefects " + aShow);
        public void ShowFinishedPartEnvironment(bool aShow) => Say("ShowFinishedPartEnvironment " + aShow);
        public IAnimationAction GetAnimationAction() => null;

        public System.Windows.Forms.UserControl CreateFinishedPartViewScene(HighlightDetails aDetails, bool aShow)
        {
            Say("CreateFinishedPartViewScene (no finished-part view in this host)");
            return null;
        }

        public void SetPostResultRotation(double aRotationAngle, Vertex aRotationVector, Vertex aRotationPoint) =>
            Say(string.Format(CultureInfo.InvariantCulture, "SetPostResultRotation {0:G4} deg", aRotationAngle));

        /// <summary>What is shown (voxels, sets or triangles; the whole part when none are named) and the value ranges.</summary>
        private static string Describe(HighlightDetails aDetails, VoxelResultType aType)
        {
            if (aDetails == null)
                return "nothing";
            var text = new List<string>();
            // Only the first non-null of Coords, ColoredCoords and Triangles is counted. When all
            // three are null, the whole part is described by its facets and its mesh, either of
            // which may be missing. Details with no recognised content give an empty string.
            if (aDetails.Coords != null)
                text.Add(aDetails.Coords.Count + " voxels");
            else if (aDetails.ColoredCoords != null)
                text.Add(aDetails.ColoredCoords.Sum(c => c.Voxels == null ? 0 : c.Voxels.Count) + " voxels in " + aDetails.ColoredCoords.Count + " sets");
            else if (aDetails.Triangles != null)
                text.Add(aDetails.Triangles.Count + " triangles");
            else
            {
                if (aDetails.FacetRep != null)
                    text.Add("whole part, " + aDetails.FacetRep.FacetsCount + " triangles");
                if (aDetails.Mesh != null)
                    text.Add((aDetails.Mesh.InternalVoxels + aDetails.Mesh.SurfaceVoxels) + " voxels");
            }

            var results = aDetails.Results as VoxelMeshResults;
            if (results != null)
            {
                float min, max;
                // EquivalentFlowLength is left out here because the block below prints it with its
                // unit. A range query that returns false adds nothing.
                if (aType != VoxelResultType.EquivalentFlowLength && results.GetResultsRange(aType, out min, out max))
                    text.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:G4}..{2:G4}", aType, min, max));
                if (aType == VoxelResultType.Facet || aType == VoxelResultType.Fill || aType == VoxelResultType.EquivalentFlowLength)
                {
                    if (results.GetResultsRange(VoxelResultType.EquivalentFlowLength, out min, out max))
                        text.Add(string.Format(CultureInfo.InvariantCulture, "flow length {0:G4}..{1:G4} m", min, max));
                    // Negative fill times are dropped before taking the range, and if none is left
                    // no fill-time entry is added. Example: times -1, 0.2 and 0.5 print 0.2..0.5
                    // s.
                    float[] times = results.GridFillTime.Where(t => t >= 0f).ToArray();
                    if (times.Length > 0)
                        text.Add(string.Format(CultureInfo.InvariantCulture, "fill time {0:G4}..{1:G4} s", times.Min(), times.Max()));
                    text.Add(string.Format(CultureInfo.InvariantCulture, "unfilled {0:G4} %", results.UnFilledRatio));
                }
            }
            if (aDetails.Plastic != null)
                text.Add("material " + aDetails.Plastic.Id);
            return string.Join(", ", text);
        }
    }
}
