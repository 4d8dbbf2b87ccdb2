/*
 * Estimates the material cost of one shot from part volume, the number of injection locations and
 * the plastic's density and price. It then scores that cost through a range table and raises a
 * dialog alert when the score is low. Run computes and stores the cost. IndicatorValue, HasAlerts,
 * Alerts and SetupDefaultAction all read the stored value, so they reflect the last successful
 * Run. GetCostDetails adds coarse size and raw-cost bands for the dialog.
 */
namespace App.Analysis {
    using System.Collections.Generic;
    using Krypton.Rules;

    using KR = KryptonRes.Properties.Resources;
    internal class MaterialCostRule : GenericRule {
        /// <summary>
        /// Score table from DataRangeManager under this rule's Id if present, otherwise from
        /// CreateMaterialRanges.
        /// </summary>
        private DataRanges dataRanges;
        private Krypton.IModel model;
        private double materialCost;
        public MaterialCostRule()
            : base(1.0) {
            DataRanges dataRanges;
            if (DataRangeManager.GetManager().TryGetRange(this.Id, out dataRanges)) {
                this.dataRanges = dataRanges;
                return;
            }
            this.dataRanges = CreateMaterialRanges();
        }
        /// <summary>
        /// Built-in cost bands 0–0.5, 0.5–1, 1–2 and 2–5 carry scores 100, 80, 60 and 40, and
        /// Default is set to 20.
        /// </summary>
        public static DataRanges CreateMaterialRanges() {
            var dataRanges = new DataRanges();
            dataRanges.Add(new DataRange(0.0, 0.5, 100u));
            dataRanges.Add(new DataRange(0.5, 1.0, 80u));
            dataRanges.Add(new DataRange(1.0, 2.0, 60u));
            dataRanges.Add(new DataRange(2.0, 5.0, 40u));
            dataRanges.Default = 20u;
            return dataRanges;
        }
        public override Krypton.IModel Model {
            set {
                this.model = value;
            }
        }

        /// <summary>
        /// Sets up the <see cref="T:Krypton.Rules.RuleAction" /> that is run when the user clicks the action for this rule
        /// </summary>
        public override void SetupDefaultAction() {
            // Keeps the existing Execute handler across the replacement of DefaultAction, which
            // must already exist.
            var ruleActionHandler = this.DefaultAction.Execute;
            var dialogActionDetails = new DialogActionDetails(this.Name, this.GetCostDetails(), this.IndicatorValue);
            this.DefaultAction = new ShowDialogAction(this, dialogActionDetails, this.Name, this.Description);
            this.DefaultAction.Execute = ruleActionHandler;
        }

        public override bool Run() {
            // Missing model data, or a volume, price or density that is not positive, leaves
            // materialCost at its previous value and reports the rule as not run.
            if (this.model == null || this.model.Attribs == null || this.model.Attribs.Volume <= 0.0) {
                return false;
            }
            if (this.model.Plastic == null || (this.model.Plastic.Cost <= 0.0 || this.model.Plastic.SolidDensity <= 0.0)) {
                return false;
            }
            // Each injection location adds 10 % to the volume. With volume 0.0002, 2 locations and
            // density 1000, the shot mass is 0.0002 × 1.2 × 1000 = 0.24, and a price of 2.0 makes
            // materialCost 0.48.
            var shotMass = this.model.Attribs.Volume * (1.0 + 0.1 * this.model.NumberOfInjectionLocations) * this.model.Plastic.SolidDensity;
            this.materialCost = this.model.Plastic.Cost * shotMass;
            return base.Run();
        }
        public override string Name => KR.MaterialCost;
        public override string Id => RuleIds.MaterialCost;
        public override string Description => KR.MaterialCostDesc;
        public override string KeyFactor => KR.MaterialCostKeyFactor;
        public override uint IndicatorValue {
            get {
                if (this.dataRanges == null) {
                    return 0u;
                }
                return this.dataRanges.GetIndicatorVal(this.materialCost);
            }
        }
        /// <summary>
        /// Reads model.Attribs and model.Plastic without null checks, so both must be set when it
        /// is called. Each chain picks the first threshold the value is below and otherwise falls
        /// back to VeryLarge or VeryHigh: volume 0.0003 lands in Med, and a price of 2.7 also lands
        /// in Med.
        /// </summary>
        private List<KeyValuePair<string, string>> GetCostDetails() {
            var list = new List<KeyValuePair<string, string>>();
            string sizeBand = KR.VeryLarge;
            if (this.model.Attribs.Volume < 0.000125) {
                sizeBand = KR.VerySmall;
            } else if (this.model.Attribs.Volume < 0.00025) {
                sizeBand = KR.Small;
            } else if (this.model.Attribs.Volume < 0.0005) {
                sizeBand = KR.Med;
            } else if (this.model.Attribs.Volume < 0.001) {
                sizeBand = KR.Large;
            }
            list.Add(new KeyValuePair<string, string>(KR.PartSize, sizeBand));
            string costBand = KR.VeryHigh;
            if (this.model.Plastic.Cost < 2.0) {
                costBand = KR.VeryLow;
            } else if (this.model.Plastic.Cost < 2.5) {
                costBand = KR.Low;
            } else if (this.model.Plastic.Cost < 3.0) {
                costBand = KR.Med;
            } else if (this.model.Plastic.Cost < 4.0) {
                costBand = KR.High;
            }
            list.Add(new KeyValuePair<string, string>(KR.RawCost, costBand));
            return list;
        }
        public override bool HasAlerts {
            get {
                // Only scores of 40 or less raise an alert.
                return this.IndicatorValue <= 40u;
            }
        }
        public override IList<Alert> Alerts {
            get {
                if (!this.HasAlerts) {
                    return null;
                }
                // Built once and cached. The alert dialog shares DefaultAction's Execute handler,
                // so DefaultAction must exist first.
                if (this.HasCachedAlerts) {
                    return this.CachedAlerts;
                }
                var dialogActionDetails = new DialogActionDetails(this.Name, this.GetCostDetails(), this.IndicatorValue);
                RuleAction ruleAction = new ShowDialogAction(this, dialogActionDetails, KR.MaterialCostAction_High, KR.MaterialCostTip_High);
                ruleAction.Execute = this.DefaultAction.Execute;
                var list = new List<Alert>();
                list.Add(new Alert(ruleAction));
                this.CachedAlerts = list;
                return list;
            }
        }
    }
}
