/*
 * Scores a part for sink marks and builds the user actions that go with that score. Two setters
 * receive the voxel results and the mesh model, and the Model setter supplies the part; Run only
 * reports whether voxel results have arrived. A range table turns the sink mark ratio from the
 * voxel results into an indicator. That indicator drives HasSinkMarks, HasAlerts, the default
 * action and the alert list. The alert list also uses WallThicknessRule's coverage test to decide
 * whether to add a thick-region highlight.
 */
using Geometry;
using Krypton;
using Krypton.Rules;
using System.Collections.Generic;

namespace App.Analysis
{
	internal class SinkMarksRule : GenericRule, IInjectionRule, IMeshSourcesConsumer
	{
		private MeshModel meshModel;

		private IVoxelMeshResults voxelResults;

		/// <summary>
		/// Taken from the range manager under this rule's Id when one exists, otherwise from the
		/// built-in table in CreateDefaultRanges.
		/// </summary>
		private DataRanges dataRanges;

		private IModel model;

		public override IModel Model
		{
			set
			{
				model = value;
			}
		}

		public SinkMarksRule()
			: base(1.0)
		{
			if (DataRangeManager.GetManager().TryGetRange(Id, out var value))
			{
				dataRanges = value;
				return;
			}
			dataRanges = CreateDefaultRanges();
		}

		public override void SetupDefaultAction()
		{
			// The current handler is read before DefaultAction is replaced, so the new dialog or
			// highlight action keeps running the same handler.
			RuleActionHandler execute = DefaultAction.Execute;
			if (!HasSinkMarks)
			{
				List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
				list.Add(new KeyValuePair<string, string>(KryptonRes.Properties.Resources.NoSinkMarks, null));
				DialogActionDetails details = new DialogActionDetails(Name, list, IndicatorValue);
				DefaultAction = new ShowDialogAction(this, details, Name, Description);
			}
			else
			{
				// This branch needs model to be set and is reached only when the voxel results
				// give an indicator below 100.
				HighlightDetails details2 = new HighlightDetails(model.FacetRep, model.Mesh, model.Results, model.Plastic);
				DefaultAction = new HighlightAction(this, Name, details2, Description);
				((HighlightAction)DefaultAction).ResultType = VoxelResultType.SinkMarks;
			}
			DefaultAction.Execute = execute;
		}

		public override bool Run()
		{
			base.Run();
			if (voxelResults == null)
			{
				// Returning false tells the caller there is nothing to score, because every
				// indicator and alert path depends on the voxel results.
				return false;
			}
			return true;
		}

		public override string Id => RuleIds.SinkMarks;

		public override string Name => KryptonRes.Properties.Resources.SinkMarks;

		public override string Description => KryptonRes.Properties.Resources.SinkMarkDesc;

		public override string KeyFactor => KryptonRes.Properties.Resources.SinkMarkKeyFactor;

		public override uint IndicatorValue
		{
			get
			{
				// A missing input gives 0, and HasSinkMarks would read 0 as below 100, so
				// HasSinkMarks checks voxelResults itself first.
				if (voxelResults == null || dataRanges == null)
				{
					return 0;
				}
				double sinkMarkRatio = voxelResults.SinkMarkRatio;
				return dataRanges.GetIndicatorVal(sinkMarkRatio);
			}
		}

		public bool HasSinkMarks
		{
			get
			{
				if (voxelResults == null)
				{
					return false;
				}
				// Any indicator under 100 counts as sink marks. With the default table, only the
				// first band's value of 100 reads as clean, and the table's Default of 20 does
				// not.
				if (IndicatorValue < 100)
				{
					return true;
				}
				return false;
			}
		}

		public override bool HasAlerts
		{
			get
			{
				if (model == null || meshModel == null)
				{
					return false;
				}
				return HasSinkMarks;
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
				// Alerts are built once and then reused, so later reads return the cached list
				// without rebuilding it.
				if (HasCachedAlerts)
				{
					return CachedAlerts;
				}
				if (model == null || meshModel == null)
				{
					return null;
				}
				List<Alert> list = new List<Alert>();
				HighlightDetails details = new HighlightDetails(model.FacetRep, model.Mesh, model.Results, model.Plastic);
				HighlightAction highlightAction = new HighlightAction(this, KryptonRes.Properties.Resources.SinkMarks, details, KryptonRes.Properties.Resources.SinkMark_Tip);
				highlightAction.ResultType = VoxelResultType.SinkMarks;
				highlightAction.Execute = DefaultAction.Execute;
				Alert alert = new Alert(highlightAction);
				List<MeshCoord> thickCoords = new List<MeshCoord>();
				// Each call runs before the ||, so all three lists are tested, and one list above
				// 1% coverage is enough. For example, 150 too-thick voxels in a 10,000-voxel mesh
				// is 1.5%, which qualifies.
				bool hasThickRegions = WallThicknessRule.ExceedsCoverageThreshold(meshModel.ExtremeThickVoxels, model.Mesh);
				hasThickRegions = WallThicknessRule.ExceedsCoverageThreshold(meshModel.FarTooThickVoxels, model.Mesh) || hasThickRegions;
				hasThickRegions = WallThicknessRule.ExceedsCoverageThreshold(meshModel.TooThickVoxels, model.Mesh) || hasThickRegions;
				IList<RuleAction> defaultActions;
				if (hasThickRegions)
				{
					// Once any list qualifies, every non-null list is merged, including lists that
					// are under the threshold.
					if (meshModel.ExtremeThickVoxels != null)
					{
						thickCoords.AddRange(meshModel.ExtremeThickVoxels);
					}
					if (meshModel.FarTooThickVoxels != null)
					{
						thickCoords.AddRange(meshModel.FarTooThickVoxels);
					}
					if (meshModel.TooThickVoxels != null)
					{
						thickCoords.AddRange(meshModel.TooThickVoxels);
					}
					HighlightDetails details2 = new HighlightDetails(thickCoords, model.FacetRep, model.Mesh, model.Results, model.Plastic, true);
					HighlightAction highlightAction2 = new HighlightAction(this, KryptonRes.Properties.Resources.ShowRegionsTooThick, details2, KryptonRes.Properties.Resources.ShowRegionsTooThick_Tip);
					highlightAction2.Execute = DefaultAction.Execute;
					alert.AddAction(highlightAction2);
				}
				// The shared analysis actions are appended after the optional thick-region action,
				// so they come last on the alert.
				defaultActions = CreateDefaultAnalysisActions(this, model.FacetRep, model.Mesh, voxelResults, model.Plastic);
				alert.AddActions(defaultActions);
				list.Add(alert);
				CachedAlerts = list;
				return list;
			}
		}

		public IVoxelMeshResults VoxelMeshResults
		{
			set
			{
				voxelResults = value;
			}
		}

		public MeshModel AnalysisInput
		{
			set
			{
				meshModel = value;
			}
		}

		public static DataRanges CreateDefaultRanges()
		{
			DataRanges dataRanges = new DataRanges();
			dataRanges.Add(new DataRange(0.0, 1.0, 100));
			dataRanges.Add(new DataRange(1.0, 5.0, 80));
			dataRanges.Add(new DataRange(5.0, 15.0, 60));
			dataRanges.Add(new DataRange(15.0, 25.0, 40));
			dataRanges.Default = 20u;
			return dataRanges;
		}
	}
}
