// Stand-in for the CLRTools library (not available): error reporting / Customer Involvement Program; records its state, sends nothing.
using System;
using System.Drawing;
using System.Reflection;

namespace CLRTools
{
    public static class CERCIPInterop
    {
        private static readonly object sLock = new object();
        private static string sProgram;

        /// <summary>Records that the programme was started for this product and build (no network).</summary>
        public static void StartCIP(Assembly assembly, string version, string build, Type buildType, Bitmap icon)
        {
            lock (sLock)
            {
                sProgram = $"{assembly.GetName().Name} {version} build {build} ({buildType?.Name})";
                System.Diagnostics.Trace.WriteLine("Started for " + sProgram, "CERCIP");
            }
        }

        /// <summary>Ends the programme; does nothing when it was never started.</summary>
        public static void ExitCERCIP()
        {
            lock (sLock)
            {
                if (sProgram == null)
                    return;
                System.Diagnostics.Trace.WriteLine("Ended for " + sProgram, "CERCIP");
                sProgram = null;
            }
        }
    }
}
