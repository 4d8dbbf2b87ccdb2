using System;
using System.Diagnostics;

internal sealed partial class PressureDropCalculator : IDisposable {

    private IntPtr mHandle = IntPtr.Zero;
    private double mScaleFactor = 1d;

    /// <summary>
    /// Constructs a pressure drop calculator for the given model.
    /// </summary>
    /// <param name="aModel">The model of interest.</param>
    public PressureDropCalculator(Krypton.IModel aModel) {
        if(aModel == null) {
            Trace.WriteLine("Null IModel passed to PressureDropCalculator");
            throw new ArgumentNullException();
        }
        mModel = aModel;
        mHandle = CreateCalculator(Krypton.Rules.DataRangeManager.GetManager().MaxPressureDrop);
        MaterialData data = MaterialData.FromPlastic(mModel.Plastic);
        SetMaterial(mHandle, ref data);
    }
}
