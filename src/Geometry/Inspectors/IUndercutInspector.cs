using System;
using System.Collections.Generic;

namespace Geometry.Inspectors {
    /// <summary>
    /// Interface to abstract the undercut inspector.
    /// </summary>
    public interface IUndercutInspector : IDisposable {

        void Inspect();
        List<MeshCoord> GetUndercutVoxels(Axis aAxis);
        bool IsPartable();
        bool IsPartable(Axis aAxis);
        double UndercutPercent(Axis aAxis);
    }
}
