namespace Geometry.Inspectors {
    /// <summary>
    /// A factory class to create instances of an undercut inspector.
    /// </summary>
    public static class UndercutInspectorFactory {

        /// <summary>
        /// Creates an undercut inspector for the given voxel mesh.
        /// </summary>
        /// <param name="aMesh">The voxel mesh for the desired undercut inspector.</param>
        public static IUndercutInspector Create(VoxelMesh aMesh) {
            return new UndercutInspector(aMesh);
        }
    }
}
