/*
 * Rates how much of a part has low draft along its pull direction, using a mesh model set through
 * AnalysisInput and a part model set through Model. The low-draft percentage for the pull axis is
 * mapped through a range table to an indicator value, which decides whether alerts exist and which
 * tip they carry. Alerts reads DefaultAction.Execute, so a default action has to exist by then, as
 * SetupDefaultAction provides.
 */
using System;
using System.Collections.Generic;

using Geometry;

using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;

namespace App.Analysis
{
    class DraftAngleRule : GenericRule, IMeshSourcesConsumer
    {
        #region Constructor

        /// <summary>
        /// Uses a range table registered for this rule's Id with the range manager, falling back to
        /// CreateDraftRanges.
        /// </summary>
        public DraftAngleRule()
            : base(1.0d)
        {
            DataRanges Ranges;
            if (DataRangeManager.GetManager().TryGetRange(Id, out Ranges))
            {
                m_Ranges = Ranges;
            }
            else
            {
                m_Ranges = CreateDraftRanges();
            }
        }

        #endregion

        #region Attributes

        public override Krypton.IModel Model
        {
            set { m_Model = value; }
        }

        /// <summary>
        /// Replaces the default action to match the current result but keeps its Execute handler,
        /// so whatever was attached to run actions still runs. With no mesh model, LowDraftPercent
        /// is 0 and the no-draft dialog is chosen.
        /// </summary>
        public override void SetupDefaultAction()
        {
            //store the defaultaction for the future
            RuleActionHandler Handler = DefaultAction.Execute;

            //only highlight if a problem exists
            if (!HasLowDraft)
            {
                List<KeyValuePair<String, String>> Values = new List<KeyValuePair<string, string>>();
                Values.Add(new KeyValuePair<string, string>(Resources.NoDraftAngles, string.Empty));
                
                DialogActionDetails Details = new DialogActionDetails(this.Name, Values, this.IndicatorValue);
                DefaultAction = new ShowDialogAction(this, Details, this.Name, Resources.DraftAngleDesc);
            }
            else
            {
                // This branch also reads the part model, so Model must have been set.
                HighlightDetails Details = new HighlightDetails(m_MeshModel.LowDraftTriangles, m_Model.FacetRep, m_Model.Mesh,  m_Model.Results, m_Model.Plastic);
                DefaultAction = new HighlightAction(this, this.Name, Details, Resources.DraftAngleDesc);
            }
            
            //restore the stored
            DefaultAction.Execute = Handler;
        }

        /// <summary>
        /// Succeeds only when a mesh model was supplied through AnalysisInput.
        /// </summary>
        public override bool Run()
        {
            base.Run();

            return m_MeshModel != null;
        }

        #endregion
        #region IRule Members

        public override string Id
        {
            get
            {
                return RuleIds.DraftAngle;
            }
        }

        public override string Name
        {
            get
            {
                return Resources.DraftAngle;
            }
        }

        public override string Description
        {
            get
            {
                return Resources.DraftAngleDesc;
            }
        }

        public override string KeyFactor
        {
            get
            {
                return Resources.DraftAngleKeyFactor;
            }
        }

        public double LowDraftPercent
        {
            get 
            {
                if (m_MeshModel == null)
                {
                    return 0.0d;
                }

                double Percent = 0.0d;

                // Only the axis the mesh model reports as pull direction counts; any other value
                // leaves 0.
                switch (m_MeshModel.PullDirection)
                {
                    case Axis.X:
                        Percent = m_MeshModel.XLowDraftPercent;
                        break;
                    case Axis.Y:
                        Percent = m_MeshModel.YLowDraftPercent;
                        break;
                    case Axis.Z:
                        Percent = m_MeshModel.ZLowDraftPercent;
                        break;
                }
                return Percent;
            }
        }

        public override uint IndicatorValue
        {
            get 
            {
                // Without a range table the indicator is 0.
                if (m_Ranges == null) return 0;
                return m_Ranges.GetIndicatorVal(this.LowDraftPercent);
            }
        }
        #endregion

        #region Private Methods

        public bool HasLowDraft
        {
            get 
            {
                // Strictly above 0.1, so exactly 0.1 counts as no low draft.
                return this.LowDraftPercent > 0.1;
            }
        }

        #endregion

        #region IRuleBase Members


        public override bool HasAlerts
        {
            get
            {
                // An indicator of 100 or more means no alert, as does any missing input.
                if (IndicatorValue >= 100)
                {
                    return false;
                }

                else if ((m_MeshModel == null) || (m_MeshModel.LowDraftTriangles == null) || (m_Model == null))
                {
                    return false;
                }

                return true;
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

                // Built once, then returned from the cache for as long as the base reports it
                // cached.
                if (HasCachedAlerts)
                {
                    return this.CachedAlerts;
                }

                if ((m_MeshModel == null) || (m_MeshModel.LowDraftTriangles == null) || (m_Model == null))
                {
                    return null;
                }

                
                String Tip;

                uint i = IndicatorValue;

                // 80 or more picks the Low tip, 60 to 79 the Mid tip, anything lower the High tip;
                // e.g. 60 gives Mid and 40 gives High.
                if (i >= 80)
                {
                    Tip = Resources.DraftAngleTip_Low;
                }
                else if (i >= 60)
                {
                    Tip = Resources.DraftAngleTip_Mid;
                }
                else
                {
                    Tip = Resources.DraftAngleTip_High;
                }
                

                List<Alert> Alerts = new List<Alert>();

                HighlightDetails Details = new HighlightDetails(m_MeshModel.LowDraftTriangles, m_Model.FacetRep, m_Model.Mesh, m_Model.Results, m_Model.Plastic);
                HighlightAction Action = new HighlightAction(this, this.Name, Details, Tip);
                // Copies the default action's handler, so the alert runs the same way as the
                // default action.
                Action.Execute = DefaultAction.Execute;

                Alert DraftAngle = new Alert(Action);
                Alerts.Add(DraftAngle);

                CachedAlerts = Alerts;

                return Alerts;
            }
        }

        public MeshModel AnalysisInput
        {
            set { m_MeshModel = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fallback table for when the range manager holds none for this rule: four bands plus a
        /// Default for values outside them.
        /// </summary>
        public static DataRanges CreateDraftRanges()
        {
            DataRanges Range = new DataRanges();

            Range.Add(new DataRange(0, 1.0, 100));
            Range.Add(new DataRange(1, 5, 80));
            Range.Add(new DataRange(5, 15, 60));
            Range.Add(new DataRange(15, 25, 40));
            //add undefined
            Range.Default = 20;

            return Range;
        }

        #endregion

        #region Member Variables

        private MeshModel m_MeshModel;
        private DataRanges m_Ranges;
        private IModel m_Model;

        #endregion
    }
}
