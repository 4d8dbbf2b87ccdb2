/*
 * Holds a voxel mesh and rejects a null one at construction with a trace message and
 * ArgumentNullException.
 */
using System;
using System.Diagnostics;

using Geometry;

internal sealed partial class VoxelMeshHolder {

    private VoxelMesh mMesh;

    public VoxelMeshHolder(VoxelMesh aMesh) {

        if(aMesh == null) {
            Trace.WriteLine("Null VoxglMesh passed to BridgeUndercutInspector");
            throw new ArgumentNullException();
        }
        mMesh = aMesh;
    }
}
