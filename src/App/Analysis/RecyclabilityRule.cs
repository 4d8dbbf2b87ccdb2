/*
 * Scores how recyclable the model's plastic is. The constructor takes the saved bands for the rule
 * Id or builds the default table, Model supplies the plastic, and IndicatorValue maps the
 * plastic's Recyclability through the bands. The level label, the alert test and both dialogs are
 * derived from that indicator using the same fixed cut-offs.
 */
using System.Collections.Generic;
using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;

namespace App.Analysis
{
    class RecyclabilityRule : GenericRule
    {
        private IModel mModel;
        private DataRanges mDataRanges = null;

        public RecyclabilityRule() : base(1.0)
        {
            DataRanges savedRanges;

            // Saved bands from the range manager take precedence over CreateRecyclabilityRanges.
            if (DataRangeManager.GetManager().TryGetRange(Id, out savedRanges))
                mDataRanges = savedRanges;
            else
                mDataRanges = CreateRecyclabilityRanges();
        }
        
        public override IModel Model
        {
            set
            {
                mModel = value;
            }
        }
        
        public override void SetupDefaultAction()
        {
            // Keeps the existing Execute handler across the replacement, which requires
            // DefaultAction to be set already.
            RuleActionHandler ruleActionHandler = DefaultAction.Execute;

            var details = new List<KeyValuePair<string, string>>();
            details.Add(GetRecyclabilityFormattedDetail());
            
            var dialogActionDetails = new DialogActionDetails(Resources.Recyclability, details, IndicatorValue);

            DefaultAction = new ShowDialogAction(this, dialogActionDetails, Name, Description);
            DefaultAction.Execute = ruleActionHandler;
        }
        
        public override bool Run()
        {
            // base.Run is always called; the result is true only when a model with a plastic is
            // present.
            base.Run();

            return mModel?.Plastic != null;
        }

        public override string Name
        {
            get
            {
                return Resources.Recyclability;
            }
        }

        public override string Id
        {
            get
            {
                return RuleIds.Recyclability;
            }
        }

        public override string Description
        {
            get
            {
                return Resources.RecyclabilityDesc;
            }
        }

        public override string KeyFactor
        {
            get
            {
                return Resources.RecyclabilityKeyFactor;
            }
        }
        
        public static DataRanges CreateRecyclabilityRanges()
        {
            DataRanges range = new DataRanges();
            // Higher recyclability values land in higher-scoring entries: a value of 12 lies
            // between 10 and 15, scored 60, and anything from 20 to 100 scores 100.
            range.Add(new DataRange(0, 5, 20));
            range.Add(new DataRange(5, 10, 40));
            range.Add(new DataRange(10, 15, 60));
            range.Add(new DataRange(15, 20, 80));
            range.Add(new DataRange(20, 100, 100));
            range.Default = 20;

            return range;
        }

        public override uint IndicatorValue
        {
            get
            {
                // A missing band table, model or plastic gives 0, so the label reads very low and
                // an alert is raised.
                if (mDataRanges== null || mModel == null || mModel.Plastic == null )
                    return 0;
                
                return mDataRanges.GetIndicatorVal(mModel.Plastic.Recyclability);
            }
        }

        KeyValuePair<string, string> GetRecyclabilityFormattedDetail()
        {
            string recyclabilityLevel = Resources.VeryHigh;
            // The cut-offs evaluate in integer arithmetic to 20, 40, 60 and 80; an indicator of 60
            // fails the first two tests and is labelled medium, and anything above 80 keeps the
            // very-high default.
            if (IndicatorValue <= (uint)60 * 10 / 30)
                recyclabilityLevel = Resources.VeryLow;
            else if (IndicatorValue <= (uint)60 * 20 / 30)
                recyclabilityLevel = Resources.Low;
            else if (IndicatorValue <= (uint)60 * 30 / 30)
                recyclabilityLevel = Resources.Med;
            else if (IndicatorValue <= (uint)60 * 40 / 30)
                recyclabilityLevel = Resources.High;

            return new KeyValuePair<string, string>(Resources.PartRecyclability, recyclabilityLevel);
        }

        public override bool HasAlerts
        {
            get
            {
                // 60 * 20 / 30 is 40, so only indicators of 40 or less, the very-low and low
                // levels, raise an alert.
                if (IndicatorValue <= (uint)60 * 20 / 30)
                    return true;

                return false;
            }
        }

        public override IList<Alert> Alerts
        {
            get
            {
                // HasAlerts is tested before the cache, so no list is returned while the indicator
                // is above 40, even if one was cached earlier.
                if (!HasAlerts)
                    return null;

                if (HasCachedAlerts)
                    return CachedAlerts;

                var detailsList = new List<KeyValuePair<string, string>>();
                detailsList.Add(GetRecyclabilityFormattedDetail());

                var dialogActionDetails = new DialogActionDetails(Resources.Recyclability, detailsList, IndicatorValue);

                RuleAction action = new ShowDialogAction(this, dialogActionDetails,
                    KryptonRes.Properties.Resources.RecyclabilityAction_Low, KryptonRes.Properties.Resources.RecyclabilityActionTip_Low);

                // The alert's dialog runs through the same handler as the default action.
                action.Execute = DefaultAction.Execute;

                var alert = new Alert(action);
                
                var list = new List<Alert>();
                list.Add(alert);
                CachedAlerts = list;
                return list;
            }
        }
    }
}
