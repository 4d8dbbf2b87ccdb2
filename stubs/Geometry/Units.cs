// Stand-in for the Geometry library (not available): length, mass and unit-system enums and the conversions to
// and from the SI units the engine works in.
using System;

namespace Geometry
{
    /// <summary>Length unit of a CAD model.</summary>
    public enum UnitLengthType
    {
        NotSet,
        Millimetres,
        Metres,
        Inches,
        Feet
    }

    /// <summary>Mass unit of a CAD model.</summary>
    public enum UnitMassType
    {
        NotSet,
        Grams,
        Pounds,
        Ounces
    }

    /// <summary>The system values are shown in.</summary>
    public enum UnitSystem
    {
        Metric,
        Imperial
    }

    /// <summary>Unit names written into exported model descriptions.</summary>
    public enum UnitNames
    {
        Millimeter
    }

    public static class Unit
    {
        /// <summary>A length in the given CAD unit, in metres.</summary>
        public static double CADToSILength(double value, UnitLengthType units)
        {
            switch (units)
            {
                case UnitLengthType.Millimetres:
                    return value * 0.001;
                case UnitLengthType.Metres:
                    return value;
                case UnitLengthType.Inches:
                    return value * 0.0254;
                case UnitLengthType.Feet:
                    return value * 0.3048;
                default:
                    throw new ArgumentOutOfRangeException(nameof(units), "The length unit is not set.");
            }
        }

        /// <summary>A mass in kilograms, shown in kilograms (metric) or pounds (imperial).</summary>
        public static double SIToMass(double kilograms, UnitSystem system)
        {
            return system == UnitSystem.Imperial ? kilograms / 0.45359237 : kilograms;
        }

        /// <summary>An energy in megajoules (the unit the rules band), shown in megajoules (metric) or BTU (imperial).</summary>
        public static double SIToEnergy(double megajoules, UnitSystem system)
        {
            return system == UnitSystem.Imperial ? megajoules * 1.0e6 / 1055.05585262 : megajoules;
        }
    }
}
