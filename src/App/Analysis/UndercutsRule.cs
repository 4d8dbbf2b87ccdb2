/*
 * Scores how much of the part is undercut along its pull direction and builds the highlight action
 * and alert for the undercut voxels. The mesh model arrives through AnalysisInput and the part
 * through Model; Run only reports whether a mesh model is present. UndercutPercent picks the
 * figure for one axis, the range table turns it into an indicator, and an indicator below 100
 * marks undercuts. That result drives the default action and the single alert.
 */
using Geometry;
using Krypton;
using Krypton.Rules;
using System.Collections.Generic;
using KryptonRes.Properties;

namespace App.Analysis
{
	internal class UndercutsRule : GenericRule, IMeshSourcesConsumer
	{
		/// <summary>
		/// Taken from the range manager under this rule's Id when available, otherwise from
		/// CreateDefaultRanges.
		/// </summary>
		private DataRanges dataRanges;

		private MeshModel meshModel;

		private IModel model;

		public override IModel Model
		{
			set
			{
				model = value;
			}
		}

		public UndercutsRule()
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

		public override void SetupDefaultAction()
		{
			// The handler is captured first so the replacement action keeps the previous Execute
			// handler.
			RuleActionHandler execute = DefaultAction.Execute;
			if (!HasUndercuts)
			{
				List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
				list.Add(new KeyValuePair<string, string>(Resources.NoUndercuts, null));
				DialogActionDetails details = new DialogActionDetails(Name, list, IndicatorValue);
				DefaultAction = new ShowDialogAction(this, details, Name, Description);
			}
			else
			{
				HighlightDetails details2 = new HighlightDetails(meshModel.UndercutVoxels, model.FacetRep, model.Mesh, model.Results, model.Plastic, center: true);
				DefaultAction = new HighlightAction(this, Name, details2, Description);
			}
			DefaultAction.Execute = execute;
		}

		public override bool Run()
		{
			_ = base.Run();
			if (meshModel == null)
			{
				return false;
			}
			return true;
		}

		public override string Id => RuleIds.Undercuts;

		public override string Name => Resources.Undercuts;

		public override string Description => Resources.UndercutsDesc;

		public override string KeyFactor => Resources.UndercutsKeyFactor;

		public double UndercutPercent
		{
			get
			{
				if (meshModel == null)
				{
					return 0.0;
				}
				double result = 0.0;
				// Only the axis named by PullDirection counts; any other value leaves the result
				// at 0.0.
				switch (meshModel.PullDirection)
				{
				case Axis.X:
					result = meshModel.XUndercutPercent;
					break;
				case Axis.Y:
					result = meshModel.YUndercutPercent;
					break;
				case Axis.Z:
					result = meshModel.ZUndercutPercent;
					break;
				}
				return result;
			}
		}

		public override uint IndicatorValue
		{
			get
			{
				if (dataRanges == null)
				{
					return 0u;
				}
				// With no mesh model UndercutPercent is 0.0, so the table lookup still runs, on
				// zero.
				return dataRanges.GetIndicatorVal(UndercutPercent);
			}
		}

		public bool HasUndercuts
		{
			get
			{
				// The threshold matches the sink mark rule: only an indicator of 100 or more reads
				// as free of undercuts.
				if (IndicatorValue < 100)
				{
					return true;
				}
				return false;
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

		public override bool HasAlerts
		{
			get
			{
				// Undercut voxels are required because the alert highlights exactly those voxels.
				if (meshModel == null || meshModel.UndercutVoxels == null || model == null)
				{
					return false;
				}
				return HasUndercuts;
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
				// The list holds a single alert and is reused on later reads.
				if (HasCachedAlerts)
				{
					return CachedAlerts;
				}
				if (meshModel == null || meshModel.UndercutVoxels == null || model == null)
				{
					return null;
				}
				string text = Resources.RegionsDifficultToEjectWithoutComplexTooling;
				List<Alert> list = new List<Alert>();
				HighlightDetails details = new HighlightDetails(meshModel.UndercutVoxels, model.FacetRep, model.Mesh, model.Results, model.Plastic, center: true);
				RuleAction ruleAction = new HighlightAction(this, Resources.Undercuts, details, text);
				ruleAction.Execute = DefaultAction.Execute;
				Alert item = new Alert(ruleAction);
				list.Add(item);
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
	}
}
