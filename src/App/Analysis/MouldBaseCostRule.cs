/*
 * Estimates the cost of a mould base from three inputs: the part's height along the pull
 * direction, its projected area across that direction and a capped complexity score. It then
 * scores that cost through a range table and raises a dialog alert when the score is low. The
 * model and the mesh analysis result are set separately. Run needs both, computes the cost and
 * stores it for IndicatorValue, HasAlerts, Alerts and SetupDefaultAction. PartHeight,
 * ProjectedArea and the undercut complexity choose their bounding-box dimensions or undercut
 * percentage by the mesh's pull direction.
 */
namespace App.Analysis {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Krypton.Rules;

    using KR = KryptonRes.Properties.Resources;
    using Geometry;

    using Krypton;

    internal class MouldBaseCostRule : GenericRule, IMeshSourcesConsumer {
        /// <summary>
        /// Weights for the cost formula in Run: cost = 20000 × height + 500000 × area + 2500 ×
        /// complexity + 6000.
        /// </summary>
        private const double HeightCostFactor = 20000.0;
        private const double AreaCostFactor = 500000.0;
        private const double ComplexityCostFactor = 2500.0;
        private const double BaseCost = 6000.0;
        /// <summary>
        /// Lower bounds of undercut complexity levels 1, 2 and 3; anything below 1 percent scores
        /// 0.
        /// </summary>
        private const double LowUndercutPercent = 1.0;
        private const double MediumUndercutPercent = 15.0;
        private const double HighUndercutPercent = 30.0;
        /// <summary>
        /// Lower bounds of facet complexity levels 1, 2 and 3; fewer than 5000 facets scores 0.
        /// </summary>
        private const int LowFacetCount = 5000;
        private const int MediumFacetCount = 10000;
        private const int HighFacetCount = 20000;
        /// <summary>
        /// Set only by a successful Run; until the first one it is 0.
        /// </summary>
        private double mouldBaseCost;
        private Krypton.IModel model;
        private MeshModel meshModel;
        /// <summary>
        /// From DataRangeManager under this rule's Id if present, otherwise from
        /// CreateMouldBaseRanges.
        /// </summary>
        private DataRanges dataRanges;
        public MouldBaseCostRule()
            : base(1.0) {
            DataRanges dataRanges;
            if (DataRangeManager.GetManager().TryGetRange(this.Id, out dataRanges)) {
                this.dataRanges = dataRanges;
                return;
            }
            this.dataRanges = CreateMouldBaseRanges();
        }
        /// <summary>
        /// Built-in cost bands 0–30000, 30000–60000, 60000–100000 and 100000–150000 carry scores
        /// 100, 80, 60 and 40, and Default is set to 20.
        /// </summary>
        public static DataRanges CreateMouldBaseRanges() {
            var dataRanges = new DataRanges();
            dataRanges.Add(new DataRange(0.0, 30000.0, 100u));
            dataRanges.Add(new DataRange(30000.0, 60000.0, 80u));
            dataRanges.Add(new DataRange(60000.0, 100000.0, 60u));
            dataRanges.Add(new DataRange(100000.0, 150000.0, 40u));
            dataRanges.Default = 20u;
            return dataRanges;
        }
        public override IModel Model {
            set {
                this.model = value;
            }
        }
        public MeshModel AnalysisInput {
            set {
                this.meshModel = value;
            }
        }
        public override string Name => KR.MouldBaseCost;
        public override string Id => RuleIds.MouldBaseCost;
        public override string Description => KR.MouldBaseCostDesc;
        public override string KeyFactor => KR.MouldBaseCostKeyFactor;
        private uint UndercutComplexity {
            get {
                double undercutPercent = 0.0;
                // Takes the undercut percentage for the pull axis; any other direction leaves it
                // at 0, which gives level 0.
                switch (this.meshModel.PullDirection) {
                    case Axis.X:
                        undercutPercent = this.meshModel.XUndercutPercent;
                        break;
                    case Axis.Y:
                        undercutPercent = this.meshModel.YUndercutPercent;
                        break;
                    case Axis.Z:
                        undercutPercent = this.meshModel.ZUndercutPercent;
                        break;
                }
                if (undercutPercent < LowUndercutPercent) {
                    return 0u;
                }
                if (undercutPercent < MediumUndercutPercent) {
                    return 1u;
                }
                if (undercutPercent < HighUndercutPercent) {
                    return 2u;
                }
                return 3u;
            }
        }
        private uint FacetComplexity {
            get {
                if (this.model.FacetRep.FacetsCount < LowFacetCount) {
                    return 0u;
                }
                if (this.model.FacetRep.FacetsCount < MediumFacetCount) {
                    return 1u;
                }
                if (this.model.FacetRep.FacetsCount < HighFacetCount) {
                    return 2u;
                }
                return 3u;
            }
        }
        /// <summary>
        /// Each part ranges from 0 to 3, so their sum can reach 6 and is capped at 4: undercut
        /// level 3 plus facet level 2 gives 4, not 5.
        /// </summary>
        private uint Complexity => Math.Min(4u, this.UndercutComplexity + this.FacetComplexity);
        public override void SetupDefaultAction() {
            // Keeps the existing Execute handler across the replacement of DefaultAction, which
            // must already exist.
            var ruleActionHandler = this.DefaultAction.Execute;
            var dialogActionDetails = new DialogActionDetails(this.Name, this.GetCostDetails(), this.IndicatorValue);
            this.DefaultAction = new ShowDialogAction(this, dialogActionDetails, this.Name, this.Description);
            this.DefaultAction.Execute = ruleActionHandler;
        }

        private double PartHeight {
            get {
                // Height is the bounding-box dimension along the pull axis: Width for X, Height
                // for Y, and Depth for Z or any other direction.
                switch (this.meshModel.PullDirection) {
                    case Axis.X:
                        return this.model.Attribs.BoundingBox.Width;
                    case Axis.Y:
                        return this.model.Attribs.BoundingBox.Height;
                    case Axis.Z:
                        return this.model.Attribs.BoundingBox.Depth;
                    default:
                        return this.model.Attribs.BoundingBox.Depth;
                }
            }
        }
        private double ProjectedArea {
            get {
                // Area is the product of the two bounding-box dimensions other than the pull axis;
                // any other direction is treated like Z.
                switch (this.meshModel.PullDirection) {
                    case Axis.X:
                        return this.model.Attribs.BoundingBox.Height * this.model.Attribs.BoundingBox.Depth;
                    case Axis.Y:
                        return this.model.Attribs.BoundingBox.Width * this.model.Attribs.BoundingBox.Depth;
                    case Axis.Z:
                        return this.model.Attribs.BoundingBox.Width * this.model.Attribs.BoundingBox.Height;
                    default:
                        return this.model.Attribs.BoundingBox.Width * this.model.Attribs.BoundingBox.Height;
                }
            }
        }
        public override bool Run() {
            // Every reference the cost properties dereference is checked first, and failing any
            // check leaves mouldBaseCost unchanged.
            if (this.meshModel == null || (this.model == null || this.model.Attribs == null || this.model.Attribs.BoundingBox == null || this.model.FacetRep == null)) {
                return false;
            }
            // Example with pull along Z, a box of 0.2 × 0.1 × 0.05, a Z undercut of 10 % (level 1)
            // and 12000 facets (level 2): 20000 × 0.05 + 500000 × 0.02 + 2500 × 3 + 6000 = 1000 +
            // 10000 + 7500 + 6000 = 24500.
            this.mouldBaseCost = HeightCostFactor * this.PartHeight + AreaCostFactor * this.ProjectedArea + ComplexityCostFactor * this.Complexity + BaseCost;
            return base.Run();
        }
        public override uint IndicatorValue {
            get {
                if (this.dataRanges == null) {
                    return 0u;
                }
                return this.dataRanges.GetIndicatorVal(this.mouldBaseCost);
            }
        }
        /// <summary>
        /// Uses meshModel and model without checks, so Run's preconditions must hold when it is
        /// called. With the example from Run, height 0.05 is not below 0.05 and lands in Small,
        /// area 0.02 lands in VerySmall and complexity 3 in High.
        /// </summary>
        private List<KeyValuePair<string, string>> GetCostDetails() {
            var list = new List<KeyValuePair<string, string>>();
            string heightBand = KR.VeryLarge;
            double partHeight = this.PartHeight;
            if (partHeight < 0.05) {
                heightBand = KR.VerySmall;
            } else if (partHeight < 0.1) {
                heightBand = KR.Small;
            } else if (partHeight < 0.2) {
                heightBand = KR.Med;
            } else if (partHeight < 0.4) {
                heightBand = KR.Large;
            }
            list.Add(new KeyValuePair<string, string>(KR.PartHeight, heightBand));
            string areaBand = KR.VeryLarge;
            double projectedArea = this.ProjectedArea;
            if (projectedArea < 0.025) {
                areaBand = KR.VerySmall;
            } else if (projectedArea < 0.05) {
                areaBand = KR.Small;
            } else if (projectedArea < 0.1) {
                areaBand = KR.Med;
            } else if (projectedArea < 0.2) {
                areaBand = KR.Large;
            }
            list.Add(new KeyValuePair<string, string>(KR.PartProjectedArea, areaBand));
            string complexityBand = KR.Med;
            // The cap in Complexity keeps the value within 0–4, and each of those values has a
            // case.
            switch (this.Complexity) {
                case 0u:
                    complexityBand = KR.VeryLow;
                    break;
                case 1u:
                    complexityBand = KR.Low;
                    break;
                case 2u:
                    complexityBand = KR.Med;
                    break;
                case 3u:
                    complexityBand = KR.High;
                    break;
                case 4u:
                    complexityBand = KR.VeryHigh;
                    break;
            }
            list.Add(new KeyValuePair<string, string>(KR.PartComplexity, complexityBand));
            return list;
        }
        /// <summary>
        /// Only scores of 40 or less raise an alert.
        /// </summary>
        public override bool HasAlerts => this.IndicatorValue <= 40u;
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
                RuleAction ruleAction = new ShowDialogAction(this, dialogActionDetails, KR.MouldBaseCostAction_High, KR.MouldBaseCostTip_High);
                ruleAction.Execute = this.DefaultAction.Execute;
                var list = new List<Alert>();
                list.Add(new Alert(ruleAction));
                this.CachedAlerts = list;
                return list;
            }
        }
    }
}
