using System;
using System.ComponentModel;
using System.Diagnostics;

using CLRTools;

internal sealed partial class LicenseChecker : IDisposable {

    /// <summary>
    /// Loads the native DLL of the specified build type and checks its license.
    /// </summary>
    /// <param name="a64BitDLL">If true, the 64 bit DLL will be loaded if one is present.
    /// If set to false, the 64 bit DLL is still chosen on a 64 bit CPU.</param>
    private void LoadDLL(bool a64BitDLL) {
        if (mModuleLoaded) {

            return;
        }

        if (!a64BitDLL) {
            MachineInfo info = new MachineInfo();

            if (info.Is64BitCPU) {

                a64BitDLL = true;
            }
        }

        try {
            LoadNativeLibrary(a64BitDLL);
            mWindowHandle = GetWindow();

            NativeMethods.ShowWindow(mWindowHandle, (int)NativeMethods.WindowState.Hide);

            IntPtr val = NativeMethods.SendMessage(mWindowHandle, mLicenseCheckMessage, IntPtr.Zero, IntPtr.Zero);

            int intResult = val.ToInt32();

            if(intResult < 0 && !a64BitDLL) {
                UnloadLibrary();
                LoadDLL(true);
                return;
            }
            else if(intResult > 0) {
                mModuleLoaded = true;
            }
        }
        catch(Exception e) {
            Trace.WriteLine("License check failed with exception.", e.Message);
        }

        if(mModuleLoaded) {

            return;
        }
        FreeLibrary();

        throw new LicenseException(typeof(LicensedComponent), this, Krypton.Properties.Resources.NoLicense);

    }
}
