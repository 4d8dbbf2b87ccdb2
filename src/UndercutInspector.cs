/*
 * Judges undercut from one percentage per axis, where a negative entry means that axis has no
 * valid result.
 */
using System;
using System.Diagnostics;

using Geometry;
using Geometry.Inspectors;

internal sealed partial class UndercutInspector : IUndercutInspector {

    public bool IsPartable() {
        bool foundValid = false;
        foreach(double v in mUndercutPercents) {

            if(v > 0) {
                foundValid = true;
            }

            // The first axis between 0 and 5 percent decides. For example, {-1, 12, 3} gives true
            // and {-1, 12, 8} gives false. Input that is all negative or empty throws, because a
            // zero entry returns here before foundValid matters.
            if(v >= 0 && v <= 5) {

                return true;
            }
        }

        if(!foundValid) {
            Trace.WriteLine("Failed to find partable result for any axis.");

            throw new InvalidOperationException();
        }

        return false;
    }

    public double UndercutPercent(Axis aAxis) {

        double val = mUndercutPercents[(int)aAxis];
        if(val < 0) {
            Trace.WriteLine("Undercut result is invalid.");

            throw new InvalidOperationException();
        }

        return val;
    }

}
