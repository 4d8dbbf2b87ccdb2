/*
 * Inspects draft angles per axis, reporting low-draft triangles and their percentage.
 */
using System;
using System.Collections.Generic;

namespace Geometry.Inspectors {
    public interface IDraftAngleInspector : IDisposable {

        double GetLowDraftAnglePrecentage(Axis aAxis);
        List<Triangle> GetLowDraftTriangles(Axis aAxis);
        void Inspect(Axis aAxis);
    }
}
