/*
 * Scores a part's carbon footprint and raises an alert when the score is low. After a model is
 * supplied through Model, Run multiplies the plastic's CO2 factor by the part's volume and solid
 * density, then IsValid formats that footprint as a detail pair and defers to the base rule's Run.
 * IndicatorValue maps the stored footprint through the data ranges to a score. SetupDefaultAction
 * and Alerts both show that single detail in a dialog, so they reflect whatever Run last computed.
 */
namespace App.Analysis
{
     using Krypton.Rules;
    using KryptonRes.Properties;
    using System.Collections.Generic;

    internal class CarbonFootprintRule : GenericRule, IValidatable
    {

        private Krypton.IModel mModel;
        private DataRanges mDataRanges;
        private double mCarbonFootprint;
        private KeyValuePair<string, string> mFootprintDetail;

        public CarbonFootprintRule()
            : base(1)
        {
            DataRanges ranges;

            // Ranges registered under this rule's Id take precedence; the built-in table from
            // CreateDataRanges is used only when none is registered.
            if (DataRangeManager.GetManager().TryGetRange(Id, out ranges))
            {
                mDataRanges = ranges;
            }
            else
            {
                mDataRanges = CreateDataRanges();
            }
        }

        public override void SetupDefaultAction()
        {
            // The existing Execute handler is captured before DefaultAction is replaced, then
            // reattached, so the new dialog action keeps the same behaviour.
            RuleActionHandler execute = base.DefaultAction.Execute;

            List<KeyValuePair<string, string>> detailsList = new List<KeyValuePair<string, string>>();
            // mFootprintDetail is only filled in by IsValid, so calling this before a successful
            // Run yields a default pair.
            detailsList.Add(mFootprintDetail);

            var details = new DialogActionDetails(Name, detailsList, IndicatorValue);
            DefaultAction = new ShowDialogAction(this, details, Name, Description);
            DefaultAction.Execute = execute;
        }

        public override bool Run()
        {
            // Returns false without touching the stored footprint, so IndicatorValue keeps scoring
            // any earlier result.
            if (mModel == null ||
                mModel.Plastic == null ||
                mModel.Attribs == null)
            {
                return false;
            }

            // A zero or negative factor, volume or density would give a meaningless footprint, so
            // the rule does not run.
            if (mModel.Plastic.CO2 <= 0 ||
                (mModel.Attribs.Volume <= 0 ||
                 mModel.Plastic.SolidDensity <= 0))
            {
                return false;
            }

            // Example: CO2 2.5, volume 0.0004 and density 1000 give 2.5 × 0.0004 × 1000 = 1.0,
            // which falls in the 0.75 to 1.25 band.
            mCarbonFootprint = mModel.Plastic.CO2 *
                                                mModel.Attribs.Volume *
                                                mModel.Plastic.SolidDensity;

            return IsValid();
        }

        public bool IsValid()
        {
            if (mModel == null)
            {
                return false;
            }

            // The detail is rebuilt before the base Run so that anything the base reads sees the
            // current footprint.
            mFootprintDetail = CreateFootprintDetail();
            return base.Run();
        }

        public override string Name
        {
            get
            {
                return KryptonRes.Properties.Resources.CarbonFootprint;
            }
        }

        public override string Id
        {
            get
            {
                return RuleIds.CarbonFootprint;
            }
        }

        public override string Description
        {
            get
            {
                return KryptonRes.Properties.Resources.CarbonFootprintDesc;
            }
        }

        public override string KeyFactor
        {
            get
            {
                return KryptonRes.Properties.Resources.CarbonFootprintKeyFactor;
            }
        }

        public static DataRanges CreateDataRanges()
        {
            DataRanges ranges = new DataRanges();

            // Four bands are listed with their scores, which fall as the footprint grows.
            ranges.Add(new DataRange(0, 0.5, 100));
            ranges.Add(new DataRange(0.5, 0.75, 80));
            ranges.Add(new DataRange(0.75, 1.25, 60));
            ranges.Add(new DataRange(1.25, 2, 40));

            // Default is 20, which is below the alert threshold of 40 in HasAlerts.
            ranges.Default = 20;

            return ranges;
        }

        public override uint IndicatorValue
        {
            // With no ranges the score is 0, which is at or below 40, so HasAlerts reports an
            // alert.
            get { return (mDataRanges == null) ? 0 : mDataRanges.GetIndicatorVal(mCarbonFootprint); }
        }

        private KeyValuePair<string, string> CreateFootprintDetail()
        {
            // The unit label follows the model's implied unit system, matching the system passed
            // to SIToMass below.
            string units = (mModel.ImpliedUnitSystem ==
                Geometry.UnitSystem.Imperial) ? KryptonRes.Properties.Resources.WeightUnit_Imp
                                    : KryptonRes.Properties.Resources.WeightUnit_Met;

            string val = Geometry.Unit.SIToMass(mCarbonFootprint, mModel.ImpliedUnitSystem).ToString(StringResources.DecryptString(7422));
            val = string.Format(KryptonRes.Properties.Resources.UnitsOfCO2, val, units);

            return new KeyValuePair<string, string>(KryptonRes.Properties.Resources.PartCarbonFootprint, val);
        }

        /// <summary>
        /// An alert is raised when the indicator value is 40 or lower.
        /// </summary>
        public override bool HasAlerts
        {
            get
            {
                if (IndicatorValue <= 40)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a single alert holding a "ShowDialogAction" with the carbon footprint
        /// details; the action runs the default action's handler. The result is cached.
        /// </summary>
        public override IList<Alert> Alerts
        {
            get
            {
                if (!HasAlerts)
                {
                    return null;
                }

                // Once a list has been cached it is returned as is, even if the footprint has
                // since changed.
                if (HasCachedAlerts)
                {
                    return CachedAlerts;
                }

                List<KeyValuePair<string, string>> detailsList = new List<KeyValuePair<string, string>>();

                //Create the details and the action.
                detailsList.Add(mFootprintDetail);

                var details = new DialogActionDetails(Name, detailsList, IndicatorValue);
                var dialogAction = new ShowDialogAction(this, details, KryptonRes.Properties.Resources.CarbonFootprintAction_High, KryptonRes.Properties.Resources.CarbonFootprintTip_High);

                // DefaultAction must already be set here; the alert's action reuses its handler.
                dialogAction.Execute = DefaultAction.Execute;

                var list = new List<Alert>();
                list.Add(new Alert(dialogAction));
                CachedAlerts = list;

                return list;
            }
        }

        /// <summary>
        /// Receives a new or updated model to work with.
        /// </summary>
        public override Krypton.IModel Model
        {
            set
            {
                mModel = value;
            }
        }
    }
}
