/*
 * Abstract base for analysis rules that keeps the state shared by every rule: a weight and an
 * on/off flag held together in one RatioParameter, a cache of alerts, and a default action. Run
 * clears the alert cache so subclasses can fill it again through CachedAlerts. The static helper
 * builds the standard pair of analysis actions for a rule, and both actions reuse the Execute
 * delegate of that rule's DefaultAction.
 */
using System;
using System.Collections.Generic;

using App.Analysis;
using Geometry;
using KryptonRes.Properties;

namespace Krypton.Rules
{
    public abstract class GenericRule : IModelRule, IRuleBase
    {
        #region Constructor

        /// <summary>
        /// Weight and ShouldRun both read and write this one RatioParameter, so the ratio and the
        /// enabled flag always travel together.
        /// </summary>
        public GenericRule(double aWeight)
        {
            m_Weight = new RatioParameter(aWeight);
        }
        #endregion

        #region IRuleBase Members
        
        public abstract IModel Model
        {
            set;
        }

        public virtual double Weight
        {
            get
            {
                return m_Weight.Ratio;
            }
            set
            {
                m_Weight.Ratio = value;
            }
        }

        public virtual bool ShouldRun
        {
            get
            {
                return m_Weight.Enabled;
            }
            set
            {
                m_Weight.Enabled = value;
            }
        }

        public abstract String Name
        {
            get;
        }

        public abstract String Id
        {
            get;
        }

        public abstract string Description
        {
            get;
        }

        public abstract string KeyFactor
        {
            get;
        }

        public virtual void SetupDefaultAction()
        {
            //no op
        }

        /// <summary>
        /// SetupDefaultAction runs first so subclasses can set DefaultAction before analysis, then
        /// the cache is reset; HasCachedAlerts stays false until a subclass stores a new list, and
        /// an override that skips base.Run keeps old alerts.
        /// </summary>
        public virtual bool Run()
        {
            SetupDefaultAction();
            m_CachedAlerts = null;
            return true;
        }

        public abstract uint IndicatorValue
        {
            get;
        }

        public abstract IList<Alert> Alerts
        {
            get;
        }

        public abstract bool HasAlerts
        {
            get;
        }

        /// <summary>
        /// Null means alerts have not been computed since the last Run; an empty list still counts
        /// as cached.
        /// </summary>
        protected bool HasCachedAlerts
        {
            get
            {
                return m_CachedAlerts != null;
            }
        }

        protected IList<Alert> CachedAlerts
        {
            get
            {
                return m_CachedAlerts;
            }
            set
            {
                m_CachedAlerts = value;
            }
        }

        public RuleAction DefaultAction
        {
            get { return m_DefaultAction; }
            set { m_DefaultAction = value; }
        }

        /// <summary>
        /// aRule.DefaultAction must already be set, because its Execute is read for both actions;
        /// the list comes back in a fixed order, adjust action first and animation second.
        /// </summary>
        public static IList<RuleAction> CreateDefaultAnalysisActions(IRuleBase aRule, FacetedRep aFacetRep, 
            IVoxelMesh aMesh, IVoxelMeshResults aResults, Material.Plastic aPlastic)
        {
            List<RuleAction> actions = new List<RuleAction>();

            AdjustInjectionLocationsAction adjustLocationsAction = new AdjustInjectionLocationsAction(aRule, 
                Resources.AdjustInjectionLocationAction, 
                Resources.AdjustInjectionLocation_Tip);
            adjustLocationsAction.Execute = aRule.DefaultAction.Execute;
            actions.Add(adjustLocationsAction);

            // Geometry, mesh, results and plastic are bundled so the animation can show the Fill
            // result on the part.
            HighlightDetails details = new HighlightDetails(aFacetRep, aMesh, aResults, aPlastic);
            AnimationAction animationAction = new AnimationAction(aRule, details, VoxelResultType.Fill,
                Resources.Animation,
                Resources.Animation_Tip);
            animationAction.Execute = aRule.DefaultAction.Execute;
            actions.Add(animationAction);

            return actions;
        }
        #endregion


        #region Private Member Variables

        RatioParameter m_Weight;
        IList<Alert> m_CachedAlerts;
        RuleAction m_DefaultAction;

        #endregion

        #region Methods

        /// <summary>
        /// The base returns false; a subclass overrides this to report true.
        /// </summary>
        public virtual bool DominantValue 
        {
 	        get
            {
                return false;
            }
        }
        #endregion
    }


}
