using System;
using System.Diagnostics;

using Geometry;

internal sealed partial class FacetedRepHolder {

    private FacetedRep mRep;

    /// <summary>
    /// Constructs a holder for the given FacetedRep.
    /// </summary>
    /// <param name="aRep">The FacetedRep of interest.</param>
    public FacetedRepHolder(FacetedRep aRep) {
        if(aRep == null) {
            Trace.WriteLine("Null FacetedRep passed to NativeDraftAngleInspector");
            throw new ArgumentNullException();
        }
        mRep = aRep;
    }
}
