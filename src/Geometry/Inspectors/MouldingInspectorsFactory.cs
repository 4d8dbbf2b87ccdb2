/*
 * Creates an App.Analysis.MouldingInspector for a mesh and faceted rep, handed back as
 * IMouldingInspectors.
 */
using Geometry;

namespace Geometry.Inspectors {
	public static class MouldingInspectorsFactory {
		public static IMouldingInspectors Create (IVoxelMesh aMesh, Geometry.FacetedRep aRep) {
			return new App.Analysis.MouldingInspector (aMesh, aRep) ;
		}
	}
}
