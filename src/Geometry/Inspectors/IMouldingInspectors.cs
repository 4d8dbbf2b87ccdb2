/*
 * Disposable inspector for mouldability, grouped into undercuts, draft angle, knife edges and wall
 * thickness. Each group has an Inspect method alongside getters that return paged voxel
 * coordinates or triangles, or percentages. The undercut and draft getters take the Axis being
 * examined; one IsPartable overload takes no axis.
 */
using System;
using CLRTools.Collections;

namespace Geometry.Inspectors
{
	public interface IMouldingInspectors : IDisposable
	{
		void InspectUndercuts();
		PagedList<MeshCoord> GetUndercutVoxels(Axis aAxis);
		bool IsPartable();
		bool IsPartable(Axis aAxis);
		double UndercutPercent(Axis aAxis);

		void InspectDraftAngle();
		double GetLowDraftAnglePrecentage(Axis aAxis);
		PagedList<Triangle> GetLowDraftTriangles(Axis aAxis);

		void InspectKnifeEdges();
		PagedList<MeshCoord> GetKnifeEdges();

		void InspectThickness();
		PagedList<MeshCoord> GetTooThinVoxels();
		PagedList<MeshCoord> GetTooThickVoxels();
		PagedList<MeshCoord> GetFarTooThinVoxels();
		PagedList<MeshCoord> GetFarTooThickVoxels();
		PagedList<MeshCoord> GetExtermeThinVoxels();
		PagedList<MeshCoord> GetExtremeThickVoxels();
	}
}
