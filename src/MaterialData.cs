/*
 * Converts a managed Plastic into a sequential-layout struct for native code. Temperatures, ranges
 * and coefficients are copied field by field, and the resin and energy enums become small integer
 * codes. A null plastic is logged and rejected with ArgumentNullException.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
internal partial struct MaterialData {

    /// <summary>
    /// Creates the struct representing the given plastic for the native code.
    /// </summary>
    /// <param name="aPlastic">The plastic to convert.</param>
    /// <returns>Returned struct representing the plastic.</returns>
    public static MaterialData FromPlastic(Material.Plastic aPlastic) {
        if(aPlastic == null) {
            Trace.WriteLine("Null Plastic passed to MaterialData");
            throw new ArgumentNullException();
        }

        // The default value leaves every field zero or null, so the indexed fields below are not
        // usable until AllocateArrays runs.
        MaterialData data = default(MaterialData);
        data.AllocateArrays();

        data.TradeName = aPlastic.TradeName;
        data.MouldTemp = aPlastic.MouldTemp;
        // Ranges are stored with the minimum in slot 0 and the maximum in slot 1.
        data.MouldTempRange[0] = aPlastic.MouldMinTemp;
        data.MouldTempRange[1] = aPlastic.MouldMaxTemp;
        data.MeltTemp = aPlastic.MeltTemp;
        data.MeltTempRange[0] = aPlastic.MeltMinTemp;
        data.MeltTempRange[1] = aPlastic.MeltMaxTemp;
        data.MeltTempAbsoluteMax = aPlastic.MeltTempAbsoluteMax;
        data.NoFlowTemp = aPlastic.NoFlowTemp;
        data.EjectionTemp = aPlastic.EjectionTemp;
        data.MaxShear = aPlastic.MaxShear;
        data.MaxStress = aPlastic.MaxStress;
        data.MeltDensity = aPlastic.MeltDensity;
        // Slot 0 receives the temperature property and slot 1 the value; specific heat uses the
        // same layout.
        data.ThermalConductivity[0] = aPlastic.ThermalConductivityTemp;
        data.ThermalConductivity[1] = aPlastic.ThermalConductivity;
        data.SpecificHeat[0] = aPlastic.SpecificHeatTemp;
        data.SpecificHeat[1] = aPlastic.SpecificHeat;

        // Exactly seven Cross-WLF coefficients are copied, so both the source and target arrays
        // need at least seven entries.
        for(uint index = 0; index < 7; index++) {
            data.ViscosityCrossWLF[index] = aPlastic.ViscosityCrossWLF[index];
        }

        // Resin codes run 1 to 7 in the listed order, so PP becomes 5. A value not listed leaves
        // ResinId at the 0 set by default.
        switch(aPlastic.ResinIdCode) {
            case Material.ResinIdCode.PETE:
                data.ResinId = 1;
                break;
            case Material.ResinIdCode.HDPE:
                data.ResinId = 2;
                break;
            case Material.ResinIdCode.PVC:
                data.ResinId = 3;
                break;
            case Material.ResinIdCode.LDPE:
                data.ResinId = 4;
                break;
            case Material.ResinIdCode.PP:
                data.ResinId = 5;
                break;
            case Material.ResinIdCode.PS:
                data.ResinId = 6;
                break;
            case Material.ResinIdCode.Other:
                data.ResinId = 7;
                break;
        }

        // Energy levels map to 1 to 5, so Medium becomes 3. An unlisted level leaves
        // ProcessingEnergy at 0.
        switch(aPlastic.ProcessingEnergy) {
            case Material.EnergyIndicator.VeryLow:
                data.ProcessingEnergy = 1;
                break;
            case Material.EnergyIndicator.Low:
                data.ProcessingEnergy = 2;
                break;
            case Material.EnergyIndicator.Medium:
                data.ProcessingEnergy = 3;
                break;
            case Material.EnergyIndicator.High:
                data.ProcessingEnergy = 4;
                break;
            case Material.EnergyIndicator.VeryHigh:
                data.ProcessingEnergy = 5;
                break;
        }

        return data;
    }
}
