/*
 * Scores a part by the share of its surface voxels that the mesh analysis flagged as knife edges,
 * and turns a poor score into a highlight of the flagged geometry. The model arrives through Model
 * and the mesh result through AnalysisInput, and the two are set separately. ProblematicAreaRatio
 * reads both, and IndicatorValue maps that ratio through the range table. IsCriticalIndicator,
 * HasAlerts, SetupDefaultAction and Alerts all branch on that score. Both the default action and
 * the alert reuse the Execute handler already attached to DefaultAction.
 */
namespace App.Analysis {
    using System.Collections.Generic;
    using Krypton.Rules;
    using Geometry;

    using KR = KryptonRes.Properties.Resources;
    internal class KnifeEdgeRule : GenericRule, IMeshSourcesConsumer {
        /// <summary>
        /// Score table for the ratio: taken from DataRangeManager under this rule's Id when it has
        /// one, otherwise the built-in table from CreateKnifeEdgeRanges.
        /// </summary>
        private DataRanges dataRanges;
        private MeshModel meshModel;
        private Krypton.IModel model;
        public KnifeEdgeRule()
            : base(1.0) {
            DataRanges dataRanges;
            if (DataRangeManager.GetManager().TryGetRange(this.Id, out dataRanges)) {
                this.dataRanges = dataRanges;
            } else {
                this.dataRanges = CreateKnifeEdgeRanges();
            }
            // ShouldRun is cleared here, which the two cost rules in this document do not do.
            base.ShouldRun = false;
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
            // The current Execute handler is captured before DefaultAction is replaced and put
            // back at the end, so the attached handler survives the swap; DefaultAction must
            // therefore already exist when this is called.
            RuleActionHandler ruleActionHandler = this.DefaultAction.Execute;
            // A full score of 100 gets a dialog with a single NoKnifeEdge entry. A critical score
            // with mesh data gets a highlight of the flagged geometry. A critical score without
            // mesh data keeps the existing action.
            if (!this.IsCriticalIndicator) {
                var list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>(KR.NoKnifeEdge, null));
                var dialogActionDetails = new DialogActionDetails(this.Name, list, this.IndicatorValue);
                this.DefaultAction = new ShowDialogAction(this, dialogActionDetails, this.Name, this.Description);
            } else if (this.meshModel != null) {
                HighlightDetails highlightDetails = null;
                // Voxels take precedence over triangles; the voxel form passes an extra false
                // argument.
                if (this.meshModel.KnifeEdgeVoxels != null) {
                    highlightDetails = new HighlightDetails(this.meshModel.KnifeEdgeVoxels, this.model.FacetRep, this.model.Mesh, this.model.Results, this.model.Plastic, false);
                } else {
                    highlightDetails = new HighlightDetails(this.meshModel.KnifeEdgeTriangles, this.model.FacetRep, this.model.Mesh, this.model.Results, this.model.Plastic);
                }
                this.DefaultAction = new HighlightAction(this, this.Name, highlightDetails, this.Description) {
                    ResultType = VoxelResultType.SharpEdge
                };
            }
            this.DefaultAction.Execute = ruleActionHandler;
        }
        public override bool Run() {
            // The base result is discarded, so the rule counts as run only once mesh data has been
            // supplied.
            base.Run();
            return this.meshModel != null;
        }
        
        public override string Id => RuleIds.KnifeEdge;
        public override string Name => KR.KnifeEdge;
        public override string Description => KR.KnifeEdgeDesc;
        public override string KeyFactor => KR.KnifeEdgeKeyFactor;
        public double ProblematicAreaRatio {
            get {
                // Without mesh data or voxel data the ratio is 0, even when triangle data exists.
                if (this.meshModel == null) {
                    return 0.0;
                }
                if (this.meshModel.KnifeEdgeVoxels == null) {
                    return 0.0;
                }
                // Percentage of surface voxels flagged: 30 of 10000 gives 0.003, i.e. 0.3 %, which
                // is kept, while 1 of 20000 gives 0.005 %, which is not above the 0.01 cut-off and
                // is reported as 0.
                var sharpEdgeShare = this.meshModel.KnifeEdgeVoxels.Count / (double)this.model.Mesh.SurfaceVoxels;
                if (sharpEdgeShare * 100.0 > 0.01) {
                    return sharpEdgeShare * 100.0;
                }
                return 0.0;
            }
        }
        public override uint IndicatorValue {
            get {
                if (this.dataRanges == null) {
                    return 0u;
                }
                return this.dataRanges.GetIndicatorVal(this.ProblematicAreaRatio);
            }
        }
        /// <summary>
        /// Only a full score of 100 counts as non-critical.
        /// </summary>
        public bool IsCriticalIndicator => this.IndicatorValue < 100u;
        /// <summary>
        /// Built-in table: percentage bounds 0–1, 1–5, 5–15 and 15–25 carry scores 100, 80, 60 and
        /// 40, and Default is set to 20.
        /// </summary>
        public static DataRanges CreateKnifeEdgeRanges() {
            var dataRanges = new DataRanges();
            dataRanges.Add(new DataRange(0.0, 1.0, 100u));
            dataRanges.Add(new DataRange(1.0, 5.0, 80u));
            dataRanges.Add(new DataRange(5.0, 15.0, 60u));
            dataRanges.Add(new DataRange(15.0, 25.0, 40u));
            dataRanges.Default = 20u;
            return dataRanges;
        }
        public override bool HasAlerts {
            get {
                // An alert needs a model and mesh data with at least one of the voxel or triangle
                // sets, and even then only a critical score raises one.
                if (this.meshModel == null || (this.meshModel.KnifeEdgeTriangles == null && this.meshModel.KnifeEdgeVoxels == null) || this.model == null) {
                    return false;
                }
                return this.IsCriticalIndicator;
            }
        }
        public override IList<Alert> Alerts {
            get {
                if (!this.HasAlerts) {
                    return null;
                }
                // The alert list is built once and cached, and later reads return the cached list.
                if (this.HasCachedAlerts) {
                    return this.CachedAlerts;
                }
                // Repeats the HasAlerts null checks before the fields are dereferenced below.
                if (this.meshModel == null || (this.meshModel.KnifeEdgeTriangles == null && this.meshModel.KnifeEdgeVoxels == null) || this.model == null) {
                    return null;
                }
                var description = KR.RegionsProblematicForMouldDesign;
                var list = new List<Alert>();
                HighlightDetails highlightDetails = null;
                if (this.meshModel.KnifeEdgeVoxels != null) {
                    highlightDetails = new HighlightDetails(this.meshModel.KnifeEdgeVoxels, this.model.FacetRep, this.model.Mesh, this.model.Results, this.model.Plastic, false);
                } else {
                    highlightDetails = new HighlightDetails(this.meshModel.KnifeEdgeTriangles, this.model.FacetRep, this.model.Mesh, this.model.Results, this.model.Plastic);
                }
                HighlightAction highlightAction = new HighlightAction(this, KR.KnifeEdge, highlightDetails, description) {
                    ResultType = VoxelResultType.SharpEdge
                };
                // The alert runs the same handler as DefaultAction, so DefaultAction must be set
                // before Alerts is first built.
                highlightAction.Execute = this.DefaultAction.Execute;
                Alert alert = new Alert(highlightAction);
                list.Add(alert);
                this.CachedAlerts = list;
                return list;
            }
        }
        /// <summary>
        /// Mesh analysis result; until it is set, Run returns false, the ratio is 0 and no alerts
        /// are raised.
        /// </summary>
        public MeshModel AnalysisInput {
            set {
                this.meshModel = value;
            }
        }
    }
}
