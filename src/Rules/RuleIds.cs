/*
 * Defines fourteen rule identifier strings as static fields of one class, and each field's value
 * matches its own field name.
 */
using System;

namespace Krypton.Rules
{
    public static class RuleIds
    {
        /// <summary>
        /// These fields are static but not const or readonly, so any code can reassign them at
        /// runtime, and readers see the current value.
        /// </summary>
        public static String WallThickness = "WallThickness";
        public static String MouldBaseCost = "MouldBaseCost";
        public static String CarbonFootprint = "CarbonFootprint";
        public static String EmbodiedEnergy = "EmbodiedEnergy";
        public static String Recyclability = "Recyclability";
        public static String Undercuts = "Undercuts";
        public static String DraftAngle = "DraftAngle";
        public static String MaterialCost = "MaterialCost";
        public static String ProductionCost = "ProductionCost";
        public static String EmbodiedWater = "EmbodiedWater";
        public static String Weldlines = "Weldlines";
        public static String SinkMarks = "SinkMarks";
        public static String ShortShot = "ShortShot";
        public static String KnifeEdge = "KnifeEdge";

    }
}
