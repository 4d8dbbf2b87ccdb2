/*
 * Plain value bundle describing a voxel grid: per-axis cell counts, origin, step and coordinate
 * bounds, plus thickness, tolerance, angle, draft and knife-edge limits and an integer of flags.
 * Being a struct, it is copied whenever it is assigned or passed.
 */
namespace App.Analysis
{
	internal struct MeshGridParameters
	{
		public int CellCountX;
		public int CellCountY;
		public double OriginX;
		public double OriginY;
		public double OriginZ;
		public double StepX;
		public int CellCountZ;
		public double StepY;
		public double StepZ;
		public double MinCoordX;
		public double MinCoordY;
		public double MinCoordZ;
		public double MaxCoordX;
		public double MaxCoordY;
		public double MaxCoordZ;
		public double ThicknessMin;
		public double ThicknessMax;
		public double ToleranceX;
		public double ToleranceY;
		public double ToleranceZ;
		public double AngleLimit;
		public double DraftLimit;
		public double KnifeEdgeLimit;
		public int VoxelFlags;
	}
}
