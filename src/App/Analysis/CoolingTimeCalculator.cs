/*
 * Estimates part cooling times from plastic properties and wall thickness. The constructor folds
 * the material's thermal diffusivity and temperature ratio into one factor, and each time is that
 * factor times the square of thickness plus a fixed offset.
 */
using System;
using System.Resources;

namespace App.Analysis {
	internal class CoolingTimeCalculator {
		private readonly Geometry.IVoxelMesh mesh;
		private readonly Geometry.Box extent;
		private readonly Material.Plastic plastic;

		private double nominalTime;
		private double coolingFactor;
		private double maximumTime;
		private double[] thicknessTimes = new double[4];

		public CoolingTimeCalculator (Geometry.IVoxelMesh aMesh,
			Material.Plastic aPlastic) {
			mesh = aMesh;
			plastic = aPlastic;
			extent = aMesh.MeshExtent;
			double diffusivity = aPlastic.ThermalConductivity / (aPlastic.MeltDensity * aPlastic.SpecificHeat);
			// This requires the ejection temperature to differ from the mould temperature, because
			// it is the denominator of the ratio.
			double logTerm = Math.Log ((aPlastic.MeltTemp - aPlastic.MouldTemp) / (aPlastic.EjectionTemp - aPlastic.MouldTemp));
			coolingFactor = 0.1013 * logTerm / diffusivity;
			nominalTime = CoolingTime (mesh.ThicknessAttributes.Nominal);
		}

		/// <summary>
		/// MaximumCoolingTime stays 0 until this runs, so call it once the mesh's maximum thickness
		/// is known or has changed.
		/// </summary>
		public void UpdateThickness ()
		{
			maximumTime = CoolingTime (mesh.ThicknessAttributes.Maximum);
		}

		private double CoolingTime (ulong x,
			ulong y, ulong z)
		{
			return CoolingTime (mesh.GetVoxelThickness (
				x, y, z));
		}

		private double CoolingTime (float thickness)
		{
			// Example: a thickness of 0.0015 gives (0.002)² = 4e-6, multiplied by coolingFactor.
			return coolingFactor * (thickness + 0.0005) * (thickness + 0.0005);
		}

		public double[] ThicknessTimes
		{
			get { return this.thicknessTimes; }
		}

		public double NominalCoolingTime {
			get { return nominalTime; }
		}

		public double MaximumCoolingTime {
			get { return maximumTime; }
		}
	}
}
