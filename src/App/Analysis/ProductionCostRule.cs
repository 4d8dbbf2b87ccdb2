/*
 * Scores a part's production cost from an estimated moulding cycle time. Run adds the voxel
 * results' injection time, the mesh model's maximum cooling time and a fixed mould-open time, and
 * IndicatorValue maps that sum through the band table. HasAlerts, Alerts and the default dialog
 * all read the stored sum. VoxelMeshResults and AnalysisInput must be supplied before Run, and Run
 * must succeed before the indicator, detail text or alerts reflect the part.
 */
using System.Collections.Generic;
using Geometry;
using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;

namespace App.Analysis
{
    class ProductionCostRule : GenericRule, IInjectionRule, IMeshSourcesConsumer
    {
        /// <summary>
        /// Bands saved for this rule's Id in the shared range manager take precedence over the
        /// built-in table.
        /// </summary>
        private DataRanges mDataRanges = null;
        /// <summary>
        /// Stays 0 until Run succeeds, and later reads see the last computed value.
        /// </summary>
        private double mCycleTimeSec = 0.0;

        private const double MouldOpenTimeSeconds = 5;

        private MeshModel _meshModel;
        private IVoxelMeshResults mVoxelResults;

        public ProductionCostRule() : base(1.0)
        {
            DataRanges savedRanges;

            if (DataRangeManager.GetManager().TryGetRange(Id, out savedRanges))
            {
                mDataRanges = savedRanges;
            }
            else
            {
                mDataRanges = CreateCostRanges();
            }
        }

        public static DataRanges CreateCostRanges()
        {
            DataRanges range = new DataRanges();
            // Entries pair ascending cycle-time bounds in seconds with scores falling from 100 to
            // 40; for example a 19.5 s cycle lies between 10 and 20, the entry scored 80.
            range.Add(new DataRange(0, 10, 100));
            range.Add(new DataRange(10, 20, 80));
            range.Add(new DataRange(20, 30, 60));
            range.Add(new DataRange(30, 45, 40));
            range.Default = 20;

            return range;
        }

        public override IModel Model
        {
            set  {/*Not Required by VoxelResults Rule */}
        }

        public MeshModel AnalysisInput
        {
            set { _meshModel = value; }
        }

        public IVoxelMeshResults VoxelMeshResults
        {
            set {   mVoxelResults = value; }
        }

        public override void SetupDefaultAction()
        {
            // The current Execute handler is saved before DefaultAction is replaced and reattached
            // afterwards, so DefaultAction must already exist when this runs.
            RuleActionHandler ruleActionHandler = DefaultAction.Execute;

            var details = new List<KeyValuePair<string, string>>();
            // The detail is a snapshot of mCycleTimeSec at this moment, so calling this before Run
            // shows 0.0 seconds.
            details.Add(GetCycleTimeFormattedDetail());
            var dialogActionDetails = new DialogActionDetails(Name, details, IndicatorValue);

            DefaultAction = new ShowDialogAction(this, dialogActionDetails, Name, Description);
            DefaultAction.Execute = ruleActionHandler;
        }

        public override bool Run()
        {
            // If either input is missing, Run returns false without calling base.Run and leaves
            // the previous cycle time in place.
            if (mVoxelResults == null || _meshModel == null)
                return false;

            // Example: 2.5 s injection plus 12 s cooling plus 5 s mould opening gives 19.5 s.
            mCycleTimeSec = mVoxelResults.InjectionTime + _meshModel.MaximumCoolingTime + MouldOpenTimeSeconds;

            base.Run();

            return true;
        }

        public override string Name
        {
            get
            {
                return Resources.ProductionCost;
            }
        }

        public override string Id
        {
            get
            {
                return RuleIds.ProductionCost;
            }
        }

        public override string Description
        {
            get
            {
                return Resources.ProductionCostDesc;
            }
        }

        public override string KeyFactor
        {
            get
            {
                return Resources.ProductionCostKeyFactor;
            }
        }

        public override uint IndicatorValue
        {
            get
            {
                if (mDataRanges == null)
                    return 0;

                return mDataRanges.GetIndicatorVal(mCycleTimeSec);
            }
        }

        private KeyValuePair<string, string>  GetCycleTimeFormattedDetail()
        {
            return new KeyValuePair<string, string>(Resources.CycleTime, string.Format(Resources.Seconds, mCycleTimeSec.ToString("F1")));
        }

        public override IList<Alert> Alerts
        {
            get
            {
                // A cached list is returned before HasAlerts is consulted; a new list is built
                // only when nothing is cached and the indicator is 40 or below.
                if (HasCachedAlerts)
                    return CachedAlerts;
                if (!HasAlerts)
                    return null;
                var cycleTimeFormatted = GetCycleTimeFormattedDetail();
                var details = new List<KeyValuePair<string, string>>();
                details.Add(cycleTimeFormatted);
                var dialogActionDetails = new DialogActionDetails(Name, details, IndicatorValue);
                RuleAction action = new ShowDialogAction(this, dialogActionDetails, KryptonRes.Properties.Resources.ProductionCostAction_High, KryptonRes.Properties.Resources.ProductionCostTip_High);
                // The alert's dialog runs through the handler currently on DefaultAction.
                action.Execute= DefaultAction.Execute;
                var list = new List<Alert>();
                list.Add(new Alert(action));
                CachedAlerts = list;
                return list;
            }
        }

        public override bool HasAlerts
        {
            get
            {
                // A null range table yields an indicator of 0, which also meets this test.
                return IndicatorValue <= 40;
            }
        }
    }
}
