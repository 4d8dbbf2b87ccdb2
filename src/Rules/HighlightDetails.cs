using System;
using System.Collections.Generic;
using Geometry;
using Material;

namespace Krypton.Rules
{
	/// <summary>
	/// What the host's highlighter needs to draw a highlight: the model, its voxel mesh and results,
	/// the plastic, and the voxels, coloured voxels or facets to show (whichever the constructor was given).
	/// </summary>
	public class HighlightDetails
	{
		private readonly FacetedRep mFacetRep;
		private readonly IVoxelMesh mMesh;
		private readonly IVoxelMeshResults mResults;
		private readonly Plastic mPlastic;
		private readonly IList<MeshCoord> mCoords;
		private readonly IList<ColoredMeshCoord> mColoredCoords;
		private readonly IList<Triangle> mTriangles;
		private object mDefaultCanvas;
		private IntPtr mViewHandle;

		public HighlightDetails(FacetedRep aFacetRep, IVoxelMesh aMesh, IVoxelMeshResults aResults, Plastic aPlastic)
		{
			mFacetRep = aFacetRep;
			mMesh = aMesh;
			mResults = aResults;
			mPlastic = aPlastic;
		}

		/// <param name="center">true to centre the view on the voxels</param>
		public HighlightDetails(IList<MeshCoord> aCoords, FacetedRep aFacetRep, IVoxelMesh aMesh, IVoxelMeshResults aResults, Plastic aPlastic, bool center)
			: this(aFacetRep, aMesh, aResults, aPlastic)
		{
			mCoords = aCoords;
		}

		public HighlightDetails(IList<ColoredMeshCoord> aColoredCoords, FacetedRep aFacetRep, IVoxelMesh aMesh, IVoxelMeshResults aResults, Plastic aPlastic)
			: this(aFacetRep, aMesh, aResults, aPlastic)
		{
			mColoredCoords = aColoredCoords;
		}

		public HighlightDetails(IList<Triangle> aTriangles, FacetedRep aFacetRep, IVoxelMesh aMesh, IVoxelMeshResults aResults, Plastic aPlastic)
			: this(aFacetRep, aMesh, aResults, aPlastic)
		{
			mTriangles = aTriangles;
		}

		public FacetedRep FacetRep
		{
			get { return mFacetRep; }
		}

		public IVoxelMesh Mesh
		{
			get { return mMesh; }
		}

		public IVoxelMeshResults Results
		{
			get { return mResults; }
		}

		public Plastic Plastic
		{
			get { return mPlastic; }
		}

		/// <summary>
		/// The voxels to highlight, or null.
		/// </summary>
		public IList<MeshCoord> Coords
		{
			get { return mCoords; }
		}

		/// <summary>
		/// The coloured voxel sets to highlight, or null.
		/// </summary>
		public IList<ColoredMeshCoord> ColoredCoords
		{
			get { return mColoredCoords; }
		}

		/// <summary>
		/// The facets to highlight, or null.
		/// </summary>
		public IList<Triangle> Triangles
		{
			get { return mTriangles; }
		}

		/// <summary>
		/// The canvas the UI hands over for drawing in its own view.
		/// </summary>
		public object DefaultCanvas
		{
			get { return mDefaultCanvas; }
			set { mDefaultCanvas = value; }
		}

		public IntPtr ViewHandle
		{
			get { return mViewHandle; }
			set { mViewHandle = value; }
		}
	}
}
