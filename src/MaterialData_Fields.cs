using System.Runtime.InteropServices;

// Fields of the struct handed by ref to the native InteractiveSolverDLL (BuildStrip).
// The layout is sequential and must match, field for field and in this order, the C struct
// MaterialData of stubs/InteractiveSolver:
//   char* TradeName; double MouldTemp; double MouldTempRange[2]; double MeltTemp; double MeltTempRange[2];
//   double MeltTempAbsoluteMax; double NoFlowTemp; double EjectionTemp; double MaxShear; double MaxStress;
//   double MeltDensity; double ThermalConductivity[2] {temp, value}; double SpecificHeat[2] {temp, value};
//   double ViscosityCrossWLF[7]; int32 ResinId; int32 ProcessingEnergy;
// Temperatures in degrees C, otherwise SI. All fields are in this one file, so their order is defined.
// TradeName is marshalled as an ANSI char* (LPStr), whatever the CharSet on the struct says.
internal partial struct MaterialData {

    [MarshalAs(UnmanagedType.LPStr)]
    public string TradeName;

    public double MouldTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public double[] MouldTempRange;

    public double MeltTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public double[] MeltTempRange;

    public double MeltTempAbsoluteMax;
    public double NoFlowTemp;
    public double EjectionTemp;
    public double MaxShear;
    public double MaxStress;
    public double MeltDensity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public double[] ThermalConductivity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public double[] SpecificHeat;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    public double[] ViscosityCrossWLF;

    public int ResinId;
    public int ProcessingEnergy;

    /// <summary>
    /// Creates the fixed size arrays of the struct (their lengths are the SizeConst of each field).
    /// </summary>
    public void AllocateArrays() {
        MouldTempRange = new double[2];
        MeltTempRange = new double[2];
        ThermalConductivity = new double[2];
        SpecificHeat = new double[2];
        ViscosityCrossWLF = new double[7];
    }
}
