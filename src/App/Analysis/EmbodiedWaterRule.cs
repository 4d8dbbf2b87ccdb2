/*
 * Computes a part's embodied water as a rule. Run multiplies the plastic's water figure by the
 * part's mass (volume times solid density). IsValid turns the result into a unit-aware message
 * before returning the base rule's result. The score comes from DataRanges looked up in
 * DataRangeManager or built by CreateWaterRanges. The default dialog action and the alert reuse
 * that score and message, so Run must come before SetupDefaultAction or Alerts.
 */
using System;
using System.Collections.Generic;

using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;
using Material;

using Geometry;

namespace App.Analysis
{
    class EmbodiedWaterRule : GenericRule, IValidatable
    {
        #region Constructor

        public EmbodiedWaterRule()
            : base(1.0d)
        {
            DataRanges Ranges;
            // Ranges registered under this rule's Id take precedence over the built-in defaults.
            if (DataRangeManager.GetManager().TryGetRange(Id, out Ranges))
            {
                m_Ranges = Ranges;
            }
            else
            {
                m_Ranges = CreateWaterRanges();
            }
        }

        #endregion

        #region IRuleBase Members

        public override IModel Model
        {
            set { m_Model = value; }
        }

        /// <summary>
        /// DefaultAction must already exist, because its Execute handler is kept and restored onto
        /// the new dialog action; only the details shown change.
        /// </summary>
        public override void SetupDefaultAction()
        {
            //store the defaultaction for the future
            RuleActionHandler Handler = DefaultAction.Execute;

            List<KeyValuePair<String, String>> Values = new List<KeyValuePair<string, string>>();
            Values.Add(m_WaterMessage);
            DialogActionDetails Details = new DialogActionDetails(Resources.EmbodiedWater, Values, this.IndicatorValue);
            DefaultAction = new ShowDialogAction(this, Details, this.Name, this.Description);

            //restore the stored
            DefaultAction.Execute = Handler;
        }

        public override bool Run()
        {
            if ((m_Model == null) || (m_Model.Plastic == null) || (m_Model.Attribs == null))
            {
                return false;
            }

            // Any non-positive input returns false and keeps the previous m_EmbodiedWater, so the
            // score still reflects the last successful run.
            if (m_Model.Plastic.SolidDensity <= 0
                || m_Model.Attribs.Volume <= 0
                || m_Model.Plastic.Water <= 0)
            {
                return false;
            }

            // For a water figure of 5 per unit mass, a volume of 0.002 and a density of 1000, the
            // mass is 2 and the total is 10; it is later passed to Unit.SIToMass as an SI mass.
            m_EmbodiedWater = m_Model.Plastic.Water * m_Model.Attribs.Volume * m_Model.Plastic.SolidDensity;

            return IsValid();
        }

        public bool IsValid()
        {
            if (m_Model == null)
            { return false; }
            else
            {
                // The message is rebuilt on every call from the value Run has just stored, so Run
                // must assign m_EmbodiedWater first.
                m_WaterMessage = GenerateWaterMessage();

                return base.Run();
            }
        }

        public override string Name
        {
            get
            {
                return Resources.EmbodiedWater;
            }
        }

        public override string Id
        {
            get
            {
                return RuleIds.EmbodiedWater;
            }
        }

        public override string Description
        {
            get
            {
                return Resources.EmbodiedWaterDesc;
            }
        }

        public override string KeyFactor
        {
            get
            {
                return Resources.EmbodiedWaterKeyFactor;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the default data ranges Value to use.
        /// </summary>
        /// <returns></returns>
        public static DataRanges CreateWaterRanges()
        {
            DataRanges Range = new DataRanges();

            // Four contiguous bands covering 0 to 120, with third arguments 100, 80, 60 and 40,
            // plus a Default of 20.
            Range.Add(new DataRange(0, 30, 100));
            Range.Add(new DataRange(30, 45, 80));
            Range.Add(new DataRange(45, 75, 60));
            Range.Add(new DataRange(75, 120, 40));
            //add undefined
            Range.Default = 20;

            return Range;
        }

        public override uint IndicatorValue
        {
            get
            {
                if (m_Ranges == null)
                    return 0;

                return m_Ranges.GetIndicatorVal(m_EmbodiedWater);
            }
        }

        private KeyValuePair<String, String> GenerateWaterMessage()
        {
            // Unlike the energy rule, the unit text is appended after the formatted number rather
            // than used as a format string around it.
            String Units = (m_Model.ImpliedUnitSystem == UnitSystem.Imperial) ? Resources.WeightUnit_Imp : Resources.WeightUnit_Met;

            String ValueBrace = StringResources.DecryptString(7816);
            // The SI mass is converted to the model's unit system and formatted with format
            // strings taken from StringResources.
            String UnitMessage = String.Format(ValueBrace, Unit.SIToMass(m_EmbodiedWater, m_Model.ImpliedUnitSystem).ToString(StringResources.DecryptString(7422)));
            UnitMessage += Units;

            return new KeyValuePair<String, String>(Resources.PartEmbodiedWater, UnitMessage);
        }
        
        #endregion
        #region IRuleBase Members

        public override bool HasAlerts
        {
            get
            {
                // The comparison is strict, so a score of exactly 40 raises no alert here.
                return ((this.IndicatorValue < 40));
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

                // A cached list is returned as is; otherwise one dialog alert is built whose
                // action shares DefaultAction's Execute handler.
                if (HasCachedAlerts)
                {
                    return this.CachedAlerts;
                }
                
                List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
                Values.Add(m_WaterMessage);

                DialogActionDetails Details = new DialogActionDetails(this.Name, Values, this.IndicatorValue);
                RuleAction Action = new ShowDialogAction(this, Details, Resources.EmbodiedWaterAction_High, Resources.EmbodiedWaterTip_High);
                Action.Execute = DefaultAction.Execute;
                
                List<Alert> Alerts = new List<Alert>();
                Alerts.Add(new Alert(Action));
                CachedAlerts = Alerts;

                return Alerts;
            }
        }

        #endregion

        #region Private Members

        private IModel m_Model;
        private DataRanges m_Ranges;

        private double m_EmbodiedWater;
        private KeyValuePair<String, String> m_WaterMessage;

        #endregion
    }
}
