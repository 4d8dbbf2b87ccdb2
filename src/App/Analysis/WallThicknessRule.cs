/*
 * Grades wall thickness from the voxel classification in the mesh model and builds alerts that
 * highlight thin or thick regions. Run, HasAlerts and Alerts test the same voxel lists in the same
 * order: extreme thin, then extreme thick, then far-too-thin or far-too-thick. A list counts only
 * when it covers more than 1% of the mesh. Run stores the resulting grade for IndicatorValue, so
 * IndicatorValue stays 0 until Run has passed its null checks. The voxel results feed the default
 * analysis-results action, and SinkMarksRule reuses ExceedsCoverageThreshold.
 */
using Geometry;
using Krypton;
using Krypton.Rules;
using System.Collections.Generic;
using KryptonRes.Properties;

namespace App.Analysis
{
	internal class WallThicknessRule : GenericRule, IInjectionRule, IMeshSourcesConsumer
	{
		private MeshModel meshModel;

		private DataRanges dataRanges;

		private IVoxelMeshResults voxelResults;

		private IModel model;

		/// <summary>
		/// Written only by Run; it stays 0 if Run returns before grading.
		/// </summary>
		private uint indicatorValue;

		public override IModel Model
		{
			set
			{
				model = value;
			}
		}

		public WallThicknessRule()
			: base(1.0)
		{
			if (DataRangeManager.GetManager().TryGetRange(Id, out var value))
			{
				dataRanges = value;
			}
			else
			{
				dataRanges = CreateDefaultRanges();
			}
		}

		public static DataRanges CreateDefaultRanges()
		{
			DataRanges dataRanges = new DataRanges();
			// Run reads only the second entry's value, as the grade when no list qualifies, and
			// with this table that value is 100; it also reads Default.
			dataRanges.Add(new DataRange(50.0, 80.0, 50));
			dataRanges.Add(new DataRange(80.0, 120.0, 100));
			dataRanges.Add(new DataRange(120.0, 150.0, 50));
			dataRanges.Default = 20u;
			return dataRanges;
		}

		public static bool ExceedsCoverageThreshold(IList<MeshCoord> coords, IVoxelMesh mesh)
		{
			if (coords == null)
			{
				return false;
			}
			if (coords.Count == 0)
			{
				return false;
			}
			if (mesh == null)
			{
				return false;
			}
			// Coverage is the list's voxel count divided by internal plus surface voxels, as a
			// percent. For example, 150 coordinates in a mesh of 9,000 internal and 1,000 surface
			// voxels give 1.5, which is above the 1.0 cutoff; 100 coordinates would give exactly
			// 1.0 and fail.
			double coveragePercent = (double)coords.Count / (double)(mesh.InternalVoxels + mesh.SurfaceVoxels) * 100.0;
			return coveragePercent > 1.0;
		}

		private void AddHighlightAlert(IList<ColoredMeshCoord> coords, string actionName, string tip, List<Alert> alerts)
		{
			if (alerts == null)
			{
				return;
			}
			HighlightDetails details = new HighlightDetails(coords, model.FacetRep, model.Mesh, model.Results, model.Plastic);
			HighlightAction highlightAction = new HighlightAction(this, actionName, details, tip);
			highlightAction.Execute = DefaultAction.Execute;
			Alert item = new Alert(highlightAction);
			alerts.Add(item);
		}

		public override void SetupDefaultAction()
		{
			// The handler is read before replacement so the analysis-results action keeps it; this
			// method needs model to be set.
			RuleActionHandler execute = DefaultAction.Execute;
			HighlightDetails details = new HighlightDetails(model.FacetRep, model.Mesh, voxelResults, model.Plastic);
			DefaultAction = new ShowAnalysisResultsAction(this, details, VoxelResultType.WallThickness, Resources.WallThickness, Resources.WallThicknessDesc);
			DefaultAction.Execute = execute;
		}

		public override bool Run()
		{
			base.Run();
			if (meshModel == null)
			{
				return false;
			}
			if (model == null || model.Mesh == null)
			{
				return false;
			}
			// The first matching case wins, so an extreme-thin part gets 20 even if it also has
			// thick regions.
			if (ExceedsCoverageThreshold(meshModel.ExtremeThinVoxels, model.Mesh))
			{
				indicatorValue = 20u;
			}
			else if (ExceedsCoverageThreshold(meshModel.ExtremeThickVoxels, model.Mesh))
			{
				indicatorValue = 20u;
			}
			else if (ExceedsCoverageThreshold(meshModel.FarTooThinVoxels, model.Mesh) || ExceedsCoverageThreshold(meshModel.FarTooThickVoxels, model.Mesh))
			{
				indicatorValue = dataRanges.Default;
			}
			else
			{
				// Indexing at 1 requires the range table to hold at least two entries; a loaded
				// table supplies its own value here.
				indicatorValue = dataRanges[1].IndicatorVal;
			}
			return true;
		}

		public override string Name => Resources.WallThickness;

		public override string Id => RuleIds.WallThickness;

		public override string Description => Resources.WallThicknessDesc;

		public override string KeyFactor => Resources.WallThickKeyFactor;

		public override uint IndicatorValue => indicatorValue;

		public override bool HasAlerts
		{
			get
			{
				if (meshModel == null)
				{
					return false;
				}
				if (model == null || model.Mesh == null)
				{
					return false;
				}
				if (ExceedsCoverageThreshold(meshModel.ExtremeThinVoxels, model.Mesh))
				{
					return true;
				}
				if (ExceedsCoverageThreshold(meshModel.ExtremeThickVoxels, model.Mesh))
				{
					return true;
				}
				if (ExceedsCoverageThreshold(meshModel.FarTooThinVoxels, model.Mesh) || ExceedsCoverageThreshold(meshModel.FarTooThickVoxels, model.Mesh))
				{
					return true;
				}
				return false;
			}
		}

		public override IList<Alert> Alerts
		{
			get
			{
				if (!HasAlerts)
				{
					return null;
				}
				if (HasCachedAlerts)
				{
					return CachedAlerts;
				}
				List<Alert> list = new List<Alert>();
				List<ColoredMeshCoord> regions = new List<ColoredMeshCoord>();
				// This mirrors the order in Run and HasAlerts, so exactly one branch matches
				// whenever HasAlerts is true and the list gets one alert.
				if (ExceedsCoverageThreshold(meshModel.ExtremeThinVoxels, model.Mesh))
				{
					regions.Add(new ColoredMeshCoord(meshModel.ExtremeThinVoxels, DefectColorScheme.Type2));
					AddHighlightAlert(regions, Resources.WallThickAction_TooThin, Resources.WallThickTip_TooThin, list);
				}
				else if (ExceedsCoverageThreshold(meshModel.ExtremeThickVoxels, model.Mesh))
				{
					regions.Add(new ColoredMeshCoord(meshModel.ExtremeThickVoxels, DefectColorScheme.Type3));
					AddHighlightAlert(regions, Resources.WallThickAction_TooThick, Resources.WallThickTip_TooThick, list);
				}
				else if (ExceedsCoverageThreshold(meshModel.FarTooThinVoxels, model.Mesh) || ExceedsCoverageThreshold(meshModel.FarTooThickVoxels, model.Mesh))
				{
					// Both moderate lists may qualify; each one that does is added with its own
					// colour scheme to the same alert.
					if (ExceedsCoverageThreshold(meshModel.FarTooThinVoxels, model.Mesh))
					{
						regions.Add(new ColoredMeshCoord(meshModel.FarTooThinVoxels, DefectColorScheme.Type2));
					}
					if (ExceedsCoverageThreshold(meshModel.FarTooThickVoxels, model.Mesh))
					{
						regions.Add(new ColoredMeshCoord(meshModel.FarTooThickVoxels, DefectColorScheme.Type3));
					}
					AddHighlightAlert(regions, Resources.WallThickAction_LargeVariation, Resources.WallThickTip_LargeVariation, list);
				}
				CachedAlerts = list;
				return list;
			}
		}

		public MeshModel AnalysisInput
		{
			set
			{
				meshModel = value;
			}
		}

		public IVoxelMeshResults VoxelMeshResults
		{
			set
			{
				voxelResults = value;
				// The value is dereferenced at once, so it must not be null; thickness data is
				// populated as soon as the results are assigned.
				voxelResults.PopulateThickness();
			}
		}
	}
}
