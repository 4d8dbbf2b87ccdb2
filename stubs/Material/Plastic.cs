// Stand-in for the Material library (not available): a resin's processing, thermal and sustainability data.
// Units: SI, temperatures in degrees Celsius.
using System;

namespace Material
{
    public class Plastic : IMaterial
    {
        /// <summary>Number of Cross-WLF viscosity coefficients.</summary>
        internal const int CrossWLFCount = 7;

        /// <summary>An empty plastic for a host to fill (custom material); every property is settable.</summary>
        public Plastic()
        {
            ViscosityCrossWLF = new double[CrossWLFCount];
        }

        /// <summary>Loads the plastic with this id from the material database.</summary>
        /// <exception cref="ArgumentException">The database has no plastic with this id.</exception>
        public Plastic(string id) : this()
        {
            Plastic stored = MaterialLookUp.Find(id);
            if (stored == null)
                throw new ArgumentException("Unknown material id '" + id + "'.", nameof(id));

            Id = stored.Id;
            TradeName = stored.TradeName;
            ResinIdCode = stored.ResinIdCode;
            ProcessingEnergy = stored.ProcessingEnergy;
            Cost = stored.Cost;
            CO2 = stored.CO2;
            CreationEnergy = stored.CreationEnergy;
            Water = stored.Water;
            Recyclability = stored.Recyclability;
            SolidDensity = stored.SolidDensity;
            MeltDensity = stored.MeltDensity;
            MouldTemp = stored.MouldTemp;
            MouldMinTemp = stored.MouldMinTemp;
            MouldMaxTemp = stored.MouldMaxTemp;
            MeltTemp = stored.MeltTemp;
            MeltMinTemp = stored.MeltMinTemp;
            MeltMaxTemp = stored.MeltMaxTemp;
            MeltTempAbsoluteMax = stored.MeltTempAbsoluteMax;
            NoFlowTemp = stored.NoFlowTemp;
            EjectionTemp = stored.EjectionTemp;
            MaxShear = stored.MaxShear;
            MaxStress = stored.MaxStress;
            ThermalConductivity = stored.ThermalConductivity;
            ThermalConductivityTemp = stored.ThermalConductivityTemp;
            SpecificHeat = stored.SpecificHeat;
            SpecificHeatTemp = stored.SpecificHeatTemp;
            ViscosityCrossWLF = (double[])stored.ViscosityCrossWLF.Clone();
        }

        /// <summary>Database id, also the CAD material string.</summary>
        public string Id { get; set; }
        public string TradeName { get; set; }
        public ResinIdCode ResinIdCode { get; set; }
        public EnergyIndicator ProcessingEnergy { get; set; }

        /// <summary>Raw material cost, currency per kg.</summary>
        public double Cost { get; set; }
        /// <summary>Carbon footprint of production, kg CO2e per kg.</summary>
        public double CO2 { get; set; }
        /// <summary>Embodied energy of production, MJ per kg.</summary>
        public double CreationEnergy { get; set; }
        /// <summary>Water used in production, kg per kg.</summary>
        public double Water { get; set; }
        /// <summary>Recycled fraction in current supply, percent 0..100.</summary>
        public double Recyclability { get; set; }

        /// <summary>Density of the solid part, kg/m³.</summary>
        public double SolidDensity { get; set; }
        /// <summary>Density of the melt, kg/m³.</summary>
        public double MeltDensity { get; set; }

        /// <summary>Recommended mould temperature and its range, °C.</summary>
        public double MouldTemp { get; set; }
        public double MouldMinTemp { get; set; }
        public double MouldMaxTemp { get; set; }
        /// <summary>Recommended melt temperature and its range, °C.</summary>
        public double MeltTemp { get; set; }
        public double MeltMinTemp { get; set; }
        public double MeltMaxTemp { get; set; }
        /// <summary>Melt temperature that must never be exceeded, °C.</summary>
        public double MeltTempAbsoluteMax { get; set; }
        /// <summary>Temperature below which the melt stops flowing, °C.</summary>
        public double NoFlowTemp { get; set; }
        /// <summary>Temperature at which the part can be ejected, °C (differs from MouldTemp).</summary>
        public double EjectionTemp { get; set; }

        /// <summary>Maximum shear rate, 1/s.</summary>
        public double MaxShear { get; set; }
        /// <summary>Maximum shear stress, Pa.</summary>
        public double MaxStress { get; set; }

        /// <summary>Melt thermal conductivity, W/(m·K), measured at ThermalConductivityTemp (°C).</summary>
        public double ThermalConductivity { get; set; }
        public double ThermalConductivityTemp { get; set; }
        /// <summary>Melt specific heat, J/(kg·K), measured at SpecificHeatTemp (°C).</summary>
        public double SpecificHeat { get; set; }
        public double SpecificHeatTemp { get; set; }

        /// <summary>Cross-WLF viscosity model, 7 entries: n, tau* (Pa), D1 (Pa·s), D2 (K), D3 (K/Pa), A1, A2~ (K).</summary>
        public double[] ViscosityCrossWLF { get; set; }
    }
}
