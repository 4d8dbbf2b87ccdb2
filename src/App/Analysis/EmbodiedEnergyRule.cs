/*
 * Computes a part's embodied energy as a rule. Run adds a processing-energy weight to the
 * plastic's creation energy and multiplies the sum by the part's mass (volume times solid
 * density). IsValid then turns the stored figure into a unit-aware message and returns the base
 * rule's result. IndicatorValue scores the figure through DataRanges, taken from DataRangeManager
 * or built here. HasAlerts, Alerts and SetupDefaultAction build dialog actions from that score and
 * message, so the Model setter, then Run, must come before them.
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
    class EmbodiedEnergyRule : GenericRule, IValidatable
    {
        #region Constructor

        /// <summary>
        /// Ranges registered in DataRangeManager under this rule's Id take precedence over the
        /// defaults from CreateEnergyRanges.
        /// </summary>
        public EmbodiedEnergyRule()
            : base(1.0d)
        {
            DataRanges Ranges;
            if (DataRangeManager.GetManager().TryGetRange(Id, out Ranges))
            {
                m_Ranges = Ranges;
            }
            else
            {
                m_Ranges = CreateEnergyRanges();
            }
        }

        #endregion

        #region IRuleBase Members

        public override IModel Model
        {
            set { m_Model = value; }
        }

        /// <summary>
        /// DefaultAction must already be set, because its Execute handler is read first and handed
        /// back to the replacement dialog action, so only the shown details change. It reads
        /// m_EnergyMessage as it stands, so calling it before Run shows the unset message pair.
        /// </summary>
        public override void SetupDefaultAction()
        {
            //store the defaultaction for the future
            RuleActionHandler Handler = DefaultAction.Execute;

            List<KeyValuePair<String, String>> Values = new List<KeyValuePair<string, string>>();
            Values.Add(m_EnergyMessage);
            DialogActionDetails Details = new DialogActionDetails(this.Name, Values, this.IndicatorValue);
            DefaultAction = new ShowDialogAction(this, Details, this.Name, this.Description);

            //restore the stored
            DefaultAction.Execute = Handler;
        }

        public override bool Run()
        {
            // Failing here leaves m_EmbodiedEnergy untouched, so IndicatorValue still scores the
            // previous successful run, or zero before any.
            if ((m_Model == null) || (m_Model.Plastic == null) || (m_Model.Attribs == null))
            {
                return false;
            }

            if (m_Model.Plastic.SolidDensity <= 0
                || m_Model.Attribs.Volume <= 0
                || m_Model.Plastic.CreationEnergy <= 0)
            { return false; }

            double EnergyPerMass = m_Model.Plastic.CreationEnergy + ProcessingEnergyWeight();

            // With 90 per unit mass, a volume of 0.002 and a density of 1000, the mass is 2 and
            // the total is 180; GenerateEnergyMessage later passes this to Unit.SIToEnergy as an
            // SI value.
            m_EmbodiedEnergy = EnergyPerMass * m_Model.Attribs.Volume * m_Model.Plastic.SolidDensity;

            return IsValid();
        }

        public bool IsValid()
        {
            if (m_Model == null)
            { return false; }
            else
            {
                m_EnergyMessage = GenerateEnergyMessage();

                return base.Run();
            }
        }

        public override string Name
        {
            get
            {
                return Resources.EmbodiedEnergy;
            }
        }

        public override string Id
        {
            get
            {
                return RuleIds.EmbodiedEnergy;
            }
        }

        public override string Description
        {
            get
            {
                return Resources.EmbodiedEnergyDesc;
            }
        }

        public override string KeyFactor
        {
            get
            {
                return Resources.EmbodiedEnergyKeyFactor;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the default data ranges Value to use.
        /// </summary>
        /// <returns></returns>
        public static DataRanges CreateEnergyRanges()
        {
            // Four contiguous bands from 0 to 45, with third arguments 100, 80, 60 and 40, plus a
            // Default of 20.
            DataRanges Range = new DataRanges();

            Range.Add(new DataRange(0, 15, 100));
            Range.Add(new DataRange(15, 20, 80));
            Range.Add(new DataRange(20, 30, 60));
            Range.Add(new DataRange(30, 45, 40));
            //add undefined
            Range.Default = 20;

            return Range;
        }

        public override uint IndicatorValue
        {
            get
            {
                // With no ranges the score is 0, which HasAlerts counts as alerting.
                if (m_Ranges == null)
                    return 0;

                return (m_Ranges.GetIndicatorVal(this.m_EmbodiedEnergy));
            }
        }

        private double ProcessingEnergyWeight()
        {
            // Weights come from DataRangeManager for the five listed levels; any other value
            // throws InvalidOperationException, which Run does not catch.
            switch (m_Model.Plastic.ProcessingEnergy)
            {
                case EnergyIndicator.VeryLow:
                    return DataRangeManager.GetManager().EnergyWeightVeryLow;
                case EnergyIndicator.Low:
                    return DataRangeManager.GetManager().EnergyWeightLow;
                case EnergyIndicator.Medium:
                    return DataRangeManager.GetManager().EnergyWeightMedium;
                case EnergyIndicator.High:
                    return DataRangeManager.GetManager().EnergyWeightHigh;
                case EnergyIndicator.VeryHigh:
                    return DataRangeManager.GetManager().EnergyWeightVeryHigh;
                default:
                    throw new System.InvalidOperationException();
            }
        }

        private KeyValuePair<String, String> GenerateEnergyMessage()
        {
            // Imperial models get the British thermal unit resource and all others megajoules; the
            // chosen resource is itself a format string that wraps the formatted number.
            String Units = (m_Model.ImpliedUnitSystem == UnitSystem.Imperial) ? Resources.BritishThermalUnit : Resources.Megajoule;

            String ValueBrace = StringResources.DecryptString(7816);
            String UnitMessage = String.Format(Units, String.Format(ValueBrace, Unit.SIToEnergy(m_EmbodiedEnergy, m_Model.ImpliedUnitSystem).ToString(StringResources.DecryptString(7422))));
           
            return new KeyValuePair<String, String>(Resources.PartEmbodiedEnergy, UnitMessage);
        }

        #endregion
        #region IRuleBase Members


        public override bool HasAlerts
        {
            get
            {
                // The comparison is inclusive, so a score of exactly 40 alerts.
                return IndicatorValue <= 40;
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

                if (HasCachedAlerts)
                {
                    return this.CachedAlerts;
                }

                List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
                Values.Add(m_EnergyMessage);

                DialogActionDetails Details = new DialogActionDetails(Resources.EmbodiedEnergy, Values, this.IndicatorValue);
                RuleAction Action = new ShowDialogAction(this, Details, Resources.EmbodiedEnergyAction_High, Resources.EmbodiedEnergyTip_High);
                // The alert's action shares DefaultAction's Execute handler, so DefaultAction must
                // be set before Alerts is read.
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

        private double m_EmbodiedEnergy;
        private KeyValuePair<String, String> m_EnergyMessage;

        #endregion
    }
}
