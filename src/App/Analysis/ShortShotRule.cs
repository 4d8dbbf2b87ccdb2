/*
 * Assesses the risk of a short shot, where part of the mould is left unfilled. The indicator comes
 * from the voxel results' unfilled ratio through the band table, while alerting also needs at
 * least one of the mesh model's thin-wall voxel lists to pass the wall-thickness rule's coverage
 * test. Model, VoxelMeshResults and AnalysisInput are set separately: SetupDefaultAction
 * dereferences the model, and the alert test needs both the model and the mesh model. Alerts are
 * built once and cached, bundling an unfilled-regions highlight, an optional thin-wall highlight
 * and the default analysis actions.
 */
using System.Collections.Generic;
using Geometry;
using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;

namespace App.Analysis
{
    class ShortShotRule : GenericRule, IInjectionRule, IMeshSourcesConsumer
    {
        private MeshModel mMeshModel;
        private IVoxelMeshResults mVoxResults;
        private DataRanges mDataRanges = null;
        private IModel m_model;

        public ShortShotRule() : base(1.0)
        {
            DataRanges savedRanges;

            if (DataRangeManager.GetManager().TryGetRange(Id, out savedRanges))
                mDataRanges = savedRanges;
            else
                mDataRanges = CreateShortShotRanges();
        }

        public override void SetupDefaultAction()
        {
            RuleActionHandler ruleActionHandler = DefaultAction.Execute;
            
            // Reads m_model's members directly, so Model must be set before this runs; the saved
            // Execute handler is reattached to the new action.
            HighlightDetails highlightDetails = new HighlightDetails(m_model.FacetRep, m_model.Mesh, mVoxResults, m_model.Plastic);
            DefaultAction = new ShowAnalysisResultsAction(this, highlightDetails, VoxelResultType.ShortShot, Resources.ShortShot_rule, Resources.ShortShotDesc);
                                        
            DefaultAction.Execute = ruleActionHandler;
        }

        public override IModel Model
        {
            set { m_model = value; }
        }
        
        public override bool Run()
        {
            base.Run();

            // base.Run is always called; the result is true only once voxel results have been
            // supplied.
            return mVoxResults != null;
        }

        public override string Id
        {
            get { return RuleIds.ShortShot; }
        }
        
        public override string Name
        {
            get
            {
                return Resources.ShortShot_rule;
            }
        }
                
        public override string Description
        {
            get
            {
                return Resources.ShortShotDesc;
            }
        }
        
        public override string KeyFactor
        {
            get
            {
                return Resources.ShortShotKeyFactor;
            }
        }        

        public override uint IndicatorValue
        {
            get
            {
                if (mVoxResults == null)
                    return 0;

                // For example, a ratio of 3 falls between 0.1 and 5 and is scored 80.
                double val = mVoxResults.UnFilledRatio;
                return mDataRanges.GetIndicatorVal(val);
            }
        }

        public override bool DominantValue => true;

        public override bool HasAlerts
        {
            get
            {
                // A ratio in the lowest band (indicator 100) never alerts, whatever the wall
                // thickness.
                if (IndicatorValue >= 100)
                    return false;
                
                if (m_model == null || mMeshModel == null)
                    return false;
            
                // Any one of the three thin-wall sets passing the coverage test is enough; they
                // are checked as extreme, far-too and too thin, and the first hit returns.
                if (WallThicknessRule.ExceedsCoverageThreshold(mMeshModel.ExtremeThinVoxels, m_model.Mesh))
                    return true;

                if (WallThicknessRule.ExceedsCoverageThreshold(mMeshModel.FarTooThinVoxels, m_model.Mesh))
                    return true;

                if (WallThicknessRule.ExceedsCoverageThreshold(mMeshModel.TooThinVoxels, m_model.Mesh))
                    return true;

                return false;
            }
        }

        public override IList<Alert> Alerts
        {
            get
            {
                // HasAlerts is checked before the cache, so no list comes back while the alert
                // conditions fail, even if one was cached.
                if (!HasAlerts)
                    return null;

                if (HasCachedAlerts)
                    return CachedAlerts;

                if (m_model == null || mMeshModel == null)
                    return null;

                var alerts = new List<Alert>();

                // This highlight uses m_model.Results, whereas the default action and the trailing
                // analysis actions use the supplied voxel results.
                HighlightDetails highlightDetails = new HighlightDetails(m_model.FacetRep, m_model.Mesh, m_model.Results, m_model.Plastic);
                HighlightAction unfilledAction = new HighlightAction(this, Resources.ShortShot, highlightDetails, KryptonRes.Properties.Resources.ShortShot_Tip);

                // The unfilled-regions view is the alert's first action and runs through the
                // default action's handler.
                unfilledAction.ResultType = VoxelResultType.UnfilledRegions;
                unfilledAction.Execute = DefaultAction.Execute;

                var alert = new Alert(unfilledAction);
                var coordinates = new List<MeshCoord>();

                // Repeats the coverage tests from HasAlerts to decide whether to add the thin-wall
                // highlight.
                var hasRegions = WallThicknessRule.ExceedsCoverageThreshold(mMeshModel.ExtremeThinVoxels, m_model.Mesh);
                hasRegions |= WallThicknessRule.ExceedsCoverageThreshold(mMeshModel.FarTooThinVoxels, m_model.Mesh);
                hasRegions |= WallThicknessRule.ExceedsCoverageThreshold(mMeshModel.TooThinVoxels, m_model.Mesh);

                if (hasRegions)
                {
                    // Coordinates from each thin-wall set are appended in turn, skipping null or
                    // empty sets, so one highlight covers all three.
                    if (mMeshModel.ExtremeThinVoxels != null)
                        if (mMeshModel.ExtremeThinVoxels.Count > 0)
                            coordinates.AddRange(mMeshModel.ExtremeThinVoxels);

                    if (mMeshModel.FarTooThinVoxels != null && mMeshModel.FarTooThinVoxels.Count > 0)
                        coordinates.AddRange(mMeshModel.FarTooThinVoxels);

                    if (mMeshModel.TooThinVoxels != null)
                        if (mMeshModel.TooThinVoxels.Count > 0)
                            coordinates.AddRange(mMeshModel.TooThinVoxels);

                    // This highlight is built from the collected coordinates rather than only from
                    // the model.
                    HighlightDetails highlightDetails2 = new HighlightDetails(coordinates, m_model.FacetRep, m_model.Mesh, m_model.Results, m_model.Plastic, true);
                    HighlightAction showThinWallDetails = new HighlightAction(this, KryptonRes.Properties.Resources.ShowRegionsTooThin, highlightDetails2, KryptonRes.Properties.Resources.ShowRegionsTooThin_Tip);
                    showThinWallDetails.Execute = DefaultAction.Execute;
                    alert.AddAction(showThinWallDetails);
                }
                
                // The shared default analysis actions follow the highlights, and the one-alert
                // list is cached for later calls.
                var actions = CreateDefaultAnalysisActions(this, m_model.FacetRep, m_model.Mesh, mVoxResults, m_model.Plastic);
                alert.AddActions(actions);
                
                alerts.Add(alert);
                CachedAlerts = alerts;

                return alerts;
            }
        }

        public IVoxelMeshResults VoxelMeshResults
        {
            set { mVoxResults = value; }
        }

        public MeshModel AnalysisInput
        {
            set { mMeshModel = value; }
        }

        static public DataRanges CreateShortShotRanges()
        {
            DataRanges range = new DataRanges();
            // Lower unfilled ratios score higher: the bands 0–0.1, 0.1–5, 5–15 and 15–25 are
            // scored 100, 80, 60 and 40.
            range.Add(new DataRange(0.0, 0.1, 100));
            range.Add(new DataRange(0.1, 5, 80));
            range.Add(new DataRange(5, 15, 60));
            range.Add(new DataRange(15, 25, 40));
            range.Default = 20;
            
            return range;
        }
        
    }
}
