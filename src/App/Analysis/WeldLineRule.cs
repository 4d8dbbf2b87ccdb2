/*
 * Scores a part's weld lines for an analysis report and builds the alerts shown for them. The host
 * injects the model, voxel mesh results and mesh input through write-only properties, and Run
 * reports success only when mesh results were supplied. IndicatorValue maps the weld line ratio
 * through data ranges loaded for the rule's Id, or through a built-in table. HasWeldLines,
 * HasAlerts, Alerts and SetupDefaultAction all branch on that indicator.
 */
using Geometry;
using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;
using System.Collections.Generic;

namespace App.Analysis
{
	class WeldLineRule : GenericRule, IInjectionRule, IMeshSourcesConsumer
	{
		private MeshModel _analysisInput;
		private IVoxelMeshResults _meshResults;
		private DataRanges _dataRanges;
		private IModel _model;

		public WeldLineRule() : base(1.0)
		{
			// Ranges stored under this rule's Id take priority; the table in
			// CreateDefaultDataRanges is used only when the manager holds none.
			if (DataRangeManager.GetManager().TryGetRange(Id, out DataRanges ranges))
			{
				_dataRanges = ranges;
			}
			else
			{
				_dataRanges = CreateDefaultDataRanges();
			}
		}

		public override IModel Model
		{
			set { _model = value; }
		}

		public override void SetupDefaultAction()
		{

			// The Execute delegate is captured before DefaultAction is replaced and reattached
			// afterwards, so the handler wired to the old action keeps running on the new one.
			var tempexe = this.DefaultAction.Execute;
			if (HasWeldLines)
			{
				var details = new HighlightDetails(_model.FacetRep, _model.Mesh, _model.Results, _model.Plastic);
				DefaultAction = new HighlightAction(this, Name, details, Description);
				(DefaultAction as HighlightAction).ResultType = VoxelResultType.WeldLine;
			}
			else
			{
				// Without alerting weld lines, the default action becomes a dialog showing the
				// no-weld-lines message together with the current indicator.
				var details = new DialogActionDetails(Name, new List<KeyValuePair<string, string>>()
				{
					new KeyValuePair<string, string>(Resources.NoWeldLines, null),
				}, IndicatorValue);
				DefaultAction = new ShowDialogAction(this, details, Name, Description);
			}
			DefaultAction.Execute = tempexe;
		}

		public override bool Run()
		{
			base.Run();
			// Success depends only on mesh results having been injected through VoxelMeshResults
			// before this call.
			return _meshResults != null;
		}

		public override string Id => RuleIds.Weldlines;
		public override string Name => Resources.WeldLines;
		public override string Description => Resources.WeldLineDesc;
		public override string KeyFactor => Resources.WeldLineKeyFactor;

		public override uint IndicatorValue
		{
			get
			{
				if (_meshResults == null || _dataRanges == null)
				{
					return 0;
				}

				var val = _meshResults.WeldLineRatio;
				return _dataRanges.GetIndicatorVal(val);
			}
		}

		public bool HasWeldLines
		{
			get
			{
				if (_meshResults == null || _model == null || _model.Results == null)
				{
					return false;
				}

				// Recorded weld line coordinates alone are not enough: an indicator of 100, the
				// top band of the default table, suppresses the alert.
				if (_model.Results.WeldLineCoords.Count > 0)
				{
					// Is considered alerting when it matches the ranges
					return IndicatorValue < 100;
				}
				
				return false;
			}
		}

		public override bool HasAlerts
		{
			get
			{
				if ((_model == null) || 
					(_analysisInput == null))
				{
					return false;
				}
							
				return HasWeldLines;
			}
		}
		
		public override IList<Alert> Alerts
		{
			get
			{
				if(!HasAlerts)
					return null;

				// Alerts are built once and kept in CachedAlerts, so later reads return that list
				// instead of rebuilding it.
				if (HasCachedAlerts)
					return CachedAlerts;

				if ((_model == null) || (_analysisInput == null))
				{
					return null;
				}

				// Setup the array of alerts
				var result = new List<Alert>();

				// Setup the main Alert
				var details = new HighlightDetails(_model.FacetRep, _model.Mesh, _model.Results, _model.Plastic);
				var main_action = new HighlightAction(this, KryptonRes.Properties.Resources.WeldLines, details, KryptonRes.Properties.Resources.WeldLines_Tip)
				{
					ResultType = VoxelResultType.WeldLine
				};
				main_action.Execute = this.DefaultAction.Execute;
				var alert = new Alert(main_action);

				// Setup up the 'show variable thickness' highlight action
				var points = new List<MeshCoord>();
				// Each of the four thickness voxel sets is added only if it passes the wall
				// thickness coverage check for this mesh. The extra highlight action appears only
				// when at least one set qualifies.
				if (WallThicknessRule.ExceedsCoverageThreshold(_analysisInput.FarTooThinVoxels, _model.Mesh)) 	points.AddRange(_analysisInput.FarTooThinVoxels);
				if (WallThicknessRule.ExceedsCoverageThreshold(_analysisInput.FarTooThickVoxels, _model.Mesh)) 	points.AddRange(_analysisInput.FarTooThickVoxels);
				if (WallThicknessRule.ExceedsCoverageThreshold(_analysisInput.TooThinVoxels, _model.Mesh)) 	points.AddRange(_analysisInput.TooThinVoxels);
				if (WallThicknessRule.ExceedsCoverageThreshold(_analysisInput.TooThickVoxels, _model.Mesh)) points.AddRange(_analysisInput.TooThickVoxels);

				if (points.Count > 0)
				{
					var highlight_vt_details = new HighlightDetails(points, _model.FacetRep, _model.Mesh, _model.Results, _model.Plastic, true);
					var highlight_vt = new HighlightAction(this, KryptonRes.Properties.Resources.ShowVariableThickness, highlight_vt_details, KryptonRes.Properties.Resources.ShowVariableThickness_Tip);
					highlight_vt.Execute = this.DefaultAction.Execute;
					alert.AddAction(highlight_vt);
				}

				// Setup up the defaults actions
				IList<RuleAction> default_analysis = CreateDefaultAnalysisActions(this, _model.FacetRep, _model.Mesh, _meshResults, _model.Plastic);
				alert.AddActions(default_analysis);
				result.Add(alert);

				CachedAlerts = result;
				return result;
			}
		}

		public Geometry.IVoxelMeshResults VoxelMeshResults
		{
			set { _meshResults = value; }
		}

		public MeshModel AnalysisInput
		{
			set { _analysisInput = value; }
		}
		

		public static DataRanges CreateDefaultDataRanges()
		{
			DataRanges res = new DataRanges();
			// Four ratio bands from 0.0 to 2.5 carry values falling from 100 to 40 in steps of 20,
			// and Default supplies 20.
			res.Add(new DataRange(0.0, 0.1, 100u));
			res.Add(new DataRange(0.1, 0.5, 80u));
			res.Add(new DataRange(0.5, 1.5, 60u));
			res.Add(new DataRange(1.5, 2.5, 40u));
			res.Default = 20u;
			return res;
		}	
	}
}
