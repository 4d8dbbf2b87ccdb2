/*
 * Passes a faceted geometry representation to a native library routine that fills in its surface
 * area and maximum and minimum thickness. The constructor rejects a null representation, so
 * ComputeGeometry can read its counts and arrays without checking.
 */
namespace App.Analysis
{
    using System;
    using System.Runtime.InteropServices;
    using Geometry;
    class StripCalculator
    {
        private const string _dllPath = "KryptonStrip.dll";
        private readonly FacetedRep _rep;
        /// <summary>
        /// Each array is marshalled as a pointer to its first element, so the counts passed beside
        /// them are the native side's only length information.
        /// </summary>
        [DllImport(_dllPath)]
        static extern void CalculateGeometricData( int facetsCount, 
                                                   int verticesCount, 
                                                   [MarshalAs(UnmanagedType.LPArray)] int[] vIndeces, 
                                                   [MarshalAs(UnmanagedType.LPArray)] double[] vertices, 
                                                   ref double surfArea, 
                                                   ref double maxThickness, 
                                                   ref double minThickness );
        public StripCalculator(FacetedRep gRep)
        {
            if (gRep == null)
            {
                // The message goes to trace listeners before the throw, so it is recorded even if
                // a caller catches the exception.
                System.Diagnostics.Trace.WriteLine("Calculate geometric data(gRep == null)...");
                throw new ArgumentNullException();
            }
            _rep = gRep;
        }
        public void ComputeGeometry(out double surfArea, out double maxThickness, out double minThickness)
        {
            // Out parameters must be assigned before they can be passed by ref.
            surfArea = 0.0;
            maxThickness = 0.0;
            minThickness = 0.0;
            CalculateGeometricData(_rep.FacetsCount, 
                                   _rep.VertexCount, 
                                   _rep.VerticesIndices, 
                                   _rep.Vertices, 
                                   ref surfArea, 
                                   ref maxThickness, 
                                   ref minThickness);
        }
    }
}
