/*
 * Holds a set of analysis results for a mesh as plain values. These are an axis, per-axis
 * percentages, one time value, and paged lists of mesh coordinates and triangles. Every property
 * passes straight through to its backing field. No property computes, validates or copies
 * anything, so whatever a caller assigns is exactly what later readers get back.
 */
namespace App.Analysis
{
    using CLRTools.Collections;
    using Geometry;

    /// <summary>
    /// No constructor or initializers are present, so each field starts at its type's default value
    /// until a caller assigns it.
    /// </summary>
    internal class MeshModel
    {
        Axis pullDirection;
        /// <summary>
        /// The X, Y and Z percentages are stored independently. Nothing checks their range, and
        /// nothing checks them against the paired voxel or triangle list.
        /// </summary>
        double xUndercutPercent;
        double yUndercutPercent;
        double zUndercutPercent;
        /// <summary>
        /// Results come in two shapes: MeshCoord lists for voxel findings and Triangle lists for
        /// surface findings.
        /// </summary>
        PagedList<MeshCoord> undercutVoxels;
        double xLowDraftPercent;
        double yLowDraftPercent;
        double zLowDraftPercent;
        PagedList<Triangle> lowDraftTriangles;
        /// <summary>
        /// The thin and thick findings come in three paired tiers (too, far too, extreme). Each
        /// tier is a separate list, and nothing here prevents a coordinate from appearing in more
        /// than one tier.
        /// </summary>
        PagedList<MeshCoord> tooThinVoxels;
        PagedList<MeshCoord> tooThickVoxels;
        PagedList<MeshCoord> farTooThinVoxels;
        PagedList<MeshCoord> farTooThickVoxels;
        PagedList<MeshCoord> extremeThinVoxels;
        PagedList<MeshCoord> extremeThickVoxels;
        /// <summary>
        /// The unit of this value is not fixed here; it is stored exactly as assigned.
        /// </summary>
        double maximumCoolingTime;
        /// <summary>
        /// Knife-edge results have both a voxel form and a triangle form. These are set separately,
        /// and nothing keeps them in agreement.
        /// </summary>
        PagedList<MeshCoord> knifeEdgeVoxels;
        PagedList<Triangle> knifeEdgeTriangles;

        public Axis PullDirection
        {
            get { return pullDirection; }
            set { pullDirection = value; }
        }

        public double XUndercutPercent
        {
            get { return xUndercutPercent; }
            set { xUndercutPercent = value; }
        }

        public double YUndercutPercent
        {
            get { return yUndercutPercent; }
            set { yUndercutPercent = value; }
        }

        public double ZUndercutPercent
        {
            get { return zUndercutPercent; }
            set { zUndercutPercent = value; }
        }

        /// <summary>
        /// The setter replaces the stored list as a whole; it does not merge it with the previous
        /// contents.
        /// </summary>
        public PagedList<MeshCoord> UndercutVoxels
        {
            get { return undercutVoxels; }
            set { undercutVoxels = value; }
        }

        public double XLowDraftPercent
        {
            get { return xLowDraftPercent; }
            set { xLowDraftPercent = value; }
        }

        public double YLowDraftPercent
        {
            get { return yLowDraftPercent; }
            set { yLowDraftPercent = value; }
        }

        public double ZLowDraftPercent
        {
            get { return zLowDraftPercent; }
            set { zLowDraftPercent = value; }
        }

        public PagedList<Triangle> LowDraftTriangles
        {
            get { return lowDraftTriangles; }
            set { lowDraftTriangles = value; }
        }

        public PagedList<MeshCoord> TooThinVoxels
        {
            get { return tooThinVoxels; }
            set { tooThinVoxels = value; }
        }

        public PagedList<MeshCoord> TooThickVoxels
        {
            get { return tooThickVoxels; }
            set { tooThickVoxels = value; }
        }

        public PagedList<MeshCoord> FarTooThinVoxels
        {
            get { return farTooThinVoxels; }
            set { farTooThinVoxels = value; }
        }

        public PagedList<MeshCoord> FarTooThickVoxels
        {
            get { return farTooThickVoxels; }
            set { farTooThickVoxels = value; }
        }

        public PagedList<MeshCoord> ExtremeThinVoxels
        {
            get { return extremeThinVoxels; }
            set { extremeThinVoxels = value; }
        }

        public PagedList<MeshCoord> ExtremeThickVoxels
        {
            get { return extremeThickVoxels; }
            set { extremeThickVoxels = value; }
        }

        public double MaximumCoolingTime
        {
            get { return maximumCoolingTime; }
            set { maximumCoolingTime = value; }
        }

        public PagedList<MeshCoord> KnifeEdgeVoxels
        {
            get { return knifeEdgeVoxels; }
            set { knifeEdgeVoxels = value; }
        }

        public PagedList<Triangle> KnifeEdgeTriangles
        {
            get { return knifeEdgeTriangles; }
            set { knifeEdgeTriangles = value; }
        }
    }
}
