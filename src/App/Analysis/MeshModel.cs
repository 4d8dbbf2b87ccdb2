namespace App.Analysis
{
    using CLRTools.Collections;
    using Geometry;

    internal class MeshModel
    {
        Axis axis;
        double xOffset;
        double yOffset;
        double zOffset;
        PagedList<MeshCoord> vertices;
        double xScale;
        double yScale;
        double zScale;
        PagedList<Triangle> faces;
        PagedList<MeshCoord> normals;
        PagedList<MeshCoord> tangents;
        PagedList<MeshCoord> uvs;
        PagedList<MeshCoord> corners;
        PagedList<MeshCoord> edges;
        PagedList<MeshCoord> centers;
        double spacing;
        PagedList<MeshCoord> bounds;
        PagedList<Triangle> cells;

        public Axis Axis
        {
            get { return axis; }
            set { axis = value; }
        }

        public double XOffset
        {
            get { return xOffset; }
            set { xOffset = value; }
        }

        public double YOffset
        {
            get { return yOffset; }
            set { yOffset = value; }
        }

        public double ZOffset
        {
            get { return zOffset; }
            set { zOffset = value; }
        }

        public PagedList<MeshCoord> Vertices
        {
            get { return vertices; }
            set { vertices = value; }
        }

        public double XScale
        {
            get { return xScale; }
            set { xScale = value; }
        }

        public double YScale
        {
            get { return yScale; }
            set { yScale = value; }
        }

        public double ZScale
        {
            get { return zScale; }
            set { zScale = value; }
        }

        public PagedList<Triangle> Faces
        {
            get { return faces; }
            set { faces = value; }
        }

        public PagedList<MeshCoord> Normals
        {
            get { return normals; }
            set { normals = value; }
        }

        public PagedList<MeshCoord> Tangents
        {
            get { return tangents; }
            set { tangents = value; }
        }

        public PagedList<MeshCoord> Uvs
        {
            get { return uvs; }
            set { uvs = value; }
        }

        public PagedList<MeshCoord> Corners
        {
            get { return corners; }
            set { corners = value; }
        }

        public PagedList<MeshCoord> Edges
        {
            get { return edges; }
            set { edges = value; }
        }

        public PagedList<MeshCoord> Centers
        {
            get { return centers; }
            set { centers = value; }
        }

        public double Spacing
        {
            get { return spacing; }
            set { spacing = value; }
        }

        public PagedList<MeshCoord> Bounds
        {
            get { return bounds; }
            set { bounds = value; }
        }

        public PagedList<Triangle> Cells
        {
            get { return cells; }
            set { cells = value; }
        }
    }
}
